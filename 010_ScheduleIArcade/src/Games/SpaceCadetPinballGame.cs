/*
 * Runs a self-contained pinball table: it simulates one ball in a 320 by 480 pixel space and
 * software-renders every frame into a Color32 buffer that is copied to a Texture2D. Initialize
 * must run first to create the texture and buffer. Tick then reads the keyboard, moves both
 * flippers, and either waits for a launch key or advances physics in up to ten substeps, redrawing
 * at most once every 1/45 s. Each Simulate substep applies gravity and damping, then passes the
 * ball through wall, launch-barrel, bumper, target, sling, flipper and drain-guard resolvers that
 * push it out of overlaps, reflect its velocity and score through AddScore. Ball count,
 * multiplier, lit targets and cooldown timers are shared fields that ResetGame restores.
 */
using System;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace ScheduleIArcade.Games;

/// <summary>
/// Coordinates here are texture pixels, with x running right from 0 to 320 and y running up from 0
/// to 480, which matches the bottom-to-top row order that SetPixels32 uses for the buffer.
/// </summary>
internal sealed class SpaceCadetPinballGame : IArcadeGame, IDisposable
{
    private const int Width = 320;
    private const int Height = 480;
    /// <summary>
    /// ResolveWalls keeps the ball's centre inside Left, Right and Top after allowing for
    /// BallRadius. Bottom is used only for drawing: the ball has no floor and drains once its y
    /// falls under 10.
    /// </summary>
    private const float Left = 22f;
    private const float Right = 298f;
    private const float Bottom = 26f;
    private const float Top = 452f;
    private const float BallRadius = 5.5f;
    /// <summary>
    /// ResolveDrainGuard widens this bar by BallRadius on each side, so a ball whose centre is
    /// between 117.5 and 202.5 is caught.
    /// </summary>
    private const float DrainGuardLeft = 123f;
    private const float DrainGuardRight = 197f;
    private const float DrainGuardY = 31f;
    /// <summary>
    /// Cap applied after bumpers, targets, slings and the drain guard; flippers use their own
    /// higher cap of 640.
    /// </summary>
    private const float MaxStopperSpeed = 380f;
    /// <summary>
    /// A ball's centre inside the lane lies between 276.5 and 292.5. The ball rests at y 58 and
    /// leaves through the top once it climbs to y 394.
    /// </summary>
    private const float LaunchBarrelLeft = 271f;
    private const float LaunchBarrelRight = 298f;
    private const float LaunchBarrelBottom = 38f;
    private const float LaunchBarrelExitY = 394f;
    private const float LaunchBallRestY = 58f;

    /// <summary>
    /// Each bumper collides at a centre distance of 27.5 and has the entry with the same index in
    /// _bumperCooldowns.
    /// </summary>
    private static readonly Vector2[] Bumpers =
    {
        new Vector2(116f, 323f),
        new Vector2(203f, 334f),
        new Vector2(163f, 255f)
    };

    /// <summary>
    /// Index i maps to bit i of _targetsLit and to _targetCooldowns[i], so the order of this array
    /// decides which bit each target lights.
    /// </summary>
    private static readonly Vector2[] Targets =
    {
        new Vector2(78f, 365f),
        new Vector2(78f, 316f),
        new Vector2(78f, 267f),
        new Vector2(242f, 365f),
        new Vector2(242f, 316f),
        new Vector2(242f, 267f)
    };

    /// <summary>
    /// Per-object timers that stop repeat scoring while the ball stays in contact. Simulate counts
    /// them down, and a running bumper timer also makes that bumper glow.
    /// </summary>
    private readonly float[] _bumperCooldowns = new float[Bumpers.Length];
    private readonly float[] _targetCooldowns = new float[Targets.Length];

    private Texture2D _texture;
    /// <summary>
    /// Row-major buffer of Width*Height pixels, starting at the bottom row; every draw helper
    /// writes here and DrawFrame uploads it in one call.
    /// </summary>
    private Color32[] _pixels;
    private Vector2 _ball;
    private Vector2 _velocity;
    private float _leftFlipperAngle;
    private float _rightFlipperAngle;
    /// <summary>
    /// Seconds left until the next redraw; Tick counts it down.
    /// </summary>
    private float _nextDraw;
    /// <summary>
    /// One timer is shared by both flippers, so a hit on either flipper blocks flipper points from
    /// both sides for 0.06 s.
    /// </summary>
    private float _flipperCooldown;
    /// <summary>
    /// Seconds left in which a drain throws the ball back in instead of costing a ball.
    /// </summary>
    private float _ballSaver;
    private int _score;
    private int _balls;
    private int _multiplier;
    /// <summary>
    /// Bit mask of lit targets; all six lit equals 0b111111, which is 63.
    /// </summary>
    private int _targetsLit;
    /// <summary>
    /// _waitingToLaunch means the ball sits still and physics is paused. _insideLaunchBarrel means
    /// the lane walls, not the table objects, confine the ball.
    /// </summary>
    private bool _waitingToLaunch;
    private bool _insideLaunchBarrel;
    private bool _gameOver;

    public string Id => "space_cadet_pinball";
    public string DisplayName => "Space Cadet Pinball";
    public Texture ScreenTexture => _texture;

    public void Initialize()
    {
        // A second call keeps the existing texture and game state.
        if (_texture != null) return;

        // Point filtering and clamping keep the low-resolution pixels sharp when the screen
        // texture is scaled up.
        _texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false)
        {
            name = "ScheduleIArcade_SpaceCadetPinball",
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp
        };
        _pixels = new Color32[Width * Height];
        // ResetGame runs before DrawFrame, so the first uploaded frame already shows three balls
        // and a ball waiting in the barrel.
        ResetGame();
        DrawFrame();
    }

    public void Start()
    {
        // Only a finished game is restarted; a game in progress resumes where it stopped.
        if (_gameOver) ResetGame();
    }

    public void Tick(float deltaTime)
    {
        // Before Initialize or after Dispose there is no buffer to draw into, so the tick is
        // ignored.
        if (_texture == null || _pixels == null) return;

        // The table is frozen here, and the frame is redrawn on every tick without the 45 Hz
        // throttle.
        if (_gameOver)
        {
            if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return))
                ResetGame();
            DrawFrame();
            return;
        }

        // Flipper keys are read as held, not just pressed, so a flipper stays up for as long as
        // its key is down.
        var leftPressed = Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.Z);
        var rightPressed = Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.Slash) || Input.GetKey(KeyCode.X);
        // The left flipper rests at 22 degrees and rises to 67. The right flipper rests at
        // 158 and rises to 113. At 540 degrees per second, the 45-degree swing takes about 0.083
        // s.
        _leftFlipperAngle = Mathf.MoveTowards(_leftFlipperAngle, leftPressed ? 67f : 22f, deltaTime * 540f);
        _rightFlipperAngle = Mathf.MoveTowards(_rightFlipperAngle, rightPressed ? 113f : 158f, deltaTime * 540f);

        // No physics runs while the ball waits in the barrel, so _ballSaver and the cooldowns stay
        // where they are until launch.
        if (_waitingToLaunch)
        {
            if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.UpArrow))
                LaunchBall();
        }
        else
        {
            // About 180 substeps per simulated second, kept between 1 and 10 per tick: at 60 fps a
            // deltaTime of 0.0167 gives 3 substeps of about 0.0056 s. Simulated time is capped at
            // 0.05 s per tick, so a 0.1 s frame runs 10 substeps of 0.005 s and the game runs
            // slower for that frame. Small steps keep each move of the ball short.
            var steps = Mathf.Clamp(Mathf.CeilToInt(deltaTime * 180f), 1, 10);
            var fixedDelta = Mathf.Min(deltaTime, 0.05f) / steps;
            // The loop stops early once a drain, or a fall back to the barrel's rest point, sets
            // _waitingToLaunch, so the ball does not move again this tick.
            for (var i = 0; i < steps && !_waitingToLaunch; i++)
                Simulate(fixedDelta, leftPressed, rightPressed);
        }

        // _nextDraw is reset rather than carried over. At 60 fps the first tick leaves 0.0056 s
        // and the second goes below zero, so a frame is drawn on every other tick, 30 times per
        // second.
        _nextDraw -= deltaTime;
        if (_nextDraw <= 0f)
        {
            _nextDraw = 1f / 45f;
            DrawFrame();
        }
    }

    public void Stop()
    {
    }

    /// <summary>
    /// Nulling both fields makes later Tick and DrawFrame calls return early, and lets Initialize
    /// build a new texture.
    /// </summary>
    public void Dispose()
    {
        if (_texture != null)
        {
            UnityEngine.Object.Destroy(_texture);
            _texture = null;
        }
        _pixels = null;
    }

    private void ResetGame()
    {
        _score = 0;
        _balls = 3;
        _multiplier = 1;
        _targetsLit = 0;
        _gameOver = false;
        _leftFlipperAngle = 22f;
        _rightFlipperAngle = 158f;
        // Clearing the cooldowns stops old hits from blocking points or lighting bumpers in the
        // new game.
        Array.Clear(_bumperCooldowns, 0, _bumperCooldowns.Length);
        Array.Clear(_targetCooldowns, 0, _targetCooldowns.Length);
        PrepareBall();
    }

    /// <summary>
    /// Places a still ball at the barrel rest point, where x 284.5 is the lane centre, and sets the
    /// ball saver to 2.5 s.
    /// </summary>
    private void PrepareBall()
    {
        _waitingToLaunch = true;
        _insideLaunchBarrel = true;
        _ball = new Vector2(284.5f, LaunchBallRestY);
        _velocity = Vector2.zero;
        _ballSaver = 2.5f;
    }

    private void LaunchBall()
    {
        _waitingToLaunch = false;
        // The ball starts straight up at 560 and gravity of 260 slows it on the way up the lane.
        // The 250 launch points are multiplied like every other award.
        _velocity = new Vector2(0f, 560f);
        AddScore(250);
    }

    private void Simulate(float dt, bool leftPressed, bool rightPressed)
    {
        // Every timer drops by the substep length and is floored at zero.
        _flipperCooldown = Mathf.Max(0f, _flipperCooldown - dt);
        _ballSaver = Mathf.Max(0f, _ballSaver - dt);
        for (var i = 0; i < _bumperCooldowns.Length; i++)
            _bumperCooldowns[i] = Mathf.Max(0f, _bumperCooldowns[i] - dt);
        for (var i = 0; i < _targetCooldowns.Length; i++)
            _targetCooldowns[i] = Mathf.Max(0f, _targetCooldowns[i] - dt);

        // Gravity is -260 per second squared. Damping is expressed per 1/60 s, so it does not
        // depend on substep size: each 1/60 s keeps 99.6 percent of the speed, about 78.6 percent
        // after one second.
        _velocity += new Vector2(0f, -260f) * dt;
        _velocity *= Mathf.Pow(0.996f, dt * 60f);
        // Velocity is updated before position, so this step already uses the new gravity and
        // damping.
        _ball += _velocity * dt;

        // Walls come first, then barrel capture and confinement. While the ball is inside the
        // barrel, the return skips every table object and the drain test, so the ball can only
        // rest, bounce in the lane or leave at the top.
        ResolveWalls();
        TryEnterLaunchBarrel();
        ResolveLaunchBarrel();
        if (_insideLaunchBarrel) return;

        // Each resolver pushes the ball out of its overlap and changes its velocity in turn, so
        // later ones see the corrected position; the drain guard runs last.
        ResolveBumpers();
        ResolveTargets();
        ResolveSlings();
        ResolveFlipper(new Vector2(96f, 74f), 54f, _leftFlipperAngle, leftPressed, true);
        ResolveFlipper(new Vector2(224f, 74f), 54f, _rightFlipperAngle, rightPressed, false);
        ResolveDrainGuard();

        // Draining is tested at y under 10 because there is no bottom wall. While the saver runs,
        // the ball is thrown back up from (160, 130) with 500 points and the ball count stays the
        // same.
        if (_ball.y < 10f)
        {
            if (_ballSaver > 0f)
            {
                _ball = new Vector2(160f, 130f);
                _velocity = new Vector2(24f, 410f);
                AddScore(500);
            }
            else
            {
                DrainBall();
            }
        }
    }

    private void ResolveWalls()
    {
        // Abs fixes the sign so the reflected component always points away from the wall, even for
        // a ball already moving away; 88 percent of that component is kept.
        if (_ball.x < Left + BallRadius)
        {
            _ball.x = Left + BallRadius;
            _velocity.x = Mathf.Abs(_velocity.x) * 0.88f;
        }
        else if (_ball.x > Right - BallRadius)
        {
            _ball.x = Right - BallRadius;
            _velocity.x = -Mathf.Abs(_velocity.x) * 0.88f;
        }

        if (_ball.y > Top - BallRadius)
        {
            // Every substep that touches the top wall awards 100.
            _ball.y = Top - BallRadius;
            _velocity.y = -Mathf.Abs(_velocity.y) * 0.88f;
            AddScore(100);
        }
    }

    private void ResolveLaunchBarrel()
    {
        if (!_insideLaunchBarrel) return;

        // Sideways speed keeps only 45 percent on each lane-wall hit, which quickly damps the ball
        // against the narrow walls.
        var barrelLeft = LaunchBarrelLeft + BallRadius;
        var barrelRight = LaunchBarrelRight - BallRadius;
        if (_ball.x < barrelLeft)
        {
            _ball.x = barrelLeft;
            _velocity.x = Mathf.Abs(_velocity.x) * 0.45f;
        }
        else if (_ball.x > barrelRight)
        {
            _ball.x = barrelRight;
            _velocity.x = -Mathf.Abs(_velocity.x) * 0.45f;
        }

        // A launched ball that falls back to y 58 or lower is parked again, as if just prepared:
        // waiting, still, with the saver at 2.5 s and 100 points added. Because
        // _insideLaunchBarrel stays true, Simulate returns right after this.
        if (!_waitingToLaunch && _velocity.y <= 0f && _ball.y <= LaunchBallRestY)
        {
            _waitingToLaunch = true;
            _ball = new Vector2(284.5f, LaunchBallRestY);
            _velocity = Vector2.zero;
            _ballSaver = 2.5f;
            AddScore(100);
            return;
        }

        // The lane floor sits at 43.5 for the ball's centre; upward speed after the bounce is
        // halved.
        if (_ball.y < LaunchBarrelBottom + BallRadius)
        {
            _ball.y = LaunchBarrelBottom + BallRadius;
            _velocity.y = Mathf.Abs(_velocity.y) * 0.5f;
        }

        // Leaving the lane needs both y at or above 394 and upward motion.
        if (_ball.y < LaunchBarrelExitY || _velocity.y <= 0f) return;

        _insideLaunchBarrel = false;
        // The ball is moved out to (262.5, 399), left of the lane beside the drawn exit ramp, and
        // sent left at 170. Its upward speed keeps 82 percent, clamped between 260 and 350: 400
        // becomes 328, while 300 would give 246 and is raised to 260.
        _ball = new Vector2(262.5f, 399f);
        _velocity = new Vector2(-170f, Mathf.Clamp(_velocity.y * 0.82f, 260f, 350f));
        AddScore(500);
    }

    private void TryEnterLaunchBarrel()
    {
        // Only a falling ball that is neither in the barrel nor parked can be captured, so a
        // rising ball passes the lane mouth untouched.
        if (_insideLaunchBarrel || _waitingToLaunch || _velocity.y >= 0f) return;

        var barrelLeft = LaunchBarrelLeft + BallRadius;
        var barrelRight = LaunchBarrelRight - BallRadius;
        // The capture zone is the lane's width up to y 408, 14 above the exit line. Once the ball
        // is captured, ResolveLaunchBarrel takes over in the same substep.
        if (_ball.x < barrelLeft || _ball.x > barrelRight || _ball.y > LaunchBarrelExitY + 14f) return;

        _insideLaunchBarrel = true;
        _ball.x = Mathf.Clamp(_ball.x, barrelLeft, barrelRight);
    }

    private void ResolveBumpers()
    {
        for (var i = 0; i < Bumpers.Length; i++)
        {
            var delta = _ball - Bumpers[i];
            var distance = delta.magnitude;
            // A ball exactly on the centre gets an upward normal, which avoids dividing by zero.
            if (distance >= 27.5f) continue;
            var normal = distance > 0.001f ? delta / distance : Vector2.up;
            _ball = Bumpers[i] + normal * 27.5f;
            // Velocity is reflected about the normal, gets an outward kick of 58 and is then
            // capped at 380. The bounce happens on every overlap, while the 0.12 s cooldown only
            // limits the 500-point award.
            _velocity = Vector2.Reflect(_velocity, normal) + normal * 58f;
            LimitStopperSpeed();
            if (_bumperCooldowns[i] <= 0f)
            {
                _bumperCooldowns[i] = 0.12f;
                AddScore(500);
            }
        }
    }

    private void ResolveTargets()
    {
        for (var i = 0; i < Targets.Length; i++)
        {
            var delta = _ball - Targets[i];
            var distance = delta.magnitude;
            if (distance >= 15.5f) continue;
            // Push-out and reflection work as for the bumpers, but with contact distance 15.5, a
            // kick of 34 and a rightward fallback normal; lit targets still deflect the ball.
            var normal = distance > 0.001f ? delta / distance : Vector2.right;
            _ball = Targets[i] + normal * 15.5f;
            _velocity = Vector2.Reflect(_velocity, normal) + normal * 34f;
            LimitStopperSpeed();
            // During the 0.28 s cooldown the target still deflects the ball but neither lights nor
            // scores.
            if (_targetCooldowns[i] > 0f) continue;

            _targetCooldowns[i] = 0.28f;
            // Hitting targets 0, 2 and 5 leaves 0b100101. Hitting an already lit target leaves the
            // mask unchanged but still scores 250.
            _targetsLit |= 1 << i;
            AddScore(250);
            // When all six are lit, the mask clears and the multiplier rises by one, to at most 8.
            // The 2500 bonus is added after the rise, so going from x1 to x2 adds 5000, while that
            // last target's 250 used the old multiplier.
            if (_targetsLit == 0b111111)
            {
                _targetsLit = 0;
                _multiplier = Mathf.Min(8, _multiplier + 1);
                AddScore(2500);
            }
        }
    }

    private void ResolveSlings()
    {
        // Two round kickers with a 52 kick; they have no cooldown, so every overlapping substep
        // adds 120.
        ResolveCircle(new Vector2(82f, 138f), 20f, 52f, 120);
        ResolveCircle(new Vector2(238f, 138f), 20f, 52f, 120);

        // A band at the top of the table, above y 397 and between x 84 and 236, forces the ball
        // downward and awards 75 on every substep the ball stays inside it.
        if (_ball.y > 397f && _ball.x > 84f && _ball.x < 236f)
        {
            _velocity.y = -Mathf.Abs(_velocity.y);
            AddScore(75);
        }
    }

    /// <summary>
    /// Round obstacle whose contact distance is radius plus BallRadius, 25.5 for the slings. It
    /// places the ball on the contact circle, reflects it, adds the kick and caps the speed at 380.
    /// </summary>
    private void ResolveCircle(Vector2 center, float radius, float kick, int score)
    {
        var delta = _ball - center;
        var distance = delta.magnitude;
        var min = radius + BallRadius;
        if (distance >= min) return;
        var normal = distance > 0.001f ? delta / distance : Vector2.up;
        _ball = center + normal * min;
        _velocity = Vector2.Reflect(_velocity, normal) + normal * kick;
        LimitStopperSpeed();
        AddScore(score);
    }

    private void ResolveFlipper(Vector2 pivot, float length, float degrees, bool pressed, bool left)
    {
        var radians = degrees * Mathf.Deg2Rad;
        // The flipper is a segment from the pivot at the given angle. For pivot (96, 74) and
        // length 54, 22 degrees puts the tip near (146, 94) and 67 degrees near (117, 124); the
        // right flipper at 158 degrees ends near (174, 94).
        var end = pivot + new Vector2(Mathf.Cos(radians), Mathf.Sin(radians)) * length;
        var closest = ClosestPoint(_ball, pivot, end);
        var delta = _ball - closest;
        var distance = delta.magnitude;
        // Contact happens when the ball's centre is within 14 of the segment: 8.5 plus BallRadius.
        var min = 8.5f + BallRadius;
        if (distance >= min) return;
        // If the centre lies exactly on the segment, the normal falls back to the perpendicular
        // (-sin, cos); at 22 degrees that is about (-0.37, 0.93).
        var normal = distance > 0.001f ? delta / distance : new Vector2(-Mathf.Sin(radians), Mathf.Cos(radians));
        _ball = closest + normal * min;
        _velocity = Vector2.Reflect(_velocity, normal);
        // After reflection the ball is pushed 95 along the normal, plus 455 upward while the key
        // is held (90 otherwise) and 32 sideways, leftward for the left flipper. The held key is
        // tested, not flipper motion, so a fully raised flipper still gives the strong push. The
        // cap of 640 is above MaxStopperSpeed.
        var lift = pressed ? 455f : 90f;
        _velocity += normal * 95f + new Vector2(left ? -32f : 32f, lift);
        _velocity = Vector2.ClampMagnitude(_velocity, 640f);
        if (_flipperCooldown <= 0f)
        {
            _flipperCooldown = 0.06f;
            AddScore(10);
        }
    }

    private void ResolveDrainGuard()
    {
        var minX = DrainGuardLeft - BallRadius;
        var maxX = DrainGuardRight + BallRadius;
        var minY = DrainGuardY + BallRadius;
        // Acts only on a falling ball whose centre is within the widened bar and at or below y
        // 36.5, which is the bar plus BallRadius.
        if (_velocity.y >= 0f || _ball.x < minX || _ball.x > maxX || _ball.y > minY) return;

        _ball.y = minY;
        // The bounce keeps 76 percent of the falling speed but is at least 82 upward: falling at
        // 200 gives 152, while falling at 50 gives 38 and is raised to 82. Sideways speed keeps 92
        // percent.
        _velocity.y = Mathf.Max(82f, Mathf.Abs(_velocity.y) * 0.76f);
        _velocity.x *= 0.92f;
        LimitStopperSpeed();
        AddScore(25);
    }

    private void LimitStopperSpeed()
    {
        // ClampMagnitude keeps the direction and shortens only vectors longer than 380.
        _velocity = Vector2.ClampMagnitude(_velocity, MaxStopperSpeed);
    }

    private void DrainBall()
    {
        // The count drops first. Reaching zero ends the game and clears _waitingToLaunch so the
        // launch prompt is not drawn; otherwise a new ball is parked in the barrel.
        _balls--;
        if (_balls <= 0)
        {
            _gameOver = true;
            _waitingToLaunch = false;
            return;
        }

        PrepareBall();
    }

    private void AddScore(int value)
    {
        // Every award is scaled by the current multiplier, from 1 to 8, so a 500-point bumper hit
        // at x3 adds 1500.
        _score += value * _multiplier;
    }

    private static Vector2 ClosestPoint(Vector2 point, Vector2 start, Vector2 end)
    {
        // Projects the point onto the segment and clamps the parameter to 0..1, so a point beyond
        // an end maps to that end. For segment (0,0)-(10,0) and point (15,3), t is 1.5, clamped to
        // 1, which returns (10,0). A segment shorter than 0.01 returns start instead of dividing
        // by almost zero.
        var segment = end - start;
        var lengthSq = segment.sqrMagnitude;
        if (lengthSq < 0.0001f) return start;
        var t = Mathf.Clamp01(Vector2.Dot(point - start, segment) / lengthSq);
        return start + segment * t;
    }

    private void DrawFrame()
    {
        if (_pixels == null || _texture == null) return;

        // Layers are painted in order, background, board, HUD, table art, then ball, and each
        // layer overwrites the pixels beneath it.
        Fill(0, 0, Width, Height, new Color32(1, 4, 16, 255));
        Fill(13, 12, 294, 456, new Color32(6, 16, 49, 255));
        DrawRoundedBoard();
        DrawHud();
        DrawTableArt();
        DrawBall();

        // SetPixels32 copies the whole buffer and Apply uploads it; the first false skips mipmap
        // updates and the second keeps the texture readable.
        _texture.SetPixels32(_pixels);
        _texture.Apply(false, false);
    }

    private void DrawRoundedBoard()
    {
        Fill(Left, Bottom, 276f, 426f, new Color32(12, 28, 82, 255));
        Frame(22, 26, 276, 426, 4, new Color32(40, 226, 255, 255));
        Line(new Vector2(30f, 155f), new Vector2(78f, 416f), 2, new Color32(100, 63, 255, 255));
        Line(new Vector2(290f, 155f), new Vector2(242f, 416f), 2, new Color32(100, 63, 255, 255));
        Line(new Vector2(78f, 416f), new Vector2(242f, 416f), 2, new Color32(100, 63, 255, 255));
        // The lane fill is 27 wide and 359 tall, so its top edge is at y 397.
        Fill(LaunchBarrelLeft, LaunchBarrelBottom, LaunchBarrelRight - LaunchBarrelLeft, 359f, new Color32(7, 30, 68, 255));
        Frame(271, 38, 27, 359, 2, new Color32(54, 177, 255, 255));
    }

    private void DrawHud()
    {
        DrawTextCentered("SPACE CADET", 464, 2, new Color32(123, 238, 255, 255));
        // The score is zero-padded to seven digits, so 1234 shows as 0001234.
        DrawText($"SCORE {_score:0000000}", 28, 438, 1, new Color32(255, 225, 93, 255));
        DrawText($"BALL {_balls}", 218, 438, 1, new Color32(205, 228, 255, 255));
        DrawText($"X{_multiplier}", 28, 13, 1, new Color32(255, 150, 67, 255));
        if (_waitingToLaunch)
            DrawTextCentered("SPACE LAUNCH", 220, 1, new Color32(255, 230, 105, 255));
        if (_gameOver)
        {
            Fill(49, 208, 222, 48, new Color32(2, 3, 14, 245));
            Frame(49, 208, 222, 48, 2, new Color32(255, 87, 124, 255));
            DrawTextCentered("GAME OVER", 236, 2, new Color32(255, 102, 130, 255));
            DrawTextCentered("SPACE RESTART", 216, 1, new Color32(235, 240, 255, 255));
        }
    }

    private void DrawTableArt()
    {
        DrawPlayfieldScenery();

        for (var i = 0; i < Bumpers.Length; i++)
        {
            // A bumper glows yellow while its scoring cooldown is running.
            var colour = _bumperCooldowns[i] > 0f ? new Color32(255, 235, 121, 255) : new Color32(254, 75, 146, 255);
            Circle(Bumpers[i], 23, new Color32(28, 15, 62, 255));
            Ring(Bumpers[i], 23, 3, colour);
            Circle(Bumpers[i], 12, new Color32(37, 194, 255, 255));
            Circle(Bumpers[i], 5, new Color32(239, 249, 255, 255));
        }

        for (var i = 0; i < Targets.Length; i++)
        {
            // Each target's colour comes from its bit in _targetsLit.
            var colour = (_targetsLit & (1 << i)) != 0 ? new Color32(255, 232, 92, 255) : new Color32(69, 115, 213, 255);
            // A 12 by 22 fill sits inside a 14 by 24 frame, both centred on the target.
            Fill((int)Targets[i].x - 6, (int)Targets[i].y - 11, 12, 22, colour);
            Frame((int)Targets[i].x - 7, (int)Targets[i].y - 12, 14, 24, 2, new Color32(230, 244, 255, 255));
        }

        Circle(new Vector2(82f, 138f), 20, new Color32(210, 53, 111, 255));
        Ring(new Vector2(82f, 138f), 20, 3, new Color32(255, 214, 96, 255));
        Circle(new Vector2(238f, 138f), 20, new Color32(210, 53, 111, 255));
        Ring(new Vector2(238f, 138f), 20, 3, new Color32(255, 214, 96, 255));

        DrawFlipper(new Vector2(96f, 74f), 54f, _leftFlipperAngle, new Color32(255, 105, 76, 255));
        DrawFlipper(new Vector2(224f, 74f), 54f, _rightFlipperAngle, new Color32(255, 105, 76, 255));
        Circle(new Vector2(96f, 74f), 10, new Color32(234, 238, 248, 255));
        Circle(new Vector2(224f, 74f), 10, new Color32(234, 238, 248, 255));
        Line(new Vector2(DrainGuardLeft, DrainGuardY), new Vector2(DrainGuardRight, DrainGuardY), 8, new Color32(20, 34, 76, 255));
        Line(new Vector2(DrainGuardLeft, DrainGuardY), new Vector2(DrainGuardRight, DrainGuardY), 3, new Color32(92, 220, 255, 255));
        Circle(new Vector2(DrainGuardLeft, DrainGuardY), 5, new Color32(255, 218, 96, 255));
        Circle(new Vector2(DrainGuardRight, DrainGuardY), 5, new Color32(255, 218, 96, 255));
        DrawLaunchBarrel();
    }

    private void DrawPlayfieldScenery()
    {
        // The star field is the same 58 points on every frame. For i = 3, x is 34 + 141 = 175 and
        // y is 118 + 213 = 331. The size is 3 when i is a multiple of 11, otherwise 2 for
        // multiples of 4, else 1.
        for (var i = 0; i < 58; i++)
        {
            var x = 34 + (i * 47 % (Width - 94));
            var y = 118 + ((i * 71) % 296);
            var size = i % 11 == 0 ? 3 : i % 4 == 0 ? 2 : 1;
            var colour = i % 3 == 0 ? new Color32(106, 104, 255, 255) : new Color32(122, 227, 255, 255);
            Fill(x, y, size, size, colour);
        }

        Circle(new Vector2(160f, 397f), 25, new Color32(20, 45, 111, 255));
        Ring(new Vector2(160f, 397f), 25, 3, new Color32(82, 221, 255, 255));
        Ring(new Vector2(160f, 397f), 17, 2, new Color32(245, 92, 181, 255));
        Circle(new Vector2(153f, 405f), 7, new Color32(92, 157, 249, 255));
        Circle(new Vector2(166f, 390f), 4, new Color32(255, 220, 96, 255));

        Line(new Vector2(43f, 204f), new Vector2(111f, 231f), 4, new Color32(22, 69, 137, 255));
        Line(new Vector2(277f, 204f), new Vector2(209f, 231f), 4, new Color32(22, 69, 137, 255));
        Line(new Vector2(43f, 204f), new Vector2(111f, 231f), 1, new Color32(80, 235, 255, 255));
        Line(new Vector2(277f, 204f), new Vector2(209f, 231f), 1, new Color32(80, 235, 255, 255));
        // Seven lamps per side, from y 172 to 364, whose colours alternate in mirrored order.
        for (var i = 0; i < 7; i++)
        {
            var y = 172f + i * 32f;
            Circle(new Vector2(43f, y), 4, i % 2 == 0 ? new Color32(255, 93, 175, 255) : new Color32(86, 231, 255, 255));
            Circle(new Vector2(277f, y), 4, i % 2 == 0 ? new Color32(86, 231, 255, 255) : new Color32(255, 93, 175, 255));
        }

        DrawTextCentered("ORBIT", 221, 1, new Color32(163, 224, 255, 255));
        DrawTextCentered("STAR GATE", 407, 1, new Color32(255, 226, 96, 255));
    }

    private void DrawLaunchBarrel()
    {
        // The lane centre, 284.5, is the same x that PrepareBall uses for the resting ball.
        var barrelCenterX = (LaunchBarrelLeft + LaunchBarrelRight) * 0.5f;
        Line(new Vector2(275f, 46f), new Vector2(275f, 389f), 2, new Color32(126, 236, 255, 255));
        Line(new Vector2(294f, 46f), new Vector2(294f, 389f), 2, new Color32(126, 236, 255, 255));
        for (var i = 0; i < 9; i++)
        {
            var y = 73f + i * 34f;
            Circle(new Vector2(barrelCenterX, y), 3, i % 2 == 0 ? new Color32(255, 218, 88, 255) : new Color32(255, 79, 153, 255));
        }
        // The exit ramp runs from the lane's top-left corner (271, 394) to (252, 409), next to
        // where ResolveLaunchBarrel places a leaving ball.
        Line(new Vector2(LaunchBarrelLeft, LaunchBarrelExitY), new Vector2(252f, 409f), 4, new Color32(25, 62, 125, 255));
        Line(new Vector2(LaunchBarrelLeft, LaunchBarrelExitY), new Vector2(252f, 409f), 2, new Color32(255, 222, 97, 255));
        DrawText("FIRE", 272, 46, 1, new Color32(230, 246, 255, 255));
    }

    private void DrawBall()
    {
        // The shadow is offset down and to the right with alpha 180. Pixels are overwritten, not
        // blended, so that alpha is stored unchanged.
        Circle(_ball + new Vector2(2f, -2f), 7, new Color32(1, 2, 8, 180));
        Circle(_ball, 6, new Color32(224, 246, 255, 255));
        Circle(_ball + new Vector2(-2f, 2f), 2, new Color32(255, 255, 255, 255));
    }

    private void DrawFlipper(Vector2 pivot, float length, float degrees, Color32 colour)
    {
        // Uses the same tip formula as ResolveFlipper, so the drawn flipper matches the collision
        // segment; three nested strokes form the outline, body and highlight.
        var radians = degrees * Mathf.Deg2Rad;
        var end = pivot + new Vector2(Mathf.Cos(radians), Mathf.Sin(radians)) * length;
        Line(pivot, end, 13, new Color32(38, 17, 39, 255));
        Line(pivot, end, 9, colour);
        Line(pivot, end, 2, new Color32(255, 230, 170, 255));
    }

    private void Fill(float x, float y, float width, float height, Color32 colour)
    {
        // Truncates every value toward zero before filling.
        Fill((int)x, (int)y, (int)width, (int)height, colour);
    }

    private void Fill(int x, int y, int width, int height, Color32 colour)
    {
        if (_pixels == null) return;
        // The rectangle is clamped to the texture, so parts outside it are skipped and a zero or
        // negative size draws nothing.
        var minX = Mathf.Clamp(x, 0, Width);
        var maxX = Mathf.Clamp(x + width, 0, Width);
        var minY = Mathf.Clamp(y, 0, Height);
        var maxY = Mathf.Clamp(y + height, 0, Height);
        for (var yy = minY; yy < maxY; yy++)
            for (var xx = minX; xx < maxX; xx++)
                _pixels[yy * Width + xx] = colour;
    }

    private void Frame(int x, int y, int width, int height, int thickness, Color32 colour)
    {
        // Four strips along the edges; the corner pixels are written twice.
        Fill(x, y, width, thickness, colour);
        Fill(x, y + height - thickness, width, thickness, colour);
        Fill(x, y, thickness, height, colour);
        Fill(x + width - thickness, y, thickness, height, colour);
    }

    private void Circle(Vector2 center, int radius, Color32 colour)
    {
        if (_pixels == null) return;

        // Scans the bounding box clipped to the texture and writes each pixel whose squared
        // distance from the float centre is at most radius squared.
        var minX = Mathf.Max(0, Mathf.FloorToInt(center.x - radius));
        var maxX = Mathf.Min(Width - 1, Mathf.CeilToInt(center.x + radius));
        var minY = Mathf.Max(0, Mathf.FloorToInt(center.y - radius));
        var maxY = Mathf.Min(Height - 1, Mathf.CeilToInt(center.y + radius));
        var radiusSq = radius * radius;
        for (var y = minY; y <= maxY; y++)
        {
            for (var x = minX; x <= maxX; x++)
            {
                var dx = x - center.x;
                var dy = y - center.y;
                if (dx * dx + dy * dy <= radiusSq)
                    _pixels[y * Width + x] = colour;
            }
        }
    }

    private void Ring(Vector2 center, int radius, int thickness, Color32 colour)
    {
        if (_pixels == null) return;

        var outerSq = radius * radius;
        // The inner radius is radius minus thickness, floored at 0. Pixels whose squared distance
        // lies between the inner and outer squares, both ends included, are written, so thickness
        // 3 on radius 23 covers distances 20 to 23.
        var innerRadius = Mathf.Max(0, radius - thickness);
        var innerSq = innerRadius * innerRadius;
        var minX = Mathf.Max(0, Mathf.FloorToInt(center.x - radius));
        var maxX = Mathf.Min(Width - 1, Mathf.CeilToInt(center.x + radius));
        var minY = Mathf.Max(0, Mathf.FloorToInt(center.y - radius));
        var maxY = Mathf.Min(Height - 1, Mathf.CeilToInt(center.y + radius));
        for (var y = minY; y <= maxY; y++)
        {
            for (var x = minX; x <= maxX; x++)
            {
                var distSq = (x - center.x) * (x - center.x) + (y - center.y) * (y - center.y);
                if (distSq <= outerSq && distSq >= innerSq)
                    _pixels[y * Width + x] = colour;
            }
        }
    }

    private void Line(Vector2 start, Vector2 end, int thickness, Color32 colour)
    {
        var distance = Vector2.Distance(start, end);
        // Stamps a circle at ceil(length)+1 evenly spaced points, about one per pixel, with radius
        // thickness/2 rounded up: thickness 2 gives 1, 3 gives 2 and 8 gives 4. A zero-length line
        // still stamps twice at the same point.
        var steps = Mathf.Max(1, Mathf.CeilToInt(distance));
        var radius = thickness * 0.5f;
        for (var i = 0; i <= steps; i++)
            Circle(Vector2.Lerp(start, end, i / (float)steps), Mathf.CeilToInt(radius), colour);
    }

    private void DrawTextCentered(string text, int y, int scale, Color32 colour)
    {
        var width = TextWidth(text, scale);
        // For example, "GAME OVER" at scale 2 is 106 wide, so it starts at x 107.
        DrawText(text, (Width - width) / 2, y, scale, colour);
    }

    private static int TextWidth(string text, int scale)
    {
        // Each character advances 6*scale, and the trailing one-column gap after the last
        // character is dropped: 9 characters at scale 2 give 108 - 2 = 106.
        return text.Length * 6 * scale - scale;
    }

    private void DrawText(string text, int x, int y, int scale, Color32 colour)
    {
        foreach (var character in text)
        {
            // Characters are uppercased first, so lower-case letters share the upper-case glyphs.
            var glyph = Glyph(char.ToUpperInvariant(character));
            // Each glyph string holds 7 rows of 5 cells, read left to right. Row 0 is drawn
            // highest, at y + 6*scale, because y grows upward in the buffer, and each '1' fills a
            // scale-by-scale block.
            for (var row = 0; row < 7; row++)
            {
                for (var col = 0; col < 5; col++)
                {
                    if (glyph[row * 5 + col] == '1')
                        Fill(x + col * scale, y + (6 - row) * scale, scale, scale, colour);
                }
            }
            x += 6 * scale;
        }
    }

    private static string Glyph(char character)
    {
        // Upper-case letters, digits and '/' each have their own 35-cell pattern; every other
        // character, space included, takes the default arm.
        return character switch
        {
            'A' => "01110100011000111111100011000110001",
            'B' => "11110100011000111110100011000111110",
            'C' => "01111100001000010000100001000001111",
            'D' => "11110100011000110001100011000111110",
            'E' => "11111100001111010000100001000011111",
            'F' => "11111100001111010000100001000010000",
            'G' => "01111100001000010111100011000101111",
            'H' => "10001100011000111111100011000110001",
            'I' => "11111001000010000100001000010011111",
            'J' => "00111000100001000010000101001001100",
            'K' => "10001100101010011000101001001010001",
            'L' => "10000100001000010000100001000011111",
            'M' => "10001110111010110101100011000110001",
            'N' => "10001110011010110101100111000110001",
            'O' => "01110100011000110001100011000101110",
            'P' => "11110100011000111110100001000010000",
            'Q' => "01110100011000110001101011001001101",
            'R' => "11110100011000111110101001001010001",
            'S' => "01111100000111000001000011111011110",
            'T' => "11111001000010000100001000010000100",
            'U' => "10001100011000110001100011000101110",
            'V' => "10001100011000110001100010101000100",
            'W' => "10001100011000110101101011010101010",
            'X' => "10001010100010000100001000101010001",
            'Y' => "10001100010101000100001000010000100",
            'Z' => "11111000010001000100010001000011111",
            '0' => "01110100011001110101110011000101110",
            '1' => "00100011000010000100001000010001110",
            '2' => "01110100010000100010001000100011111",
            '3' => "11110000010000101110000010000111110",
            '4' => "00010001100101010010111110001000010",
            '5' => "11111100001111000001000011000101110",
            '6' => "00110010001000011110100011000101110",
            '7' => "11111000010001000100010000100001000",
            '8' => "01110100011000101110100011000101110",
            '9' => "01110100011000101111000010000101100",
            '/' => "00001000100010000100010001000010000",
            _ => "00000000000000000000000000000000000"
        };
    }
}

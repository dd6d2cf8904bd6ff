/*
 * Runs Pong and Snake on a 160 by 90 pixel canvas whose texture is the screen image. Initialize
 * creates the canvas and must come first, as Tick and Draw do nothing without it. Tick reads keys
 * each frame, steps the menu or the current game and redraws the whole canvas. Pong moves in
 * pixels per second; Snake moves one cell every 0.12 seconds from an accumulated timer. Dispose
 * destroys the texture and drops the canvas until Initialize runs again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ScheduleIArcade.Games;

/// <summary>
/// The arcade TV: Pong against the machine and Snake, picked from a TAB menu. Arrows play; in the
/// menu Up/Down choose and Enter/Space start.
/// </summary>
internal sealed class ArcadeTvGame : IArcadeGame
{
    internal enum Mode { Menu, Pong, Snake }

    internal const int Width = 160;
    internal const int Height = 90;
    internal const int PongWinScore = 5;
    internal const int PaddleHeight = 18;
    internal const int PaddleInset = 6;
    internal const int Cell = 5;
    /// <summary>
    /// 160 / 5 = 32 columns.
    /// </summary>
    internal const int SnakeColumns = Width / Cell;
    /// <summary>
    /// (90 - 10) / 5 = 16 rows, leaving the 10 pixel band from y 80 for the score line drawn in
    /// Draw.
    /// </summary>
    internal const int SnakeRows = (Height - 10) / Cell;
    private const float PaddleSpeed = 90f;
    /// <summary>
    /// The machine's paddle moves at 55 pixels per second against the player's 90.
    /// </summary>
    private const float AiSpeed = 55f;
    /// <summary>
    /// Seconds per snake step.
    /// </summary>
    private const float SnakeStep = 0.12f;

    private static readonly Color32 Black = new(4, 6, 14, 255);
    private static readonly Color32 White = new(236, 244, 255, 255);
    private static readonly Color32 Cyan = new(22, 230, 255, 255);
    private static readonly Color32 Pink = new(255, 55, 155, 255);
    private static readonly Color32 Green = new(60, 235, 90, 255);

    /// <summary>
    /// A fixed seed, so serve directions and food places come in the same order for each new
    /// instance.
    /// </summary>
    private readonly System.Random _random = new(1234);
    private PixelCanvas? _canvas;

    internal Mode Current = Mode.Menu;
    internal int MenuIndex;
    internal bool GameOver;

    // Pong: the player is the left paddle.
    internal float PlayerPaddleY, AiPaddleY;
    internal Vector2 Ball, BallVelocity;
    internal int PlayerScore, AiScore;

    // Snake: head first.
    internal readonly List<Vector2Int> SnakeBody = new();
    /// <summary>
    /// PendingDirection holds the last accepted turn until the next step applies it.
    /// </summary>
    internal Vector2Int SnakeDirection, PendingDirection, Food;
    internal int SnakeScore;
    private float _snakeTimer;

    public string Id => "arcade_tv";
    public string DisplayName => "Arcade TV (Pong + Snake)";
    public Texture? ScreenTexture => _canvas?.Texture;

    public void Initialize()
    {
        // Calling Initialize again keeps the existing canvas.
        _canvas ??= new PixelCanvas("ScheduleIArcade_ArcadeTv", Width, Height);
        Draw();
    }

    public void Start()
    {
        // Returning to the menu leaves the last game's state in place; picking a game resets it.
        Current = Mode.Menu;
        MenuIndex = 0;
        Draw();
    }

    public void Tick(float deltaTime)
    {
        if (_canvas == null) return;
        // Tab goes back to the menu from any mode, and that frame steps nothing.
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            Current = Mode.Menu;
            Draw();
            return;
        }

        switch (Current)
        {
            case Mode.Menu: TickMenu(); break;
            // While a game is over, RestartOnKey returns true and the game does not step that
            // frame.
            case Mode.Pong: if (!RestartOnKey()) StepPong(deltaTime, Input.GetKey(KeyCode.UpArrow), Input.GetKey(KeyCode.DownArrow)); break;
            case Mode.Snake: if (!RestartOnKey()) { SteerSnake(); StepSnake(deltaTime); } break;
        }
        Draw();
    }

    public void Stop() { }

    public void Dispose()
    {
        if (_canvas != null) Object.Destroy(_canvas.Texture);
        _canvas = null;
    }

    private void TickMenu()
    {
        // With two entries, either arrow flips the index between 0 and 1.
        if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow)) MenuIndex = 1 - MenuIndex;
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.RightArrow))
        {
            if (MenuIndex == 0) StartPong();
            else StartSnake();
        }
    }

    private bool RestartOnKey()
    {
        // Returns true on every game-over frame, restarted or not, so the step waits for the next
        // frame.
        if (!GameOver) return false;
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space))
        {
            if (Current == Mode.Pong) StartPong();
            else StartSnake();
        }
        return true;
    }

    internal void StartPong()
    {
        Current = Mode.Pong;
        GameOver = false;
        PlayerScore = AiScore = 0;
        // Both paddles start centred: (90 - 18) / 2 = 36.
        PlayerPaddleY = AiPaddleY = (Height - PaddleHeight) / 2f;
        ServeBall(1);
    }

    private void ServeBall(int towardsX)
    {
        Ball = new Vector2(Width / 2f, Height / 2f);
        // Speed is 60 along x and 30 up or down at random; towardsX -1 sends the ball to the left.
        BallVelocity = new Vector2(60f * towardsX, (_random.Next(2) == 0 ? -1f : 1f) * 30f);
    }

    /// <summary>
    /// Moves the paddles and the ball. The ball bounces off the top and bottom and off a paddle it
    /// meets (angled by where it hits, a little faster each time); past a paddle the other side
    /// scores and the ball is served towards the side that lost the point. First to 5 wins.
    /// </summary>
    internal void StepPong(float dt, bool up, bool down)
    {
        if (GameOver) return;
        if (up) PlayerPaddleY += PaddleSpeed * dt;
        if (down) PlayerPaddleY -= PaddleSpeed * dt;
        PlayerPaddleY = Mathf.Clamp(PlayerPaddleY, 0f, Height - PaddleHeight);
        // The machine aims its paddle's centre at the ball, moving at most AiSpeed * dt: with dt
        // 0.02 that is 1.1 pixels.
        float aiTarget = Ball.y - PaddleHeight / 2f;
        AiPaddleY = Mathf.Clamp(Mathf.MoveTowards(AiPaddleY, aiTarget, AiSpeed * dt), 0f, Height - PaddleHeight);

        Ball += BallVelocity * dt;
        // Clamping back inside before flipping stops the ball sticking past the edge.
        if (Ball.y < 1f) { Ball.y = 1f; BallVelocity.y = Mathf.Abs(BallVelocity.y); }
        if (Ball.y > Height - 2f) { Ball.y = Height - 2f; BallVelocity.y = -Mathf.Abs(BallVelocity.y); }

        // Faces sit at x 8 and 152; the hit zone reaches 4 pixels past a face and counts only
        // while the ball moves towards it.
        float leftFace = PaddleInset + 2f, rightFace = Width - PaddleInset - 2f;
        if (BallVelocity.x < 0f && Ball.x <= leftFace && Ball.x >= leftFace - 4f && HitsPaddle(PlayerPaddleY))
            Bounce(PlayerPaddleY, leftFace, 1f);
        else if (BallVelocity.x > 0f && Ball.x >= rightFace && Ball.x <= rightFace + 4f && HitsPaddle(AiPaddleY))
            Bounce(AiPaddleY, rightFace, -1f);

        // The side that lost the point gets the serve: when the machine scores, the ball goes
        // left.
        if (Ball.x < 0f) { AiScore++; ServeBall(-1); }
        else if (Ball.x > Width) { PlayerScore++; ServeBall(1); }
        if (PlayerScore >= PongWinScore || AiScore >= PongWinScore) GameOver = true;
    }

    private bool HitsPaddle(float paddleY) => Ball.y >= paddleY - 1f && Ball.y <= paddleY + PaddleHeight + 1f;

    private void Bounce(float paddleY, float face, float direction)
    {
        Ball.x = face;
        // Offset is -1 at the paddle's lower edge, 0 at its centre and +1 at its upper edge; with
        // paddleY 36 and ball y 54, (54 - 45) / 9 = 1.
        float offset = (Ball.y - (paddleY + PaddleHeight / 2f)) / (PaddleHeight / 2f);
        // Each hit adds 5% up to 140: the first serve's speed of about 67.1 becomes about 70.4.
        float speed = Mathf.Min(BallVelocity.magnitude * 1.05f, 140f);
        // A direction of (1, 0.75) at full offset sends the ball back at about 37 degrees.
        BallVelocity = new Vector2(direction, offset * 0.75f).normalized * speed;
    }

    internal void StartSnake()
    {
        Current = Mode.Snake;
        GameOver = false;
        SnakeScore = 0;
        SnakeBody.Clear();
        // Three cells moving right: head (16, 8), then (15, 8) and (14, 8).
        for (int i = 0; i < 3; i++) SnakeBody.Add(new Vector2Int(SnakeColumns / 2 - i, SnakeRows / 2));
        SnakeDirection = PendingDirection = new Vector2Int(1, 0);
        _snakeTimer = 0f;
        PlaceFood();
    }

    private void SteerSnake()
    {
        // At most one turn per frame; Up wins when several keys go down together.
        if (Input.GetKeyDown(KeyCode.UpArrow)) Turn(new Vector2Int(0, 1));
        else if (Input.GetKeyDown(KeyCode.DownArrow)) Turn(new Vector2Int(0, -1));
        else if (Input.GetKeyDown(KeyCode.LeftArrow)) Turn(new Vector2Int(-1, 0));
        else if (Input.GetKeyDown(KeyCode.RightArrow)) Turn(new Vector2Int(1, 0));
    }

    /// <summary>A snake cannot turn straight back into itself.</summary>
    internal void Turn(Vector2Int direction)
    {
        // Only the exact reverse of the last step's direction is refused.
        if (direction.x != -SnakeDirection.x || direction.y != -SnakeDirection.y) PendingDirection = direction;
    }

    private void StepSnake(float dt)
    {
        _snakeTimer += dt;
        // A long frame catches up: dt 0.3 runs two steps and leaves 0.06.
        while (_snakeTimer >= SnakeStep && !GameOver)
        {
            _snakeTimer -= SnakeStep;
            AdvanceSnake();
        }
    }

    /// <summary>One cell forward: food grows the snake and scores; a wall or its own body ends the game.</summary>
    internal void AdvanceSnake()
    {
        if (GameOver) return;
        SnakeDirection = PendingDirection;
        var head = SnakeBody[0] + SnakeDirection;
        bool eats = head == Food;
        // Leaving the 32 by 16 grid ends the game before the body is checked.
        if (head.x < 0 || head.y < 0 || head.x >= SnakeColumns || head.y >= SnakeRows)
        {
            GameOver = true;
            return;
        }
        // The tail cell frees up this step unless the snake grows.
        for (int i = 0; i < SnakeBody.Count - (eats ? 0 : 1); i++)
            if (SnakeBody[i] == head) { GameOver = true; return; }

        // The head goes in first; the tail is dropped unless the snake ate.
        SnakeBody.Insert(0, head);
        if (eats)
        {
            SnakeScore++;
            PlaceFood();
        }
        else SnakeBody.RemoveAt(SnakeBody.Count - 1);
    }

    private void PlaceFood()
    {
        // Draws random cells until one is off the snake.
        do Food = new Vector2Int(_random.Next(SnakeColumns), _random.Next(SnakeRows));
        while (SnakeBody.Contains(Food));
    }

    private void Draw()
    {
        if (_canvas == null) return;
        var c = _canvas;
        // The whole canvas is redrawn on every call.
        c.Clear(Black);
        switch (Current)
        {
            case Mode.Menu:
                // Centred using the text's width at scale 2.
                c.Text("ARCADE TV", (Width - PixelCanvas.TextWidth("ARCADE TV", 2)) / 2, 68, 2, Cyan);
                c.Text((MenuIndex == 0 ? "> " : "  ") + "PONG", 50, 44, 2, MenuIndex == 0 ? White : Pink);
                c.Text((MenuIndex == 1 ? "> " : "  ") + "SNAKE", 50, 26, 2, MenuIndex == 1 ? White : Pink);
                break;
            case Mode.Pong:
                // Centre line: 3 pixels drawn, 3 left blank, up the full height.
                for (int y = 0; y < Height; y += 6) c.Fill(Width / 2, y, 1, 3, Pink);
                c.Fill(PaddleInset, Mathf.RoundToInt(PlayerPaddleY), 2, PaddleHeight, Cyan);
                c.Fill(Width - PaddleInset - 2, Mathf.RoundToInt(AiPaddleY), 2, PaddleHeight, Pink);
                c.Fill(Mathf.RoundToInt(Ball.x) - 1, Mathf.RoundToInt(Ball.y) - 1, 3, 3, White);
                c.Text(PlayerScore.ToString(), Width / 2 - 16, Height - 12, 2, Cyan);
                c.Text(AiScore.ToString(), Width / 2 + 10, Height - 12, 2, Pink);
                // With the game over, the higher score decides the message.
                if (GameOver) c.Text(PlayerScore > AiScore ? "YOU WIN" : "GAME OVER", 40, 40, 2, White);
                break;
            case Mode.Snake:
                // Divider at y 80, the top of the snake's grid.
                c.Fill(0, SnakeRows * Cell, Width, 1, Green);
                c.Text("SCORE " + SnakeScore, 2, SnakeRows * Cell + 3, 1, White);
                c.Fill(Food.x * Cell + 1, Food.y * Cell + 1, Cell - 2, Cell - 2, Pink);
                // Each cell draws 4 by 4, leaving a 1 pixel gap between cells.
                foreach (var part in SnakeBody) c.Fill(part.x * Cell, part.y * Cell, Cell - 1, Cell - 1, Green);
                if (GameOver) c.Text("GAME OVER", 44, 40, 2, White);
                break;
        }
        c.Upload();
    }
}

// Tests of 010_ScheduleIArcade's cabinet games: the TV (Pong + Snake), Pac-Man and the Doom cabinets with and
// without the Doom TV mod, through the game host, then each game's rules.
using System.Reflection;
using ScheduleIArcade;
using ScheduleIArcade.Games;
using ScheduleIArcade.Services;
using ScheduleIArcade.Utils;
using UnityEngine;
using static Program.Tests.ArcadeTests;

namespace Program.Tests;

public class ArcadeGamesTests
{
    /// <summary>
    /// Starts a cabinet by aiming at the named screen object and pressing E, the way the other
    /// tests enter every game.
    /// </summary>
    private static void Play(TestHost t, string screen)
    {
        AimAt(screen);
        Key(t, KeyCode.E);
    }

    /// <summary>
    /// The TV cabinet opens on its menu. Return picks the first entry (Pong) and Down then Return
    /// picks the second (Snake). Tab returns to the menu from a running game.
    /// </summary>
    [Fact]
    public void TvCabinet_PlaysPongAndSnake_SwitchedFromTheTabMenu()
    {
        using var t = Start(RawRoom);
        EnterViaSummonMenu(t);
        Play(t, "ARCADE_SCREEN_TV");
        var tv = (ArcadeTvGame)ActiveGame(t);
        Assert.Equal(ArcadeTvGame.Mode.Menu, tv.Current);

        Key(t, KeyCode.Return);
        Assert.Equal(ArcadeTvGame.Mode.Pong, tv.Current);
        var paddle = tv.PlayerPaddleY;
        Key(t, KeyCode.UpArrow, 10);
        // Holding Up raises the paddle's Y, so in this game up is positive Y.
        Assert.True(tv.PlayerPaddleY > paddle);

        Key(t, KeyCode.Tab);
        Assert.Equal(ArcadeTvGame.Mode.Menu, tv.Current);
        Key(t, KeyCode.DownArrow);
        Key(t, KeyCode.Return);
        Assert.Equal(ArcadeTvGame.Mode.Snake, tv.Current);
        var head = tv.SnakeBody[0];
        // Without any key input, 0.3 s of play must move the head at least once, so the snake
        // steps on its own timer.
        t.Host.RunFor(0.3f);
        Assert.NotEqual(head, tv.SnakeBody[0]);
    }

    [Fact]
    public void PacmanCabinet_PlaysAndPauses()
    {
        using var t = Start(RawRoom);
        EnterViaSummonMenu(t);
        Play(t, "ARCADE_SCREEN_PACMAN");
        // This hint line is drawn when the game is entered, before any key is pressed.
        Assert.True(StandInGui.WasDrawn("ARROWS MOVE  •  TAB PAUSE  •  ESC EXIT"));
        var pacman = (PacmanCocktailGame)ActiveGame(t);
        Key(t, KeyCode.LeftArrow, 20);
        Assert.True(pacman.Score > 0);

        Key(t, KeyCode.Tab);
        Assert.True(pacman.Paused);
        var at = pacman.Pacman;
        // While paused, held arrows must not move Pac-Man. Tab toggles the pause off again.
        Key(t, KeyCode.RightArrow, 30);
        Assert.Equal(at, pacman.Pacman);
        Key(t, KeyCode.Tab);
        Assert.False(pacman.Paused);
    }

    /// <summary>The Doom TV mod (Doom 1 only) with its WAD and native runtime in Mods.</summary>
    private static TestHost StartWithDoomMod()
    {
        // Loads the arcade mod together with the Doom TV assembly. The WAD and runtime files are
        // written before Host.Start so they are there when the host starts. The WAD only needs its
        // header at the front: the "IWAD" tag, then the bytes of the int 3.
        var t = new TestHost(new[] { typeof(ScheduleIArcadeMod).Assembly, Assembly.Load("ScheduleIDoomTV") }, "ScheduleIDoomTV.dll");
        Directory.CreateDirectory(ArcadeDir(t));
        RawRoom(t);
        var folder = Path.Combine(t.Root, "Mods", "SchedualDoomTv");
        Directory.CreateDirectory(Path.Combine(folder, "WAD"));
        Directory.CreateDirectory(Path.Combine(folder, "Runtime"));
        var wad = new byte[4096];
        "IWAD"u8.CopyTo(wad);
        BitConverter.GetBytes(3).CopyTo(wad, 4);
        File.WriteAllBytes(Path.Combine(folder, "WAD", "Doom1.WAD"), wad);
        File.WriteAllBytes(Path.Combine(folder, "Runtime", "doomgeneric_s1.dll"), new byte[4096]);
        t.Host.Start();
        return t;
    }

    /// <summary>
    /// Reads a cabinet screen as the pixels of the _MainTex texture on its renderer's material.
    /// </summary>
    private static Color32[] Screen(string name) => ((Texture2D)Find(name).GetComponent<Renderer>().material.GetTexture("_MainTex")).GetPixels32();

    [Fact]
    public void DoomCabinets_PlayTheModsFrames_OrShowTestModeWithoutIt()
    {
        using var t = StartWithDoomMod();
        var ready = ArcadeAttractScreenFactory.Create("a", 128, 72, "DOOM I", "$10 PLAY", new Color32(255, 79, 28, 255), new Color32(255, 200, 86, 255));
        var testMode = ArcadeAttractScreenFactory.Create("b", 128, 72, "TEST MODE", "$10 TEST", new Color32(60, 190, 255, 255), new Color32(155, 230, 255, 255));
        Assert.Equal(ready.GetPixels32(), Screen("ARCADE_SCREEN_01"));
        Assert.Equal(testMode.GetPixels32(), Screen("ARCADE_SCREEN_02"));

        EnterViaSummonMenu(t);
        Play(t, "ARCADE_SCREEN_01");
        Assert.True(StandInGui.WasDrawn("WASD / ARROWS PLAY  •  ESC EXIT"));
        t.Host.Frames(3);
        var frame = Screen("ARCADE_SCREEN_01");
        Assert.Equal(ExternalDoomArcadeGame.FrameWidth * ExternalDoomArcadeGame.FrameHeight, frame.Length);
        // The frame is read as 640 wide, so index 200 × 640 + 320 is row 200, column 320. A yellow
        // marker sits there at the start.
        Assert.Equal(new Color32(255, 255, 0, 255), frame[200 * 640 + 320]);
        Key(t, KeyCode.D, 20);
        frame = Screen("ARCADE_SCREEN_01");
        var marker = Enumerable.Range(0, 640).Where(x => frame[200 * 640 + x].Equals(new Color32(255, 255, 0, 255))).ToArray();
        // After D is held, the yellow pixels in row 200 must average column 350–380, right of the
        // starting 320.
        Assert.InRange(marker.Average(), 350, 380);
        Key(t, KeyCode.Escape);

        Play(t, "ARCADE_SCREEN_02");
        var doom2 = (ExternalDoomArcadeGame)ActiveGame(t);
        Assert.True(doom2.InTestMode);
        Assert.Equal("ScheduleIDoom2TV.dll is missing or incomplete.", doom2.Detail);
        // Pins the cash balance after both cabinets have been started. Cabinet 02 then shows the
        // test pattern, whose pixel count divided by its Height must equal its Width.
        Assert.Equal(480f, Il2CppScheduleOne.Money.MoneyManager.Instance.cashBalance);
        Assert.Equal(TestPatternArcadeGame.Width, Screen("ARCADE_SCREEN_02").Length / TestPatternArcadeGame.Height);
    }

    [Fact]
    public void DoomBridge_RefusesAWadWithoutItsHeader()
    {
        using var t = StartWithDoomMod();
        // Overwrites the prepared WAD with zero bytes, so the "IWAD" tag is gone and the readiness
        // check must reject it.
        File.WriteAllBytes(Path.Combine(t.Root, "Mods", "SchedualDoomTv", "WAD", "Doom1.WAD"), new byte[4096]);
        Assert.False(DoomCabinetModBridge.IsReady(DoomCabinetEdition.DoomOne, out var detail));
        Assert.Equal("The required Doom1.WAD is missing or is not a valid WAD file.", detail);
    }

    [Fact]
    public void Pong_PaddlesBounceTheBall_MissesScore_FiveWins()
    {
        var tv = new ArcadeTvGame();
        tv.Initialize();
        tv.StartPong();
        tv.PlayerPaddleY = 36f;
        tv.Ball = new Vector2(9f, 45f);
        tv.BallVelocity = new Vector2(-60f, 0f);
        // At 60 per second leftward, a 0.02 s step moves the ball 1.2 units. The player paddle at
        // Y 36 must be where the ball is caught, so the X velocity turns positive and the AI
        // scores nothing.
        tv.StepPong(0.02f, false, false);
        Assert.True(tv.BallVelocity.x > 0f);
        Assert.Equal(0, tv.AiScore);

        tv.AiPaddleY = 0f;
        for (int point = 1; point <= ArcadeTvGame.PongWinScore; point++)
        {
            tv.Ball = new Vector2(ArcadeTvGame.Width - 1f, 60f);
            tv.BallVelocity = new Vector2(120f, 0f);
            // The ball starts at Width − 1 and moves 120 × 0.05 = 6 units, past the right edge.
            // With the AI paddle parked at 0 and the ball at Y 60, it is a miss, so the player
            // scores. The game ends after PongWinScore points.
            tv.StepPong(0.05f, false, false);
            Assert.Equal(point, tv.PlayerScore);
        }
        Assert.True(tv.GameOver);
        var ball = tv.Ball;
        tv.StepPong(0.5f, false, false);
        // Once the game is over, a further step leaves the ball where it is.
        Assert.Equal(ball, tv.Ball);
        tv.Dispose();
    }

    [Fact]
    public void Snake_FoodGrows_NoTurningBack_WallsAndItsBodyEndTheGame()
    {
        var tv = new ArcadeTvGame();
        tv.Initialize();
        tv.StartSnake();
        var head = tv.SnakeBody[0];
        tv.Food = head + new Vector2Int(1, 0);
        // Food is put one cell right of the head and a turn to the left is tried. The head still
        // ends on the food cell, so the reverse turn was refused. The snake grows by one and
        // scores 1.
        tv.Turn(new Vector2Int(-1, 0));
        tv.AdvanceSnake();
        Assert.Equal(head + new Vector2Int(1, 0), tv.SnakeBody[0]);
        Assert.Equal(4, tv.SnakeBody.Count);
        Assert.Equal(1, tv.SnakeScore);

        tv.SnakeBody.Clear();
        tv.SnakeBody.AddRange(new[] { new Vector2Int(5, 5), new Vector2Int(6, 5), new Vector2Int(6, 6), new Vector2Int(5, 6) });
        tv.PendingDirection = new Vector2Int(1, 0);
        // Head (5,5) moving right into (6,5), which is its own body, ends the game.
        tv.AdvanceSnake();
        Assert.True(tv.GameOver);

        tv.StartSnake();
        tv.SnakeBody[0] = new Vector2Int(ArcadeTvGame.SnakeColumns - 1, 3);
        // The food is moved off the head's path, so the step into the wall past the last column is
        // a plain collision.
        tv.Food = new Vector2Int(0, 0);
        tv.AdvanceSnake();
        Assert.True(tv.GameOver);
        tv.Dispose();
    }

    [Fact]
    public void Pacman_PelletsScore_PowerPelletLetsHimEatAGhost()
    {
        var p = new PacmanCocktailGame();
        p.Initialize();
        // The first step eats a pellet and leaves a blank ' ' cell behind.
        p.StepPacman();
        Assert.Equal(PacmanCocktailGame.PelletPoints, p.Score);
        Assert.Equal(' ', p.Maze[p.Pacman.x, p.Pacman.y]);

        var ghost = p.Ghosts[0];
        p.Pacman = new Vector2Int(2, 1);
        p.DesiredDirection = new Vector2Int(-1, 0);
        ghost.Position = new Vector2Int(1, 1);
        // Cell (1,1) must hold a power pellet, since the score adds PowerPelletPoints. The power
        // pellet frightens the ghosts in the same step, so the ghost there is eaten for
        // GhostPoints and sent to Home. The other ghosts stay frightened with the full timer.
        p.StepPacman();
        Assert.Equal(PacmanCocktailGame.PelletPoints + PacmanCocktailGame.PowerPelletPoints + PacmanCocktailGame.GhostPoints, p.Score);
        Assert.Equal(ghost.Home, ghost.Position);
        Assert.True(p.Ghosts[1].Frightened);
        Assert.Equal(PacmanCocktailGame.FrightenedSeconds, p.FrightenedTimer);
        p.Dispose();
    }

    [Fact]
    public void Pacman_GhostsChaseAndCostLives_LastLifeEndsTheGame_ClearedMazeNextLevel()
    {
        var p = new PacmanCocktailGame();
        p.Initialize();
        var ghost = p.Ghosts[0];
        ghost.Position = new Vector2Int(1, 3);
        ghost.Direction = new Vector2Int(1, 0);
        p.Pacman = new Vector2Int(5, 3);
        // The ghost advances one cell along its direction toward Pac-Man.
        p.StepGhosts();
        Assert.Equal(new Vector2Int(2, 3), ghost.Position);

        var start = new Vector2Int(9, 9);
        p.Pacman = start;
        p.DesiredDirection = new Vector2Int(-1, 0);
        ghost.Position = new Vector2Int(8, 9);
        // Walking into an unfrightened ghost costs a life. Pac-Man ends on (9,9) and the ghost
        // goes home. On the last life, the same hit ends the game instead.
        p.StepPacman();
        Assert.Equal(2, p.Lives);
        Assert.Equal(start, p.Pacman);
        Assert.Equal(ghost.Home, ghost.Position);

        p.Lives = 1;
        ghost.Position = new Vector2Int(8, 9);
        p.StepPacman();
        Assert.True(p.GameOver);

        p.NewGame();
        for (int x = 0; x < PacmanCocktailGame.Columns; x++)
            for (int y = 0; y < PacmanCocktailGame.Rows; y++)
                if (p.Maze[x, y] != '#' && (x, y) != (8, 9)) p.Maze[x, y] = ' ';
        // Every pellet except the one at (8,9) is cleared, so one step eats the last pellet. The
        // game then moves to level 2 with a refilled maze.
        p.StepPacman();
        Assert.Equal(2, p.Level);
        Assert.True(p.PelletsLeft > 100);
        p.Dispose();
    }
}

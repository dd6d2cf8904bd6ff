/*
 * Runs a grid-based Pac-Man on a PixelCanvas. LoadMaze copies the Layout into Maze and places
 * Pac-Man and the ghosts. Each Tick reads the keys and, unless paused, feeds the elapsed time to
 * Advance. Advance spends that time in fixed steps: StepPacman and StepGhosts each move one cell
 * at a time. After each move, ResolveCollisions settles any meeting. Maze, Score, Lives and the
 * ghost list are shared state: eating clears maze cells, and a cleared maze reloads the layout as
 * the next level. Draw repaints the whole canvas after every Tick.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ScheduleIArcade.Games;

/// <summary>
/// The cocktail table's Pac-Man: a maze of pellets, four power pellets, three chasing ghosts, score
/// and three lives. Arrows steer, TAB pauses, Enter/Space starts again after the game is over.
/// </summary>
internal sealed class PacmanCocktailGame : IArcadeGame
{
    /// <summary>
    /// Row y, column x: '#' wall, '.' pellet, 'o' power pellet, 'P' Pac-Man's start, 'G' a ghost's
    /// home, space an empty cell. Every row must hold Columns characters and there must be Rows
    /// rows, since LoadMaze reads Layout[y][x] for the full grid. Each 'G' adds one ghost.
    /// </summary>
    internal static readonly string[] Layout =
    {
        "###################",
        "#o.......#.......o#",
        "#.##.###.#.###.##.#",
        "#.................#",
        "#.##.#.#####.#.##.#",
        "#....#...#...#....#",
        "####.### # ###.####",
        "####.#  GGG  #.####",
        "####.# ##### #.####",
        "#........P........#",
        "#.##.###.#.###.##.#",
        "#o.#...........#.o#",
        "##.#.#.#####.#.#.##",
        "#....#...#...#....#",
        "###################"
    };

    internal const int Columns = 19;
    internal const int Rows = 15;
    /// <summary>
    /// Each maze cell is 6x6 pixels, and a 10-pixel strip above the maze holds the score and lives.
    /// The canvas is therefore 19*6 = 114 wide and 15*6+10 = 100 tall.
    /// </summary>
    private const int Cell = 6;
    private const int Hud = 10;
    internal const int PelletPoints = 10;
    internal const int PowerPelletPoints = 50;
    internal const int GhostPoints = 200;
    internal const float FrightenedSeconds = 6f;
    /// <summary>
    /// Seconds per one-cell move. Pac-Man moves every 0.14 s, ghosts every 0.18 s, and frightened
    /// ghosts slow to one move every 0.3 s.
    /// </summary>
    private const float PacmanStep = 0.14f;
    private const float GhostStep = 0.18f;
    private const float FrightenedGhostStep = 0.3f;

    private static readonly Vector2Int Up = new(0, -1), Down = new(0, 1), Left = new(-1, 0), Right = new(1, 0);
    private static readonly Vector2Int[] Directions = { Up, Left, Down, Right };
    private static readonly Color32 Wall = new(40, 70, 255, 255);
    private static readonly Color32 Pellet = new(255, 210, 170, 255);
    private static readonly Color32 Yellow = new(255, 224, 42, 255);
    private static readonly Color32 Blue = new(60, 80, 255, 255);
    private static readonly Color32[] GhostColours = { new(255, 40, 40, 255), new(255, 150, 220, 255), new(60, 230, 255, 255) };

    internal sealed class Ghost
    {
        public Vector2Int Position, Home, Direction;
        public bool Frightened;
    }

    /// <summary>
    /// A fixed seed, so frightened ghosts draw the same sequence of random turns in each new
    /// instance.
    /// </summary>
    private readonly System.Random _random = new(4321);
    private PixelCanvas? _canvas;
    private Vector2Int _pacmanStart;
    private float _pacmanTimer, _ghostTimer;

    /// <summary>
    /// Indexed [x, y] with y counting down from the top row. The layout fills it in, and eaten
    /// pellets become spaces, so it also holds the level's progress.
    /// </summary>
    internal char[,] Maze = new char[Columns, Rows];
    internal readonly List<Ghost> Ghosts = new();
    internal Vector2Int Pacman, PacmanDirection, DesiredDirection;
    internal int Score, Lives, Level;
    internal float FrightenedTimer;
    internal bool Paused, GameOver;

    public string Id => "pacman";
    public string DisplayName => "Pac-Man Cocktail";
    public Texture? ScreenTexture => _canvas?.Texture;

    public void Initialize()
    {
        _canvas ??= new PixelCanvas("ScheduleIArcade_PacmanCocktail", Columns * Cell, Rows * Cell + Hud);
        NewGame();
        Draw();
    }

    public void Start()
    {
        // Resuming after a game over starts a fresh game; otherwise the game keeps its state and
        // only unpauses.
        if (GameOver) NewGame();
        Paused = false;
    }

    public void Tick(float deltaTime)
    {
        if (_canvas == null) return;
        if (GameOver)
        {
            // After a game over, only Enter or Space is read, so nothing moves until a restart.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space)) NewGame();
        }
        else
        {
            if (Input.GetKeyDown(KeyCode.Tab)) Paused = !Paused;
            // Held keys are read each tick, with priority up, down, left, right when several are
            // pressed. Only the wanted direction is stored; StepPacman turns when that way opens.
            if (Input.GetKey(KeyCode.UpArrow)) DesiredDirection = Up;
            else if (Input.GetKey(KeyCode.DownArrow)) DesiredDirection = Down;
            else if (Input.GetKey(KeyCode.LeftArrow)) DesiredDirection = Left;
            else if (Input.GetKey(KeyCode.RightArrow)) DesiredDirection = Right;
            if (!Paused) Advance(deltaTime);
        }
        // The canvas is redrawn even while paused or over, so the PAUSED and GAME OVER texts
        // appear.
        Draw();
    }

    public void Stop() { }

    public void Dispose()
    {
        if (_canvas != null) Object.Destroy(_canvas.Texture);
        _canvas = null;
    }

    internal void NewGame()
    {
        Score = 0;
        Lives = 3;
        Level = 1;
        GameOver = false;
        Paused = false;
        LoadMaze();
    }

    /// <summary>
    /// Restores every pellet and replaces the ghosts from the layout. It serves both a new game and
    /// a cleared level, and 'P' and 'G' cells become empty floor.
    /// </summary>
    private void LoadMaze()
    {
        Ghosts.Clear();
        for (int y = 0; y < Rows; y++)
            for (int x = 0; x < Columns; x++)
            {
                char c = Layout[y][x];
                if (c == 'P') { _pacmanStart = new Vector2Int(x, y); c = ' '; }
                else if (c == 'G') { Ghosts.Add(new Ghost { Home = new Vector2Int(x, y) }); c = ' '; }
                Maze[x, y] = c;
            }
        ResetPositions();
    }

    /// <summary>
    /// Used after a lost life as well: positions, directions and frightened state reset, while
    /// pellets, score and lives stay.
    /// </summary>
    private void ResetPositions()
    {
        Pacman = _pacmanStart;
        PacmanDirection = DesiredDirection = Left;
        FrightenedTimer = 0f;
        foreach (var g in Ghosts) { g.Position = g.Home; g.Direction = Up; g.Frightened = false; }
        _pacmanTimer = _ghostTimer = 0f;
    }

    /// <summary>
    /// Cells outside the grid count as walls, so moves can never index past the maze.
    /// </summary>
    internal bool IsOpen(Vector2Int p) => p.x >= 0 && p.y >= 0 && p.x < Columns && p.y < Rows && Maze[p.x, p.y] != '#';

    internal int PelletsLeft
    {
        get
        {
            int n = 0;
            // Scans all 285 cells on each read, and runs after every Pac-Man step.
            foreach (var c in Maze) if (c == '.' || c == 'o') n++;
            return n;
        }
    }

    private void Advance(float dt)
    {
        // Frightened time runs out before any moves this frame. When it reaches zero, every ghost
        // chases again.
        if (FrightenedTimer > 0f)
        {
            FrightenedTimer = Mathf.Max(0f, FrightenedTimer - dt);
            if (FrightenedTimer <= 0f) foreach (var g in Ghosts) g.Frightened = false;
        }
        _pacmanTimer += dt;
        // Each accumulator spends whole steps and keeps the remainder. For example, dt = 0.3 gives
        // two Pac-Man steps (0.28 s) and leaves 0.02 s for the next frame. The loop stops early
        // once the game is over.
        while (_pacmanTimer >= PacmanStep && !GameOver) { _pacmanTimer -= PacmanStep; StepPacman(); }
        _ghostTimer += dt;
        // The ghost step is picked after Pac-Man's moves, so a power pellet eaten this frame
        // already slows the ghosts in the same frame.
        float ghostStep = FrightenedTimer > 0f ? FrightenedGhostStep : GhostStep;
        while (_ghostTimer >= ghostStep && !GameOver) { _ghostTimer -= ghostStep; StepGhosts(); }
    }

    /// <summary>
    /// Turns to the wanted direction when that way is open, moves one cell if it can, eats what is
    /// there (a power pellet frightens the ghosts) and clears the level when no pellet is left.
    /// </summary>
    internal void StepPacman()
    {
        // The wanted direction is kept until it is open, so a turn pressed early happens at the
        // next junction. When the current way is blocked, Pac-Man stays in place.
        if (IsOpen(Pacman + DesiredDirection)) PacmanDirection = DesiredDirection;
        var previous = Pacman;
        if (IsOpen(Pacman + PacmanDirection)) Pacman += PacmanDirection;

        char c = Maze[Pacman.x, Pacman.y];
        if (c == '.') { Score += PelletPoints; Maze[Pacman.x, Pacman.y] = ' '; }
        else if (c == 'o')
        {
            Score += PowerPelletPoints;
            Maze[Pacman.x, Pacman.y] = ' ';
            FrightenedTimer = FrightenedSeconds;
            foreach (var g in Ghosts) g.Frightened = true;
        }

        // Called with Pac-Man's cell from before the move; no ghost moved, so each ghost's current
        // cell serves as its previous one.
        ResolveCollisions(previous, null);
        // Clearing the last pellet reloads the layout with Score and Lives kept, and Level raised
        // by one.
        if (!GameOver && PelletsLeft == 0)
        {
            Level++;
            LoadMaze();
        }
    }

    /// <summary>Each ghost moves a cell: towards Pac-Man while chasing, at random while frightened, never straight back unless cornered.</summary>
    internal void StepGhosts()
    {
        // Ghosts move one at a time, and each move is checked for a collision before the next
        // ghost moves.
        foreach (var g in Ghosts.ToArray())
        {
            var previous = g.Position;
            var options = new List<Vector2Int>();
            foreach (var d in Directions)
                if (IsOpen(g.Position + d) && d != new Vector2Int(-g.Direction.x, -g.Direction.y)) options.Add(d);
            // In a dead end the reverse is the only option.
            if (options.Count == 0) options.Add(new Vector2Int(-g.Direction.x, -g.Direction.y));

            // Options come in Up, Left, Down, Right order, and the strict < keeps the first of
            // equal distances. For example, a ghost at (8,7) heading Up, with Pac-Man at (9,9),
            // scores Up 10, Left 8 and Right 4 (squared distances), so it moves Right.
            Vector2Int choice = options[0];
            if (g.Frightened) choice = options[_random.Next(options.Count)];
            else
            {
                float best = float.MaxValue;
                foreach (var d in options)
                {
                    var next = g.Position + d;
                    var delta = next - Pacman;
                    float distance = delta.x * delta.x + delta.y * delta.y;
                    if (distance < best) { best = distance; choice = d; }
                }
            }
            g.Direction = choice;
            g.Position += choice;
            // Pac-Man did not move in this step, so passing his own cell as his previous one
            // leaves only the same-cell test.
            ResolveCollisions(Pacman, (g, previous));
            // The remaining ghosts do not move after a game over. After a lost life they carry on
            // from their reset home cells.
            if (GameOver) return;
        }
    }

    /// <summary>
    /// Pac-Man and a ghost meet on one cell (or pass through each other): a frightened ghost is eaten
    /// and goes home, otherwise Pac-Man loses a life; with none left the game is over.
    /// </summary>
    private void ResolveCollisions(Vector2Int pacmanPrevious, (Ghost ghost, Vector2Int previous)? moved)
    {
        foreach (var g in Ghosts)
        {
            // For the ghost that just moved, this is its cell before the move; every other ghost
            // uses its current cell.
            var ghostPrevious = moved.HasValue && moved.Value.ghost == g ? moved.Value.previous : g.Position;
            bool met = g.Position == Pacman || (g.Position == pacmanPrevious && ghostPrevious == Pacman);
            if (!met) continue;
            // Several frightened ghosts can be eaten in one call, each worth 200 and sent home
            // chasing again.
            if (g.Frightened)
            {
                Score += GhostPoints;
                g.Frightened = false;
                g.Position = g.Home;
                continue;
            }
            // The first chasing ghost hit ends the check: the life is lost and everything resets,
            // or the game ends.
            Lives--;
            if (Lives <= 0) GameOver = true;
            else ResetPositions();
            return;
        }
    }

    private void Draw()
    {
        if (_canvas == null) return;
        var c = _canvas;
        c.Clear(new Color32(0, 0, 0, 255));
        for (int y = 0; y < Rows; y++)
            for (int x = 0; x < Columns; x++)
            {
                // Maze rows count down from the top but canvas rows count up, so y is flipped.
                // Maze row 0 lands at py = 84, the top of the 90-pixel maze area, with the HUD
                // strip above it.
                int px = x * Cell, py = (Rows - 1 - y) * Cell;
                switch (Maze[x, y])
                {
                    case '#': c.Fill(px, py, Cell, Cell, Wall); break;
                    case '.': c.Fill(px + 2, py + 2, 2, 2, Pellet); break;
                    case 'o': c.Fill(px + 1, py + 1, 4, 4, Pellet); break;
                }
            }
        for (int i = 0; i < Ghosts.Count; i++)
        {
            var g = Ghosts[i];
            // Ghosts are 4x5 pixels, coloured by their list index, or blue while frightened.
            c.Fill(g.Position.x * Cell + 1, (Rows - 1 - g.Position.y) * Cell + 1, Cell - 2, Cell - 1, g.Frightened ? Blue : GhostColours[i % GhostColours.Length]);
        }
        c.Fill(Pacman.x * Cell + 1, (Rows - 1 - Pacman.y) * Cell + 1, Cell - 2, Cell - 2, Yellow);
        c.Text(Score.ToString(), 2, Rows * Cell + 2, 1, new Color32(255, 255, 255, 255));
        // One 4x4 marker per life, laid out right to left from x = 106.
        for (int i = 0; i < Lives; i++) c.Fill(c.Width - 8 - i * 6, Rows * Cell + 3, 4, 4, Yellow);
        // At scale 2, PAUSED is 6*8-2 = 46 pixels wide, so it starts at x = (114-46)/2 = 34. GAME
        // OVER at scale 1 is 35 wide and starts at 39.
        if (Paused) c.Text("PAUSED", (c.Width - PixelCanvas.TextWidth("PAUSED", 2)) / 2, 40, 2, new Color32(255, 255, 255, 255));
        if (GameOver) c.Text("GAME OVER", (c.Width - PixelCanvas.TextWidth("GAME OVER", 1)) / 2, 44, 1, new Color32(255, 60, 60, 255));
        c.Upload();
    }
}

// Tests of 010_ScheduleIArcade through the game host: the room, entering and leaving, paid cabinets, the games,
// moving machines, building inside and the ambience. Test data (raw room package, WAV, bundle) is made here.
using System.Reflection;
using System.Text;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.UI;
using MelonLoader;
using ScheduleIArcade;
using ScheduleIArcade.Games;
using ScheduleIArcade.Models;
using ScheduleIArcade.Services;
using UnityEngine;
using UnityEngine.UI;
using Grid = Il2CppScheduleOne.Tiles.Grid;
using Object = UnityEngine.Object;

namespace Program.Tests;

public class ArcadeTests
{
    private static readonly Assembly Mod = typeof(ScheduleIArcadeMod).Assembly;

    internal static string ArcadeDir(TestHost t) => Path.Combine(t.Root, "Mods", "ScheduleIArcade");

    /// <summary>A host with the arcade mod; data is written into the game root before the game starts.</summary>
    internal static TestHost Start(Action<TestHost> data = null, params string[] modFiles)
    {
        var t = new TestHost(new[] { Mod }, modFiles);
        Directory.CreateDirectory(ArcadeDir(t));
        data?.Invoke(t);
        t.Host.Start();
        return t;
    }

    /// <summary>A raw room package (format S1ARAW01, version 2): the shell, two stand-up cabinets, the table and a pinball.</summary>
    internal static void RawRoom(TestHost t) => File.WriteAllBytes(RawPath(t), RawPackage("S1ARAW01"));

    private static string RawPath(TestHost t)
    {
        var dir = Path.Combine(ArcadeDir(t), "RawScene");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "arcade_scene.s1araw");
    }

    /// <summary>
    /// Layout: 8 ASCII magic bytes, int version 2, mesh count. Each mesh then has four
    /// length-prefixed UTF-8 strings (the name, then three empty ones), position, yaw, 8 vertices,
    /// 8 normals, 8 UV pairs and 6 indices.
    /// </summary>
    private static byte[] RawPackage(string magic)
    {
        var meshes = new (string Name, Vector3 Position, float Yaw, Vector3 Size)[]
        {
            ("Enviorment", Vector3.zero, 0f, new Vector3(5.2f, 0.02f, 6f)),
            ("Arcade Machine 1", new Vector3(1.6f, 0.9f, -2.6f), 90f, new Vector3(0.8f, 1.8f, 0.7f)),
            ("Arcade Machine 2", new Vector3(2.5f, 0.9f, 1.2f), 90f, new Vector3(0.8f, 1.8f, 0.7f)),
            ("Table Top", new Vector3(-1.4f, 0.4f, -2.2f), 0f, new Vector3(1.2f, 0.8f, 0.8f)),
            ("Pinball Machine 01", new Vector3(-2.6f, 0.7f, 0.2f), 0f, new Vector3(0.7f, 1.4f, 1.4f)),
        };
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write(Encoding.ASCII.GetBytes(magic));
        w.Write(2);
        w.Write(meshes.Length);
        foreach (var m in meshes)
        {
            foreach (var s in new[] { m.Name, "", "", "" }) { var b = Encoding.UTF8.GetBytes(s); w.Write(b.Length); w.Write(b); }
            w.Write(m.Position.x); w.Write(m.Position.y); w.Write(m.Position.z); w.Write(m.Yaw);
            // Corner i takes + on X for bit 1, on Y for bit 2, on Z for bit 4. For example, i = 5
            // gives (+x, −y, +z).
            var h = m.Size * 0.5f;
            w.Write(8);
            for (int i = 0; i < 8; i++) { w.Write((i & 1) == 0 ? -h.x : h.x); w.Write((i & 2) == 0 ? -h.y : h.y); w.Write((i & 4) == 0 ? -h.z : h.z); }
            // Every normal points straight up.
            for (int i = 0; i < 8; i++) { w.Write(0f); w.Write(1f); w.Write(0f); }
            // 16 zero floats: one UV pair for each of the 8 vertices.
            for (int i = 0; i < 16; i++) w.Write(0f);
            w.Write(6);
            // Two triangles over corners 0, 1, 3 and 0, 3, 2, which is the −Z face of the box.
            foreach (var index in new[] { 0, 1, 3, 0, 3, 2 }) w.Write(index);
        }
        return stream.ToArray();
    }

    /// <summary>A 16-bit PCM WAV of the given channels and bits.</summary>
    private static byte[] Wav(short bits = 16, short channels = 2, int frames = 100)
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        // Defaults: 100 frames × 2 channels × 16 bits / 8 = 400 data bytes, byte rate 22050 × 4 =
        // 88200, block align 4. With bits: 8 the data is 200 bytes.
        int data = frames * channels * bits / 8;
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16); w.Write((short)1); w.Write(channels); w.Write(22050); w.Write(22050 * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data); w.Write(new byte[data]);
        return stream.ToArray();
    }

    /// <summary>
    /// The key is held for `frames` frames. One more frame after the release lets the game see the
    /// key go up.
    /// </summary>
    internal static void Key(TestHost t, KeyCode key, int frames = 1)
    {
        StandInInput.Press(key);
        t.Host.Frames(frames);
        StandInInput.Release(key);
        t.Host.Frame();
    }

    internal static void Look(Vector3 from, Vector3 at)
    {
        var cam = Camera.main.transform;
        cam.position = from;
        cam.rotation = Quaternion.LookRotation(at - from);
    }

    internal static Transform Find(string name) => GameObject.Find(name)?.transform;
    internal static Vector3 PlayerPosition => Player.Local.transform.position;
    /// <summary>
    /// The tolerance is 1 cm.
    /// </summary>
    private static bool At(Vector3 a, Vector3 b) => Vector3.Distance(a, b) < 0.01f;

    /// <summary>Knocks at the Arcade door, the game opens its NPC summon menu, the injected entry is pressed.</summary>
    internal static void EnterViaSummonMenu(TestHost t)
    {
        Object.FindObjectOfType<StaticDoor>().IntObj.StartInteract();
        Singleton<NPCSummonMenu>.Instance.Open();
        // One frame lets the mod inject its entry into the open menu. The frame after the press
        // carries out the teleport.
        t.Host.Frame();
        GameObject.Find("ScheduleIArcade_EnterArcadeEntry").GetComponentInChildren<Button>().Press();
        t.Host.Frame();
    }

    /// <summary>Aims from 1.4 m in front of a cabinet's screen (towards the room centre) at the screen.</summary>
    internal static void AimAt(string screenName)
    {
        var screen = Find(screenName).GetComponent<Renderer>().bounds.center;
        // The room centre is taken 1.5 m above the room origin. Zeroing Y keeps the 1.4 m offset
        // level, and the eye is raised 0.1 m.
        var centre = Find("ScheduleIArcade_RawImportedRoom").TransformPoint(new Vector3(0f, 1.5f, 0f));
        var away = centre - screen; away.y = 0f;
        Look(screen + away.normalized * 1.4f + Vector3.up * 0.1f, screen);
    }

    [Fact]
    public void Room_SpawnsFromBundleElseRawPackageElseProcedural()
    {
        using (var t = Start(t =>
        {
            var prefab = new GameObject("ArcadeRoomPrefab");
            foreach (var marker in new[] { "ARCADE_SPAWN", "ARCADE_EXIT" }) new GameObject(marker).transform.SetParent(prefab.transform, false);
            var cabinet = new GameObject("ARCADE_CABINET_03");
            cabinet.transform.SetParent(prefab.transform, false);
            var screen = GameObject.CreatePrimitive(PrimitiveType.Quad);
            screen.name = "ARCADE_SCREEN_03";
            screen.transform.SetParent(cabinet.transform, false);
            File.WriteAllBytes(Path.Combine(ArcadeDir(t), "scheduleiarcade"), new byte[16]);
            // A bundle and a raw room are both given, and the bundle must win. Its cabinet 03
            // names no game, so it gets test_pattern.
            AssetBundle.RegisterStandIn(Path.Combine(ArcadeDir(t), "scheduleiarcade"), "assets/scheduleiarcade/generated/arcaderoom.prefab", prefab);
            RawRoom(t);
        }))
        {
            Assert.NotNull(Find("ScheduleIArcade_Runtime"));
            Assert.Null(Find("ScheduleIArcade_RawImportedRoom"));
            Assert.True(t.Logged("Registered arcade cabinet 03 -> test_pattern."));
            AssetBundle.ClearStandIn();
        }
        using (var t = Start(RawRoom))
        {
            Assert.NotNull(Find("ScheduleIArcade_RawImportedRoom"));
            Assert.True(t.Logged("Arcade cabinet scan complete: 5 cabinet(s)."));
            Assert.True(t.Logged("REAL FBX GEOMETRY"));
        }
        using (var t = Start())
        {
            Assert.NotNull(Find("ScheduleIArcade_ProceduralTestRoom"));
            Assert.True(t.Logged("PROCEDURAL TEST ROOM"));
        }
    }

    [Fact]
    public void RawPackage_WithBadHeader_FallsBackToTheProceduralRoom()
    {
        // Only the magic differs, so the header check alone decides the fallback.
        using var t = Start(t => File.WriteAllBytes(RawPath(t), RawPackage("NOTARAW1")));
        Assert.True(t.Logged("Raw arcade mesh package has an invalid header."));
        Assert.NotNull(Find("ScheduleIArcade_ProceduralTestRoom"));
    }

    [Fact]
    public void Enter_FromTheSummonMenuEntry()
    {
        using var t = Start(RawRoom);
        EnterViaSummonMenu(t);
        Assert.True(At(PlayerPosition, Find("ARCADE_SPAWN").position));
        Assert.False(Singleton<NPCSummonMenu>.Instance.IsOpen);
        Assert.Null(GameObject.Find("ScheduleIArcade_EnterArcadeEntry"));
    }

    [Fact]
    public void Enter_FromTheKnockerCard_WithFallGuard()
    {
        using var t = Start(RawRoom);
        Object.FindObjectOfType<DoorKnocker>().Knock();
        // The card must not show within 0.5 s of the knock but must show by 0.9 s, and it freezes
        // movement while open.
        t.Host.RunFor(0.5f);
        Assert.False(StandInGui.WasDrawn("ENTER THE ARCADE?"));
        t.Host.RunFor(0.4f);
        Assert.True(StandInGui.WasDrawn("ENTER THE ARCADE?"));
        Assert.False(PlayerMovement.Instance.CanMove);
        StandInGui.Click("ENTER ARCADE");
        t.Host.Frames(2);
        var spawn = Find("ARCADE_SPAWN").position;
        Assert.True(At(PlayerPosition, spawn));
        Assert.True(PlayerMovement.Instance.CanMove);

        // A 2 m drop below the spawn is left alone. At 3 m the fall guard puts the player back on
        // the spawn.
        Player.Local.transform.position = spawn + Vector3.down * 2f;
        t.Host.Frames(5);
        Assert.True(At(PlayerPosition, spawn + Vector3.down * 2f));
        Player.Local.transform.position = spawn + Vector3.down * 3f;
        t.Host.Frames(5);
        Assert.True(At(PlayerPosition, spawn));
        Assert.True(t.Logged("Arcade floor safety caught a genuine fall"));
    }

    [Fact]
    public void KnockerCard_CancelledWithEscape_RestoresControls()
    {
        using var t = Start(RawRoom);
        Object.FindObjectOfType<DoorKnocker>().Knock();
        t.Host.RunFor(1f);
        Key(t, KeyCode.Escape);
        Assert.False(StandInGui.WasDrawn("ENTER THE ARCADE?"));
        Assert.True(PlayerMovement.Instance.CanMove);
        // Cancelling must leave the player where the host started them, at the origin.
        Assert.True(At(PlayerPosition, Vector3.zero));
    }

    [Fact]
    public void Leave_ByTheExitAndByTheBackExit()
    {
        using var t = Start(RawRoom);
        // The spot where the player entered is remembered. The front exit returns there; the back
        // exit goes to a fixed point on the west side.
        var outside = new Vector3(-48f, -3f, 148f);
        Player.Local.transform.position = outside;
        EnterViaSummonMenu(t);
        var exit = Find("ARCADE_EXIT").position;
        Look(Camera.main.transform.position, exit);
        t.Host.Frame();
        Assert.True(StandInGui.WasDrawn("PRESS [E]  RETURN OUTSIDE"));
        Key(t, KeyCode.E);
        Assert.True(At(PlayerPosition, outside));

        t.Host.RunFor(0.3f);
        EnterViaSummonMenu(t);
        var back = Find("ARCADE_BACK_EXIT").position;
        // The player stands 0.8 m east of and 1 m below the back-exit marker, looking at it from
        // 1.2 m east.
        Player.Local.transform.position = back + new Vector3(0.8f, -1f, 0f);
        Look(back + new Vector3(1.2f, 0f, 0f), back);
        t.Host.Frame();
        Assert.True(StandInGui.WasDrawn("PRESS [E]  EXIT TO WEST SIDE"));
        Key(t, KeyCode.E);
        Assert.True(At(PlayerPosition, new Vector3(-53.65f, -3f, 146.1f)));
    }

    [Fact]
    public void PaidCabinet_ChargesTenDollars_DrawsTheGameOnItsScreen_EscapeEnds()
    {
        using var t = Start(RawRoom);
        EnterViaSummonMenu(t);
        AimAt("ARCADE_SCREEN_TV");
        t.Host.Frame();
        Assert.True(StandInGui.WasDrawn("ARCADE TV"));
        Assert.True(StandInGui.WasDrawn("PRESS [E]  PLAY  •  $10 CASH"));
        var screen = Find("ARCADE_SCREEN_TV").GetComponent<Renderer>();
        var standby = screen.material.GetTexture("_MainTex");

        Key(t, KeyCode.E);
        // The host starts with $500, so one play leaves 490.
        Assert.Equal(490f, MoneyManager.Instance.cashBalance);
        Assert.Equal("ScheduleIArcade_ArcadeTv", screen.material.GetTexture("_MainTex").name);
        Assert.False(PlayerMovement.Instance.CanMove);
        Assert.True(PlayerCamera.Instance.TransformOverridden);
        Assert.True(StandInGui.WasDrawn("ARROWS PLAY  •  TAB MENU  •  ESC EXIT"));
        var hotbar = Singleton<HUD>.Instance.HotbarContainer.gameObject;
        var input = Object.FindObjectOfType<UnityEngine.InputSystem.PlayerInput>();
        Assert.False(hotbar.activeSelf);
        Assert.False(input.inputIsActive);

        Key(t, KeyCode.Escape);
        Assert.True(t.Logged("Arcade session ended."));
        // Same, not Equal: the original standby texture object must come back on the screen.
        Assert.Same(standby, screen.material.GetTexture("_MainTex"));
        Assert.True(PlayerMovement.Instance.CanMove);
        Assert.False(PlayerCamera.Instance.TransformOverridden);
        Assert.True(hotbar.activeSelf);
        Assert.True(input.inputIsActive);
    }

    [Fact]
    public void LeavingToTheMenu_DisposesTheWorld_MainBuildsItAgain()
    {
        using var t = Start(RawRoom);
        var interacted = typeof(StaticDoor).GetMethod(nameof(StaticDoor.Interacted));
        // The StaticDoor.Interacted postfix exists once in Main, is removed by Menu and must be
        // added again when Main reloads.
        Assert.Single(HarmonyLib.Harmony.GetPatchInfo(interacted).Postfixes);
        t.Host.LoadScene("Menu");
        Assert.Empty(HarmonyLib.Harmony.GetPatchInfo(interacted).Postfixes);
        t.Host.LoadScene("Main");
        Assert.NotNull(Find("ScheduleIArcade_RawImportedRoom"));
        EnterViaSummonMenu(t);
        Assert.True(At(PlayerPosition, Find("ARCADE_SPAWN").position));
    }

    [Fact]
    public void PaidCabinet_WithoutCash_IsRefused()
    {
        using var t = Start(RawRoom);
        EnterViaSummonMenu(t);
        // $5 is below the $10 price: the play is refused, nothing is charged and movement stays
        // on.
        MoneyManager.Instance.cashBalance = 5f;
        AimAt("ARCADE_SCREEN_PACMAN");
        Key(t, KeyCode.E);
        Assert.True(StandInGui.WasDrawn("NOT ENOUGH CASH — $5.00 AVAILABLE"));
        Assert.Equal(5f, MoneyManager.Instance.cashBalance);
        Assert.True(PlayerMovement.Instance.CanMove);
    }

    [Fact]
    public void Session_RefundsWhenScreenSetupFailsAfterPayment()
    {
        using var t = Start();
        var games = new ArcadeGameRegistry();
        games.Register("test_pattern", () => throw new InvalidOperationException("replaced"));
        games.Register("test_pattern", () => new TestPatternArcadeGame());
        var session = new ArcadeSessionService(games);
        // The cabinet has no screen (null), so screen setup fails after the charge and the $10
        // must be refunded.
        var cabinet = new ArcadeCabinet("09", new GameObject("ARCADE_CABINET_09"), null, "test_pattern");

        Assert.False(session.Start(cabinet));
        Assert.Equal("MACHINE COULD NOT START — $10 REFUNDED", session.LastStartFailure);
        Assert.Equal(500f, MoneyManager.Instance.cashBalance);
        Assert.False(cabinet.IsOccupied);
        // An unknown game id fails before any charge.
        Assert.False(session.Start(new ArcadeCabinet("10", cabinet.Root, null, "unknown")));
        Assert.Equal("MACHINE IS NOT READY", session.LastStartFailure);
    }

    [Fact]
    public void TestPattern_ArrowsMoveTheMarker()
    {
        var game = new TestPatternArcadeGame();
        game.Initialize();
        game.Start();
        var before = game.Marker;
        StandInInput.Press(KeyCode.RightArrow);
        game.Tick(0.5f);
        StandInInput.Release(KeyCode.RightArrow);
        // 0.5 s of Right moves the marker 32, so it moves 64 per second. Ten 1 s ticks of Left
        // stop it at 0.
        Assert.Equal(before.x + 32f, game.Marker.x, 3);
        for (int i = 0; i < 10; i++) { StandInInput.Press(KeyCode.LeftArrow); game.Tick(1f); }
        StandInInput.Release(KeyCode.LeftArrow);
        Assert.Equal(0f, game.Marker.x);
        game.Dispose();
    }

    [Fact]
    public void Pinball_SpaceLaunches_FlipperKeysRaiseTheFlippers()
    {
        using var t = Start(RawRoom);
        EnterViaSummonMenu(t);
        AimAt("ARCADE_SCREEN_PINBALL01");
        Key(t, KeyCode.E);
        Assert.True(t.Logged("Started Space Cadet Pinball on cabinet PINBALL01"));
        Assert.True(StandInGui.WasDrawn("LEFT / RIGHT FLIPPERS  •  SPACE LAUNCH  •  ESC EXIT"));

        Key(t, KeyCode.Space);
        Key(t, KeyCode.LeftArrow, 10);
        var pinball = (SpaceCadetPinballGame)ActiveGame(t);
        // Space launches the ball and the left flipper scores at least 250. These private fields
        // are read by name, so renaming them breaks this test.
        Assert.True(Field<int>(pinball, "_score") >= 250);
        Assert.False(Field<bool>(pinball, "_waitingToLaunch"));
    }

    /// <summary>
    /// Only private instance fields are read. A wrong name gives null from GetField and throws.
    /// </summary>
    internal static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
    internal static ArcadeRuntime Runtime(TestHost t) => Field<ArcadeRuntime>(t.Host.Mods.OfType<ScheduleIArcadeMod>().Single(), "_runtime");
    internal static ArcadeSessionService Session(TestHost t) => Field<ArcadeSessionService>(Runtime(t), "_session");
    internal static IArcadeGame ActiveGame(TestHost t) => Field<IArcadeGame>(Session(t), "_activeGame");

    [Fact]
    public void Machines_PickUpRotatePlaceAndCancel()
    {
        using var t = Start(RawRoom);
        EnterViaSummonMenu(t);
        var room = Find("ScheduleIArcade_RawImportedRoom");
        var cabinet = Find("ARCADE_CABINET_01");
        var start = cabinet.localPosition;
        var eye = room.TransformPoint(new Vector3(0.2f, 1.5f, -1.2f));
        Look(eye, cabinet.position);
        t.Host.Frame();
        Key(t, KeyCode.F);
        Assert.False(cabinet.gameObject.activeSelf);
        Assert.True(Find("ARCADE_CUSTOM_ASSET_PLACEMENT_GHOST").gameObject.activeSelf);

        // The aim point on the floor at (0.6, 0.6) snaps to (0.5, 0.5). Q turns the ghost from the
        // package's 90° yaw to 0°.
        Look(eye, room.TransformPoint(new Vector3(0.6f, 0.044f, 0.6f)));
        Key(t, KeyCode.Q);
        t.Host.Frame();
        Assert.True(StandInGui.WasDrawn("GREEN GHOST — LEFT CLICK TO PLACE"));
        Key(t, KeyCode.Mouse0);
        Assert.True(cabinet.gameObject.activeSelf);
        Assert.Equal(0.5f, cabinet.localPosition.x, 2);
        Assert.Equal(0.5f, cabinet.localPosition.z, 2);
        Assert.Equal(0f, cabinet.localEulerAngles.y, 1);

        var placed = cabinet.localPosition;
        Look(eye, cabinet.position);
        t.Host.Frame();
        Key(t, KeyCode.F);
        Assert.False(cabinet.gameObject.activeSelf);
        // Escape puts the cabinet back where it was last placed, not at its package position.
        Key(t, KeyCode.Escape);
        Assert.True(cabinet.gameObject.activeSelf);
        Assert.True(At(cabinet.localPosition, placed));
        Assert.True(t.Logged("Cancelled 'Stand-up Arcade 1' placement"));
    }

    [Fact]
    public void Building_InsideTheArcade_UsesTheProxyGridAndWallSurfaces()
    {
        using var t = Start(RawRoom);
        EnterViaSummonMenu(t);
        t.Host.Frame();
        var proxy = Find("ARCADE_BUILD_GRID_NATIVE_PROXY").GetComponent<Grid>();
        // The proxy grid must keep this fixed GUID.
        Assert.Equal("e8fa16cf-fa2a-4c20-a38f-e571fd1aa5e0", proxy.GUID.ToString());
        Assert.True(proxy.Tiles.Count > 64);
        Assert.Equal(6, Object.FindObjectsOfType<Surface>().Count(s => s.name.StartsWith("ARCADE_BUILD_SURFACE_")));

        var property = Object.FindObjectOfType<Il2CppScheduleOne.Property.Property>();
        var item = Singleton<BuildManager>.Instance.CreateGridItem("arcadetv", proxy, new Vector2(2, 2), 0);
        t.Host.Frame();
        Assert.True(item.transform.IsChildOf(Find("ScheduleIArcade_RawImportedRoom")));
        // An item built on the proxy belongs to the room, is kept out of the property's buildables
        // and is not culled.
        Assert.DoesNotContain(item, property.BuildableItems);
        Assert.False(item.IsCulled);

        var update = new GameObject("BuildUpdate").AddComponent<BuildUpdate_Grid>();
        update._closestIntersection = new TileIntersection { tile = proxy.GetTile(new Coordinate(2, 2)) };
        update.CheckIntersections();
        Assert.True(update._validPosition);
        var home = Object.FindObjectsOfType<Grid>().Single(g => g != proxy);
        update._closestIntersection.tile = home.GetTile(new Coordinate(1, 1));
        // The shelf fills the home-grid tile (1,1), so the same check now fails there.
        Singleton<BuildManager>.Instance.CreateGridItem("shelf", home, new Vector2(1, 1), 0);
        update.CheckIntersections();
        Assert.False(update._validPosition);
    }

    [Fact]
    public void Ambience_LoopsWhileInside_PerItsSettings()
    {
        using var t = Start(t => { RawRoom(t); File.WriteAllBytes(Path.Combine(ArcadeDir(t), "arcade_ambience.wav"), Wav()); });
        var source = Find("ARCADE_AMBIENCE_AUDIO").GetComponent<AudioSource>();
        t.Host.Frame();
        Assert.False(source.isPlaying);
        EnterViaSummonMenu(t);
        Assert.True(source.isPlaying);
        Assert.True(source.loop);
        // 0.45 is the expected default volume. 100 samples matches the 100 frames the WAV was
        // written with.
        Assert.Equal(0.45f, source.volume);
        Assert.Equal(100, source.clip.samples);

        MelonPreferences.SetEntryValue("ScheduleIArcade", "AmbienceEnabled", false);
        // Turning the preference off stops the sound by the next frame.
        t.Host.Frame();
        Assert.False(source.isPlaying);
        Assert.True(t.Logged("Arcade ambience stopped."));
    }

    [Fact]
    public void Ambience_RejectsAWavThatIsNot16BitPcm()
    {
        using var t = Start(t => File.WriteAllBytes(Path.Combine(ArcadeDir(t), "arcade_ambience.wav"), Wav(bits: 8)));
        Assert.True(t.Logged("Only 16-bit PCM WAV is supported; bits=8."));
        Assert.Null(Find("ARCADE_AMBIENCE_AUDIO").GetComponent<AudioSource>().clip);
    }
}

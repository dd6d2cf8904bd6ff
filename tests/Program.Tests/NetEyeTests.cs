// Tests of 004_NetEye through the game host: the camera sold in the hardware store, placing it (vanilla and free
// placement), feeds, alerts, patrol and night vision, visibility near cameras, removal, saving and loading.
using System.Reflection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Shop;
using NetEye;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Program.Tests;

public class NetEyeTests
{
    private static readonly Assembly Mod = typeof(NetEyeMod).Assembly;
    private const string CamId = "NetEye_Camera_Classic";

    internal static TestHost Start(Action<TestHost> data = null)
    {
        var t = new TestHost(new[] { Mod });
        data?.Invoke(t);
        t.Host.Start();
        t.Host.RunFor(2.2f); // the phone is looked for every 2 s
        return t;
    }

    private static NetEyeMod M => NetEyeMod.Instance;
    private static ShopInterface Hardware => Object.FindObjectsOfType<ShopInterface>().First(s => s.ShopName == "Hardware Store");
    private static PlayerInventory Inventory => PlayerSingleton<PlayerInventory>.Instance;

    /// <summary>Buys the camera at the hardware store with enough cash.</summary>
    private static ItemInstance BuyCamera()
    {
        // 5000 covers the 1500 price and leaves 3500 afterwards.
        NetworkSingleton<MoneyManager>.Instance.cashBalance = 5000f;
        Assert.True(Hardware.Buy(Hardware.GetListing(CamId)));
        return Inventory.Items.First(i => i.Definition.ID == CamId);
    }

    [Fact]
    public void HardwareStoreSellsTheCameraWithItsIconAndBuyingGivesTheItem()
    {
        using var t = Start();
        var listing = Hardware.GetListing(CamId);
        Assert.NotNull(listing);
        var def = Assert.IsAssignableFrom<StorableItemDefinition>(listing.Item);
        Assert.Equal("NetEye Surveillance Camera", def.Name);
        Assert.Equal(1500f, listing.Price);
        Assert.NotNull(def.Icon);
        Assert.Same(def, Registry.GetItem(CamId));
        // Only the hardware store lists the camera.
        Assert.Null(Object.FindObjectsOfType<ShopInterface>().First(s => s.ShopName == "Pawn Shop").GetListing(CamId));

        var item = BuyCamera();
        Assert.Equal(3500f, NetworkSingleton<MoneyManager>.Instance.cashBalance);
        Assert.Equal(1, item.Quantity);
        Assert.Empty(t.Host.Errors);
    }
}

public class NetEyeCameraTests
{
    internal static NetEyeMod M => NetEyeMod.Instance;
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    internal static List<NetEyeCamera> Cams => Get<List<NetEyeCamera>>("_cameras");
    internal static T Get<T>(string field) => (T)typeof(NetEyeMod).GetField(field, Any).GetValue(M);
    internal static object Call(string method, params object[] args) => typeof(NetEyeMod).GetMethod(method, Any).Invoke(M, args);
    private static PlayerInventory Inventory => PlayerSingleton<PlayerInventory>.Instance;
    private static BuildManager Builder => Singleton<BuildManager>.Instance;
    private static bool HasCamItem => Inventory.GetAmountOfItem("NetEye_Camera_Classic") > 0;

    /// <summary>Buys a camera and builds it the game's way on the wall at pos, facing +Z.</summary>
    internal static NetEyeCamera PlaceVanilla(TestHost t, Vector3 pos)
    {
        // Two frames after starting the build and two after placing let the handler and the mod's
        // attachment run.
        Builder.StartBuilding(BuyCamera());
        t.Host.Frames(2);
        Builder.Place(pos, Quaternion.identity);
        t.Host.Frames(2);
        return Cams.Last();
    }

    internal static ItemInstance BuyCamera()
    {
        NetworkSingleton<MoneyManager>.Instance.cashBalance = 5000f;
        var shop = Object.FindObjectsOfType<ShopInterface>().First(s => s.ShopName == "Hardware Store");
        Assert.True(shop.Buy(shop.GetListing("NetEye_Camera_Classic")));
        // Last picks the entry just bought if an older one is still held.
        return Inventory.Items.Last(i => i.Definition.ID == "NetEye_Camera_Classic");
    }

    internal static NPC SpawnNpc(Vector3 pos, string first = "Kyle", bool police = false)
    {
        var go = new GameObject(first);
        go.transform.position = pos;
        var npc = police ? go.AddComponent<Il2CppScheduleOne.Police.PoliceOfficer>() : go.AddComponent<NPC>();
        npc.FirstName = first;
        npc.LastName = "Cooley";
        return npc;
    }

    [Fact]
    public void PlacingOnAWallAttachesAFeedCameraWithPanTiltHeadAndLed()
    {
        using var t = NetEyeTests.Start();
        Builder.StartBuilding(BuyCamera());
        t.Host.Frames(2);
        var update = Builder.currentBuildHandler.GetComponent<BuildUpdate_Surface>();
        Assert.NotNull(update.GhostModel.transform.Find("NetEye_Preview"));
        // Both the ghost and the placed host accept only walls.
        Assert.Equal(new[] { Surface.ESurfaceType.Wall }, update.BuildableItemClass.ValidSurfaceTypes.ToArray());
        var host = Builder.Place(new Vector3(100f, 2f, -58f), Quaternion.identity);
        t.Host.Frames(2);
        Assert.Equal(new[] { Surface.ESurfaceType.Wall }, host.GetComponent<SurfaceItem>().ValidSurfaceTypes.ToArray());
        var cam = Assert.Single(Cams);
        Assert.True(cam.IsVanilla);
        Assert.Same(host.transform, cam.Root.transform.parent);
        // The host's own mesh is hidden, and the camera model under it is what shows.
        Assert.False(host.GetComponent<MeshRenderer>().enabled);
        Assert.NotNull(cam.LedRenderer);
        Assert.Same(cam.RT, cam.UnityCam.targetTexture);
        var ahead = cam.UnityCam.transform.forward;
        cam.Pan(30f);
        cam.Tilt(-10f);
        // A 30° pan and a -10° tilt turn the view by roughly 31°, which falls inside 25–40°.
        Assert.InRange(Vector3.Angle(ahead, cam.UnityCam.transform.forward), 25f, 40f);
        // Placing uses up the bought item.
        Assert.False(HasCamItem);

        // Free placement on an exterior wall (no buildable surface): left click on the wall in front of the player.
        Player.Local.transform.position = new Vector3(100f, 0f, -55f);
        var wall = new GameObject("House wall");
        // The wall is 0.2 m deep, so its face toward the player is at z = -52.1. The camera must
        // sit there facing -Z, back at the player.
        wall.transform.position = new Vector3(100f, 1.7f, -52f);
        wall.AddComponent<BoxCollider>().size = new Vector3(4f, 3f, 0.2f);
        Builder.StartBuilding(BuyCamera());
        t.Host.Frames(3);
        // Free placement fires on the left click while building, and the build handler is stopped
        // afterwards.
        StandInInput.Press(KeyCode.Mouse0);
        t.Host.Frames(2);
        StandInInput.Release(KeyCode.Mouse0);
        Assert.Equal(2, Cams.Count);
        var free = Cams[1];
        Assert.False(free.IsVanilla);
        Assert.True(Vector3.Distance(new Vector3(100f, 1.7f, -52.1f), free.Root.transform.position) < 0.01f);
        Assert.True(Vector3.Angle(Vector3.back, free.Root.transform.forward) < 1f);
        Assert.NotNull(free.HeadPivot);
        Assert.Null(Builder.currentBuildHandler);
        Assert.False(HasCamItem);
        Assert.Empty(t.Host.Errors);
    }

    [Fact]
    public void ExteriorPlacementSkipsPropsPlayersAndFloors()
    {
        using var t = NetEyeTests.Start();
        Player.Local.transform.position = new Vector3(100f, 0f, -55f);
        var bin = new GameObject("Skip Bin (2)");
        bin.transform.position = new Vector3(100f, 1.7f, -52f);
        bin.AddComponent<BoxCollider>().size = new Vector3(4f, 3f, 0.2f);
        Builder.StartBuilding(BuyCamera());
        t.Host.Frames(3);
        // The object is judged by its name, so "Skip Bin (2)" is not a place to mount.
        Assert.False(Get<bool>("_freePlaceReady"));
        bin.name = "Garage wall";
        // Verdicts are cached per collider in _extHitOk, so after renaming the cache must be
        // cleared or the old verdict stays.
        Get<Dictionary<int, bool>>("_extHitOk").Clear();
        t.Host.Frames(2);
        Assert.True(Get<bool>("_freePlaceReady"));
        // Looking down at a floor: not a wall.
        bin.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        PlayerSingleton<PlayerCamera>.Instance.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        var floor = new GameObject("Driveway");
        floor.transform.position = new Vector3(100f, 0f, -55f);
        floor.AddComponent<BoxCollider>().size = new Vector3(4f, 0.2f, 4f);
        t.Host.Frames(2);
        Assert.False(Get<bool>("_freePlaceReady"));
        // Far from any property there is nowhere to mount.
        Builder.StopBuilding();
        Player.Local.transform.position = new Vector3(-400f, 0f, 300f);
        Builder.StartBuilding(BuyCamera());
        // Eighty frames give any periodic search time to run, and still nothing is found near
        // (-400, 0, 300).
        t.Host.Frames(80);
        Assert.False(Get<bool>("_freePlaceReady"));
    }

    [Fact]
    public void MotionAndPoliceRaiseANotificationAnAlertAndTheBadgeAtMostOnceAMinutePerCamera()
    {
        using var t = NetEyeTests.Start();
        var cam = PlaceVanilla(t, new Vector3(100f, 2f, -58f));
        cam.MotionAlert = true;
        cam.PoliceAlert = true;
        var shown = Singleton<Il2CppScheduleOne.UI.NotificationsManager>.Instance.Shown;
        var npc = SpawnNpc(new Vector3(100f, 0f, -50f));
        // The NPC stands 8 m in front of the camera, and 1.2 s is enough for a scan to see it.
        t.Host.RunFor(1.2f);
        var ev = Assert.Single(M.Events);
        Assert.Equal(NetEyeEventKind.Motion, ev.Kind);
        Assert.Equal("Kyle Cooley in view", ev.Text);
        Assert.Equal("Motion: Cam 01", shown.Last().Subtitle);
        Assert.Equal(1, M.UnseenEvents);
        Assert.True(cam.AlertActive);
        // Out of view and back within the minute: no second alert; after the minute it comes.
        npc.transform.position = new Vector3(100f, 0f, -20f);
        t.Host.RunFor(2f);
        // Leaving view clears AlertActive but not the per-camera cooldown.
        Assert.False(cam.AlertActive);
        npc.transform.position = new Vector3(100f, 0f, -50f);
        t.Host.RunFor(2f);
        Assert.Single(M.Events);
        // The further 57 s pass the minute since the first alert, so the second event comes.
        t.Host.RunFor(57f);
        Assert.Equal(2, M.Events.Count);
        // Police count within 25 m, even behind the camera.
        SpawnNpc(new Vector3(100f, 0f, -70f), "Officer", police: true);
        t.Host.RunFor(1.2f);
        // Events are kept newest first.
        Assert.Equal(NetEyeEventKind.Police, M.Events[0].Kind);
        Assert.Equal("Police nearby: Officer Cooley", M.Events[0].Text);
        Assert.Equal("Police near Cam 01", shown.Last().Subtitle);
        // UnseenEvents counts every event raised so far.
        Assert.Equal(3, M.UnseenEvents);
    }

    [Fact]
    public void TheAlertListKeepsTheNewestFortyEvents()
    {
        using var t = NetEyeTests.Start();
        var cam = PlaceVanilla(t, new Vector3(100f, 2f, -58f));
        // Event times run from 0 to 44. Only the newest 40 are kept, newest first, yet all 45
        // count as unseen.
        for (int i = 0; i < 45; i++) Call("RaiseEvent", cam, NetEyeEventKind.Motion, null, (float)i);
        Assert.Equal(40, M.Events.Count);
        Assert.Equal(44f, M.Events[0].RealTime);
        Assert.Equal(45, M.UnseenEvents);
    }

    [Fact]
    public void PatrolSweepsAroundItsCentreAndNightVisionFollowsTheClockFrom2100To0459()
    {
        using var t = NetEyeTests.Start();
        var cam = PlaceVanilla(t, new Vector3(100f, 2f, -58f));
        // A 60° range sweeps 30° either side of PatrolCenter, and at 30°/s three seconds cover
        // more than 40°.
        cam.PatrolRange = 60f;
        cam.PatrolSpeed = 30f;
        cam.Patrol = true;
        t.Host.RunFor(1f);
        float centre = cam.PatrolCenter, min = float.MaxValue, max = float.MinValue;
        for (int i = 0; i < 30; i++) { t.Host.RunFor(0.1f); min = Math.Min(min, cam.PanDeg); max = Math.Max(max, cam.PanDeg); }
        Assert.InRange(min, centre - 30.01f, centre);
        Assert.InRange(max, centre, centre + 30.01f);
        Assert.True(max - min > 40f);

        var clock = NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance;
        cam.NightMode = 0; // follows the clock
        // At the edges, 2059 is day, 2100 and 0459 are night, and 0500 is day again.
        foreach (var (time, night) in new[] { (2059, false), (2100, true), (459, true), (500, false) })
        {
            clock.CurrentTime = time;
            // The check is not instant, so 0.6 s runs before reading it.
            t.Host.RunFor(0.6f);
            Assert.Equal(night, M.IsNightVision(cam));
        }
        // Mode 1 forces night vision on, and mode 2 forces it off even at 2300.
        cam.NightMode = 1;
        Assert.True(M.IsNightVision(cam));
        clock.CurrentTime = 2300;
        cam.NightMode = 2;
        t.Host.RunFor(0.6f);
        Assert.False(M.IsNightVision(cam));
    }

    [Fact]
    public void PeopleAndPropertyContentsNearAWatchedCameraStayVisible()
    {
        using var t = NetEyeTests.Start();
        var cam = PlaceVanilla(t, new Vector3(100f, 2f, -58f));
        var npc = SpawnNpc(new Vector3(101f, 0f, -52f));
        var body = new GameObject("Body");
        body.transform.SetParent(npc.transform, false);
        body.AddComponent<MeshRenderer>();
        var avatar = new GameObject("Avatar").AddComponent<Il2CppScheduleOne.AvatarFramework.Avatar>();
        avatar.transform.SetParent(npc.transform, false);
        avatar.BodyContainer = body.transform;
        avatar._impostor = new GameObject("Impostor").AddComponent<Il2CppScheduleOne.Avatar.Impostors.AvatarImpostor>();
        avatar._impostor.transform.SetParent(avatar.transform, false);
        avatar._impostor.gameObject.SetActive(false);
        avatar.Animation = avatar.gameObject.AddComponent<Il2CppScheduleOne.AvatarFramework.Animation.AvatarAnimation>();
        avatar.Animation.avatar = avatar;
        avatar.Animation._animator = avatar.gameObject.AddComponent<Animator>();
        npc.Avatar = avatar;
        // The body is culled first so the test can see the watched camera undo it.
        avatar.Cull();
        Assert.False(body.activeSelf);

        PlayerSingleton<Il2CppScheduleOne.UI.Phone.Phone>.Instance.SetIsOpen(true);
        M.OpenPanelTo("live");
        t.Host.RunFor(0.5f);
        // While the live screen shows this camera, its position is in ActiveCamOrigins. Nearby
        // avatars stay drawn, skip their impostor and always animate.
        Assert.Contains(cam.Root.transform.position, NetEyeMod.ActiveCamOrigins);
        Assert.True(body.activeSelf);
        Assert.False(avatar._impostor.gameObject.activeSelf);
        Assert.Equal(AnimatorCullingMode.AlwaysAnimate, avatar.Animation._animator.cullingMode);
        // Near a watched camera, hiding renderers has no effect and property contents refuse to be
        // culled.
        npc.NetworkObject.SetRenderersVisible(false);
        Assert.True(body.GetComponent<MeshRenderer>().enabled);
        var property = Il2CppScheduleOne.Property.Property.OwnedProperties[0];
        property.SetContentCulled(true);
        Assert.False(property.ContentCulled);

        // The local player's body (Invisible layer) shows on the feed for its render only.
        var mine = new GameObject("LocalBody");
        mine.transform.SetParent(Player.Local.Avatar.transform, false);
        mine.layer = LayerMask.NameToLayer("Invisible");
        int during = -1;
        // Records the body's layer at the moment the feed camera renders.
        UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += new Action<UnityEngine.Rendering.ScriptableRenderContext, Camera>((_, c) => during = mine.layer);
        UnityEngine.Rendering.RenderPipelineManager.RenderCamera(cam.UnityCam);
        // During the render the body is on layer 0, and afterwards it is back on Invisible.
        Assert.Equal(0, during);
        Assert.Equal(LayerMask.NameToLayer("Invisible"), mine.layer);

        M.CloseAndShowHome();
        t.Host.RunFor(0.5f);
        // Closing empties the origins, and the game's culling works normally again.
        Assert.Empty(NetEyeMod.ActiveCamOrigins);
        Assert.False(body.activeSelf);
        Assert.True(avatar._impostor.gameObject.activeSelf);
        Assert.Equal(AnimatorCullingMode.CullUpdateTransforms, avatar.Animation._animator.cullingMode);
        npc.NetworkObject.SetRenderersVisible(false);
        Assert.False(body.GetComponent<MeshRenderer>().enabled);
        property.SetContentCulled(true);
        Assert.True(property.ContentCulled);
    }

    [Fact]
    public void CamerasAreRemovedFromTheEditScreenWithin30mOrByHoldingRightClickWithin5m()
    {
        using var t = NetEyeTests.Start();
        var vanilla = PlaceVanilla(t, new Vector3(100f, 2f, -58f));
        Player.Local.transform.position = new Vector3(100f, 0f, 0f);
        // Removal from the edit screen needs the player within 30 m. From 58 m it is refused with
        // "Get closer"; 18 m works.
        Assert.False(M.RemoveCamera(vanilla, out string reason));
        Assert.Equal("Get closer", reason);
        Player.Local.transform.position = new Vector3(100f, 0f, -40f);
        Assert.True(M.RemoveCamera(vanilla, out _));
        t.Host.Frames(2);
        Assert.Empty(Cams);
        // Removal gives the item back.
        Assert.True(HasCamItem);

        // A mod-local camera 3 m ahead: a held right click picks it up; at 8 m nothing happens.
        var local = NetEyeCamera.Create("Gate", new Vector3(100f, 1.7f, -37f), Quaternion.Euler(0f, 180f, 0f), 64, 64, null);
        Cams.Add(local);
        StandInInput.Button("SecondaryClick").Set(true);
        // At 8 m a held right click does nothing; moving to 3 m picks the camera up.
        Player.Local.transform.position = new Vector3(100f, 0f, -45f);
        t.Host.RunFor(1f);
        Assert.Single(Cams);
        Player.Local.transform.position = new Vector3(100f, 0f, -40f);
        t.Host.RunFor(1f);
        StandInInput.Button("SecondaryClick").Set(false);
        Assert.Empty(Cams);
        // One item comes from the edit-screen removal and one from the pickup.
        Assert.Equal(2u, Inventory.GetAmountOfItem("NetEye_Camera_Classic"));

        // A host picked up by the game takes its camera with it.
        var again = PlaceVanilla(t, new Vector3(100f, 2f, -58f));
        var host = again.Root.transform.parent.GetComponent<BuildableItem>();
        host.PickupItem();
        t.Host.Frames(2);
        Assert.Empty(Cams);
        Assert.Empty(t.Host.Errors);
    }

    private static string DataDir(TestHost t) => Path.Combine(t.Root, "UserData", "NetEye", "Saves", "Saves_SaveGame_1");

    [Fact]
    public void CamerasFeaturesAndTheWorldStampAreSavedWithTheGameAndLoadedBack()
    {
        string[] cameras, features;
        using (var t = NetEyeTests.Start())
        {
            var porch = PlaceVanilla(t, new Vector3(100f, 2f, -58f));
            porch.SetPanTilt(20f, -5f);
            // Stores the wall camera's aim and name by its position key, so they return when the
            // host is built again.
            Call("RememberVanillaAim", porch);
            Get<Dictionary<string, string>>("_vanillaCamNames")[porch.MetaPosKey] = "Porch";
            var gate = NetEyeCamera.Create("Gate|1", new Vector3(100f, 1.5f, -37f), Quaternion.identity, 64, 64, null);
            Cams.Add(gate);
            gate.Location = "Yard";
            gate.Favorite = true; gate.MotionAlert = true; gate.NightMode = 1; gate.Group = "Back";
            // Nothing is written until the game saves.
            Assert.False(File.Exists(Path.Combine(DataDir(t), "cameras.txt")));
            Singleton<Il2CppScheduleOne.Persistence.SaveManager>.Instance.Save();
            cameras = File.ReadAllLines(Path.Combine(DataDir(t), "cameras.txt"));
            features = File.ReadAllLines(Path.Combine(DataDir(t), "features.txt"));
            Assert.Equal("1234|Westville Crew", File.ReadAllText(Path.Combine(DataDir(t), "save_id.txt")).Trim());
        }
        // The name contains the separator, yet the line must still read back as "Gate|1".
        Assert.Contains(cameras, l => l.StartsWith("C|Gate") && l.EndsWith("|100|1.5|-37|0|0|0|1|0|0|Yard|Classic"));
        // Wall cameras are kept as "N" lines holding their name and the 20° / -5° aim.
        Assert.Contains("N|400_8_-232|Porch||20|-5", cameras);
        Assert.Contains(features, l => l.StartsWith("400_6_-148~0_0_2|1|1|1|0|1|0|") && l.EndsWith("|Back"));

        using var t2 = NetEyeTests.Start(h =>
        {
            Directory.CreateDirectory(DataDir(h));
            // A malformed line at the end of each file is skipped without stopping the load.
            File.WriteAllLines(Path.Combine(DataDir(h), "cameras.txt"), cameras.Append("C|broken|x"));
            File.WriteAllLines(Path.Combine(DataDir(h), "features.txt"), features.Append("not a feature line"));
        });
        // Single: the wall camera has no host in the new session until it is placed again.
        var loaded = Assert.Single(Cams);
        Assert.Equal("Gate|1", loaded.Name);
        Assert.Equal("Yard", loaded.Location);
        Assert.True(loaded.Favorite && loaded.MotionAlert);
        Assert.Equal(1, loaded.NightMode);
        Assert.Equal("Back", loaded.Group);
        // The wall camera comes back with its host, and takes its remembered name and aim.
        var porch2 = PlaceVanilla(t2, new Vector3(100f, 2f, -58f));
        Assert.Equal("Porch", porch2.Name);
        Assert.Equal(20f, porch2.PanDeg);
        Assert.Equal(-5f, porch2.TiltDeg);
    }

    [Fact]
    public void DataStampedForAnotherWorldIsMovedAsideAndOldInSaveDataIsMigrated()
    {
        // The stamp "7|Other Crew" differs from the current world's stamp.
        const string line = "C|Shed|10|1|10|0|0|0|1|0|0|Shed|Classic";
        using (var t = NetEyeTests.Start(h =>
        {
            Directory.CreateDirectory(DataDir(h));
            File.WriteAllText(Path.Combine(DataDir(h), "save_id.txt"), "7|Other Crew\n");
            File.WriteAllText(Path.Combine(DataDir(h), "cameras.txt"), line + "\n");
        }))
        {
            Assert.Empty(Cams);
            // The folder is renamed with ".old_1", and a fresh stamp for this world is written.
            Assert.Equal(line, File.ReadAllLines(Path.Combine(DataDir(t) + ".old_1", "cameras.txt"))[0]);
            Assert.Equal("1234|Westville Crew", File.ReadAllText(Path.Combine(DataDir(t), "save_id.txt")).Trim());
        }
        // With ".old_1" to ".old_999" all taken the folder cannot be moved aside: it is not
        // loaded, and a save leaves the other world's cameras and features alone.
        const string feature = "10_1_10|1|1|1|0|1|0|30|1|0|Back";
        using (var t = NetEyeTests.Start(h =>
        {
            Directory.CreateDirectory(DataDir(h));
            File.WriteAllText(Path.Combine(DataDir(h), "save_id.txt"), "7|Other Crew\n");
            File.WriteAllText(Path.Combine(DataDir(h), "cameras.txt"), line + "\n");
            File.WriteAllText(Path.Combine(DataDir(h), "features.txt"), feature + "\n");
            // Takes every suffix from 1 to 999.
            for (int i = 1; i < 1000; i++) Directory.CreateDirectory(DataDir(h) + ".old_" + i);
        }))
        {
            Assert.Empty(Cams);
            Singleton<Il2CppScheduleOne.Persistence.SaveManager>.Instance.Save();
            Assert.Contains(line, File.ReadAllLines(Path.Combine(DataDir(t), "cameras.txt")));
            Assert.Contains(feature, File.ReadAllLines(Path.Combine(DataDir(t), "features.txt")));
        }
        using var t2 = NetEyeTests.Start(h =>
        {
            // Camera data in the in-save folder is loaded and written out under UserData.
            var old = Path.Combine(h.Root, "PersistentData", "Saves", "SaveGame_1", "Mods", "NetEye");
            Directory.CreateDirectory(old);
            File.WriteAllText(Path.Combine(old, "cameras.txt"), line + "\n");
        });
        Assert.Equal("Shed", Assert.Single(Cams).Name);
        Assert.True(File.Exists(Path.Combine(DataDir(t2), "cameras.txt")));
    }
}


public class NetEyeAppTests
{
    private static NetEyeMod M => NetEyeMod.Instance;
    private static List<NetEyeCamera> Cams => NetEyeCameraTests.Cams;
    private static Il2CppScheduleOne.UI.Phone.Phone Phone => PlayerSingleton<Il2CppScheduleOne.UI.Phone.Phone>.Instance;
    private static string Screen => NetEyeCameraTests.Get<string>("_currentScreen");
    private static GameObject Panel => Phone.GetComponentsInChildren<Transform>(true).First(x => x.name == "NetEyeApp").gameObject;
    private static Transform Find(string name) => Panel.GetComponentsInChildren<Transform>(false).FirstOrDefault(x => x.name == name);
    private static void Press(string name) => Find(name).GetComponent<UnityEngine.UI.Button>().Press();
    /// <summary>
    /// Input fields sit under objects named "In_" plus the row name.
    /// </summary>
    private static UnityEngine.UI.InputField Field(string row) => Find("In_" + row).GetComponentInChildren<UnityEngine.UI.InputField>();

    /// <summary>A wall camera at the bungalow and a mod-local favourite in group "Back"; the phone out, the app opened from its icon.</summary>
    private static TestHost Open(out NetEyeCamera porch, out NetEyeCamera gate)
    {
        var t = NetEyeTests.Start();
        porch = NetEyeCameraTests.PlaceVanilla(t, new Vector3(100f, 2f, -58f));
        gate = NetEyeCamera.Create("Gate", new Vector3(100f, 1.5f, -37f), Quaternion.identity, 64, 64, null);
        gate.Favorite = true;
        gate.Group = "Back";
        Cams.Add(gate);
        Player.Local.transform.position = new Vector3(100f, 0f, -45f);
        OpenApp(t);
        return t;
    }

    private static void OpenApp(TestHost t)
    {
        Phone.SetIsOpen(true);
        Il2CppScheduleOne.UI.Phone.HomeScreen.Instance.transform.Find("AppIcons/NetEye").GetComponent<UnityEngine.UI.Button>().Press();
        t.Host.Frames(2);
    }

    [Fact]
    public void TheAppOpensFromItsIconInLandscapeBackNavigatesAndItReopensWhenThePhoneIsDrawnAgain()
    {
        using var t = Open(out _, out _);
        Assert.Equal("NetEye", Il2CppScheduleOne.UI.Phone.HomeScreen.Instance.transform.Find("AppIcons/NetEye/Label").GetComponent<UnityEngine.UI.Text>().text);
        Assert.True(Panel.activeInHierarchy);
        Assert.Same(Panel, Il2CppScheduleOne.UI.Phone.Phone.ActiveApp);
        Assert.True(Phone.isHorizontal);
        Assert.Equal(Vector3.one * 1.6f, Phone.transform.localScale); // the model's parent, the Phone node
        Assert.Equal(Vector3.one, Player.Local.transform.localScale);
        // In landscape the panel is 1201 × 655 units.
        Assert.Equal(new Vector2(1201f, 655f), Panel.GetComponent<RectTransform>().offsetMax - Panel.GetComponent<RectTransform>().offsetMin);
        Assert.Equal("dashboard", Screen);
        Press("Tab_cameras");
        Assert.Equal("cameras", Screen);
        Press("Gear");
        Assert.Equal("settings", Screen);
        Press("BackBtn");
        Assert.Equal("cameras", Screen);
        // Escape goes back one screen, here from cameras to the dashboard.
        StandInInput.Press(KeyCode.Escape);
        t.Host.Frame();
        StandInInput.Release(KeyCode.Escape);
        Assert.Equal("dashboard", Screen);
        // Going back from the dashboard leaves the app, restoring portrait and scale 1.
        NetEyeCameraTests.Call("UiBack");
        Assert.False(Panel.activeSelf);
        Assert.Null(Il2CppScheduleOne.UI.Phone.Phone.ActiveApp);
        Assert.False(Phone.isHorizontal);
        Assert.Equal(Vector3.one, Phone.transform.localScale);

        // Put away on the alerts screen, drawn again: it comes back there.
        Il2CppScheduleOne.UI.Phone.HomeScreen.Instance.transform.Find("AppIcons/NetEye").GetComponent<UnityEngine.UI.Button>().Press();
        Press("Tab_alerts");
        Phone.SetIsOpen(false);
        t.Host.Frames(2);
        Assert.False(Panel.activeSelf);
        Phone.SetIsOpen(true);
        t.Host.Frames(4);
        Assert.True(Panel.activeSelf);
        Assert.Equal("alerts", Screen);
        Assert.Empty(t.Host.Errors);
    }

    [Fact]
    public void DashboardTilesTakeSnapshotsOrGoLiveOneCameraAtATimeAndFilter()
    {
        using var t = Open(out var porch, out var gate);
        Assert.NotNull(Find("Tile0"));
        Assert.NotNull(Find("Tile1"));
        // There is no snapshot at the start; 11 s give one for each tile.
        Assert.Equal(0f, porch.LastSnapshotTime);
        t.Host.RunFor(11f);
        Assert.True(porch.LastSnapshotTime > 0f && gate.LastSnapshotTime > 0f);
        float first = porch.LastSnapshotTime;
        // With a 10 s interval, the next snapshot comes 10–11 s after the first.
        MelonLoader.MelonPreferences.GetEntry<int>("NetEye", "SnapshotIntervalSec").Value = 10;
        t.Host.RunFor(10f);
        Assert.InRange(porch.LastSnapshotTime - first, 10f, 11f);

        // Live mode renders one camera per frame. Both get frames, but never the same frame.
        Press("LiveToggle");
        int porchOn = 0, gateOn = 0;
        for (int i = 0; i < 30; i++)
        {
            t.Host.Frame();
            Assert.False(porch.UnityCam.enabled && gate.UnityCam.enabled);
            if (porch.UnityCam.enabled) porchOn++;
            if (gate.UnityCam.enabled) gateOn++;
        }
        Assert.True(porchOn > 2 && gateOn > 2);

        // The filter cycles: favourites hide the porch (Tile0 disappears), then group "Back";
        // FilterBtn brings the porch back.
        Press("FilterNext");
        Assert.Equal("*fav", NetEyeCameraTests.Get<string>("_uiFilter"));
        Assert.Null(Find("Tile0"));
        Assert.NotNull(Find("Tile1"));
        Press("FilterNext");
        Assert.Equal("g:Back", NetEyeCameraTests.Get<string>("_uiFilter"));
        Press("FilterBtn");
        Assert.NotNull(Find("Tile0"));
    }

    [Fact]
    public void TheLiveViewPansTiltsZoomsOneToFourTimesAndSavesAPhoto()
    {
        using var t = Open(out var porch, out _);
        Press("Tab_cameras");
        Assert.NotNull(Find("CamRow1"));
        Press("CamRow0");
        Assert.Equal("live", Screen);
        // One press pans 5°.
        Press("Right");
        Press("Up");
        Assert.Equal(5f, porch.PanDeg);
        Assert.NotEqual(0f, porch.TiltDeg);
        // Eight presses overshoot the 1×–4× range, and zoom stops at each end.
        for (int i = 0; i < 8; i++) Press("ZoomIn");
        Assert.Equal(4f, porch.ZoomFactor);
        for (int i = 0; i < 8; i++) Press("ZoomOut");
        Assert.Equal(1f, porch.ZoomFactor);
        Press("SavePhoto");
        // Photos go to "NetEye Save Photo", named after the camera.
        var photo = Assert.Single(Directory.GetFiles(Path.Combine(t.Root, "UserData", "NetEye Save Photo"), "*.png"));
        Assert.StartsWith("Cam 01_", Path.GetFileName(photo));
    }

    [Fact]
    public void TheEditScreenSetsNameLocationCategoryTogglesNightVisionPatrolAndRemoves()
    {
        using var t = Open(out var porch, out _);
        Press("Tab_cameras");
        Press("CamRow0");
        Press("EditCam");
        Assert.Equal("edit", Screen);
        Field("InName").StandInType("Porch");
        Field("InLoc").StandInType("Front door");
        Field("InGroup").StandInType("House");
        Assert.Equal(("Porch", "Front door", "House"), (porch.Name, porch.Location, porch.Group));
        Press("TglOnline");
        Press("TglFavorite");
        Press("TglMotion");
        Press("TglPolice");
        Press("NvOn");
        Press("TglPatrol");
        Assert.False(porch.Online);
        Assert.True(porch.Favorite && porch.MotionAlert && porch.PoliceAlert && porch.Patrol);
        Assert.Equal(1, porch.NightMode);
        // The first press only arms removal; the second removes the camera and returns to the
        // list.
        Press("RemoveBtn");
        Assert.Contains(porch, Cams);
        Press("RemoveBtn");
        Assert.DoesNotContain(porch, Cams);
        Assert.Equal("cameras", Screen);
    }

    [Fact]
    public void CamerasTakeTheirRegionsNameAndTheAreaFilterCyclesThroughThem()
    {
        using var t = NetEyeTests.Start();
        var porch = NetEyeCameraTests.PlaceVanilla(t, new Vector3(100f, 2f, -58f));
        var shop = NetEyeCameraTests.PlaceVanilla(t, new Vector3(60f, 2f, 5f));
        // Location comes from the region the camera stands in, and the area filter lists Downtown
        // before Suburbs.
        Assert.Equal(("Suburbs", "Downtown"), (porch.Location, shop.Location));
        OpenApp(t);
        Press("FilterNext");
        Assert.Equal("l:Downtown", NetEyeCameraTests.Get<string>("_uiFilter"));
        Press("FilterNext");
        Assert.Equal("l:Suburbs", NetEyeCameraTests.Get<string>("_uiFilter"));
    }

    [Fact]
    public void AlertsPhotosWithDeleteAndSettingsWithResetToDefaults()
    {
        using var t = Open(out var porch, out _);
        NetEyeCameraTests.Call("RaiseEvent", porch, NetEyeEventKind.Motion, null, 1f);
        t.Host.RunFor(0.6f);
        Assert.True(Find("Badge").gameObject.activeSelf);
        Assert.Equal("1", Find("Badge").GetComponentInChildren<UnityEngine.UI.Text>().text);
        Press("Tab_alerts");
        // Opening the alerts tab marks everything seen, and the badge disappears on the next
        // refresh.
        Assert.Equal(0, M.UnseenEvents);
        t.Host.RunFor(0.6f);
        Assert.Null(Find("Badge"));

        var dir = Path.Combine(t.Root, "UserData", "NetEye Save Photo");
        Directory.CreateDirectory(dir);
        var png = ImageConversion.EncodeToPNG(new Texture2D(8, 8));
        // Sixteen photos spill onto a second page, since a page shows 15.
        for (int i = 0; i < 16; i++) File.WriteAllBytes(Path.Combine(dir, $"Cam 01_{i:00}.png"), png);
        Press("Tab_cameras");
        Press("BtnPhotos");
        Assert.Equal("photos", Screen);
        Assert.NotNull(Find("Photo14"));
        Assert.Null(Find("Photo15"));
        Assert.NotNull(Find("PageNext"));
        t.Host.Frames(10);
        Press("Photo0");
        // Deleting also needs a second press.
        Press("PhotoDelete");
        Assert.Equal(16, Directory.GetFiles(dir).Length);
        Press("PhotoDelete");
        Assert.Equal(15, Directory.GetFiles(dir).Length);

        Press("Gear");
        // One step raises FeedFps from 15 to 16, and reset needs two presses.
        Press("FpsPlus");
        Assert.Equal(16, MelonLoader.MelonPreferences.GetEntry<int>("NetEye", "FeedFps").Value);
        Press("ResetPrefs");
        Press("ResetPrefs");
        Assert.Equal(15, MelonLoader.MelonPreferences.GetEntry<int>("NetEye", "FeedFps").Value);
    }

    [Fact]
    public void CameraAimIsSharedBetweenHostAndClientOverTheSteamLobby()
    {
        using var t = Open(out var porch, out _);
        const ulong client = 76561190000000002UL, lobbyId = 900UL;
        var lobby = new GameObject("Lobby").AddComponent<Il2CppScheduleOne.Networking.Lobby>();
        lobby.IsInLobby = true;
        lobby.IsHost = true;
        lobby._lobbyService = new Il2CppScheduleOne.Networking.SteamLobbyService
        { _localPlayerID = new Il2CppSteamworks.CSteamID(Il2CppSteamworks.SteamUser.LocalId), _lobbySteamID = new Il2CppSteamworks.CSteamID(lobbyId) };
        Il2CppSteamworks.SteamMatchmaking.Members[lobbyId] = new() { new(Il2CppSteamworks.SteamUser.LocalId), new(client) };
        Il2CppSteamworks.SteamMatchmaking.Owners[lobbyId] = new(Il2CppSteamworks.SteamUser.LocalId);
        string key = NetEyeMod.CamKey(porch);

        // The host pans: the client gets the aim.
        Press("Tab_cameras");
        Press("CamRow0");
        Press("Right");
        // Aim packets go on channel 122 to the other lobby member.
        var inbox = Il2CppSteamworks.SteamNetworking.Inbox(client, 122);
        var sent = inbox.Dequeue().Data;
        // The aim layout is 'N', 'E', protocol 1, type 1, key length, the key bytes, then pan and
        // tilt as floats.
        Assert.Equal(new byte[] { (byte)'N', (byte)'E', 1, 1, (byte)key.Length }, sent.Take(5).ToArray());
        Assert.Equal(5f, BitConverter.ToSingle(sent, 5 + key.Length));

        // The client pans: the host applies it; the client asks for every aim and gets them.
        var aim = (byte[])sent.Clone();
        // Pan sits at 5 plus the key length, and tilt 4 bytes later.
        BitConverter.GetBytes(45f).CopyTo(aim, 5 + key.Length);
        BitConverter.GetBytes(-10f).CopyTo(aim, 9 + key.Length);
        Il2CppSteamworks.SteamNetworking.Deliver(client, Il2CppSteamworks.SteamUser.LocalId, aim, 122);
        // Type 2 asks for every aim. A packet not starting with 'N', 'E' is ignored.
        Il2CppSteamworks.SteamNetworking.Deliver(client, Il2CppSteamworks.SteamUser.LocalId, new byte[] { (byte)'N', (byte)'E', 1, 2 }, 122);
        Il2CppSteamworks.SteamNetworking.Deliver(client, Il2CppSteamworks.SteamUser.LocalId, new byte[] { (byte)'X', (byte)'E', 1, 1, 3 }, 122);
        t.Host.Frames(2);
        Assert.Equal((45f, -10f), (porch.PanDeg, porch.TiltDeg));
        // Two packets wait once the request is answered, and the first carries the porch's new 45°
        // pan.
        Assert.Equal(2, inbox.Count);
        Assert.Equal(45f, BitConverter.ToSingle(inbox.First().Data, 5 + key.Length));

        // As a client (the other member hosts), the host is asked for the aims once the cameras are loaded.
        lobby.IsHost = false;
        Il2CppSteamworks.SteamMatchmaking.Owners[lobbyId] = new(client);
        inbox.Clear();
        // As a client, OnCamerasReady sends a single type 2 request to the host.
        NetEyeMod.CamSync.OnCamerasReady();
        t.Host.Frames(2);
        Assert.Equal(new byte[] { (byte)'N', (byte)'E', 1, 2 }, Assert.Single(inbox).Data);
        Assert.Empty(t.Host.Errors);
    }
}

public class NetEyeRuleTests
{
    /// <summary>A .glb: a "Mount" triangle at the origin and a "Lens" triangle under a "Joint" node moved by (0, 0.1, 0.2).</summary>
    private static byte[] Glb()
    {
        var bin = new MemoryStream();
        void F(params float[] v) { foreach (var x in v) bin.Write(BitConverter.GetBytes(x)); }
        // The buffer holds mount positions at byte 0 and head positions at 36, then four ushort
        // indices. Only three are used; the fourth pads the buffer to 80 bytes.
        F(0, 0, 0, 1, 0, 0, 0, 1, 0);
        F(0, 0, 0, 0.1f, 0, 0, 0, 0.1f, 0);
        foreach (ushort i in new ushort[] { 0, 1, 2, 0 }) bin.Write(BitConverter.GetBytes(i));
        string json = """
        {"asset":{"version":"2.0"},"scene":0,"scenes":[{"nodes":[0,1]}],
         "nodes":[{"name":"Mount","mesh":0},{"name":"Joint","translation":[0,0.1,0.2],"children":[2]},{"name":"Lens","mesh":1}],
         "meshes":[{"primitives":[{"attributes":{"POSITION":0},"indices":2}]},{"primitives":[{"attributes":{"POSITION":1},"indices":2}]}],
         "accessors":[{"bufferView":0,"componentType":5126,"count":3,"type":"VEC3"},{"bufferView":1,"componentType":5126,"count":3,"type":"VEC3"},
                      {"bufferView":2,"componentType":5123,"count":3,"type":"SCALAR"}],
         "bufferViews":[{"buffer":0,"byteOffset":0,"byteLength":36},{"buffer":0,"byteOffset":36,"byteLength":36},{"buffer":0,"byteOffset":72,"byteLength":6}],
         "buffers":[{"byteLength":80}]}
        """;
        // The JSON chunk is padded with spaces to a multiple of 4 bytes, for example 601 becomes
        // 604.
        var j = System.Text.Encoding.UTF8.GetBytes(json.PadRight((json.Length + 3) / 4 * 4));
        var b = bin.ToArray();
        var glb = new MemoryStream();
        // The total length counts the 12-byte header plus an 8-byte header for each chunk.
        foreach (uint u in new uint[] { 0x46546C67u, 2, (uint)(12 + 8 + j.Length + 8 + b.Length), (uint)j.Length, 0x4E4F534Au }) glb.Write(BitConverter.GetBytes(u));
        glb.Write(j);
        glb.Write(BitConverter.GetBytes((uint)b.Length));
        glb.Write(BitConverter.GetBytes(0x004E4942u));
        glb.Write(b);
        return glb.ToArray();
    }

    [Fact]
    public void TheGlbLoaderSplitsMountAndHeadAndTheEmbeddedModelPivotsTheHeadOnTheJoint()
    {
        var dir = Path.Combine(Path.GetDirectoryName(typeof(NetEyeMod).Assembly.Location), "NetEye_Models");
        Directory.CreateDirectory(dir);
        try
        {
            // Twenty bytes that are not a model file must be rejected.
            File.WriteAllBytes(Path.Combine(dir, "classic.glb"), new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20 });
            // Invalidate drops the cached model so the next call reads the file again.
            GlbLoader.Invalidate();
            Assert.False(GlbLoader.TryGet("Classic", out _, out _, out _, out _, out _));
            File.WriteAllBytes(Path.Combine(dir, "classic.glb"), Glb());
            GlbLoader.Invalidate();
            Assert.True(GlbLoader.TryGetSplit("Classic", out var mount, out var head, out var joint, out var tex, out _, out var size, out _));
            Assert.Null(tex);
            // X is mirrored and the winding reversed: (1,0,0) becomes (-1,0,0), and 0,1,2 becomes
            // 0,2,1.
            Assert.Equal(new[] { new Vector3(0, 0, 0), new Vector3(-1, 0, 0), new Vector3(0, 1, 0) }, mount.vertices);
            Assert.Equal(new[] { 0, 2, 1 }, mount.triangles);
            // Head vertex (0.1,0,0) plus the joint node's (0,0.1,0.2), mirrored, gives
            // (-0.1,0.1,0.2).
            Assert.Equal(new Vector3(-0.1f, 0.1f, 0.2f), head.vertices[1]);
            // The joint is the centre of the head's three vertices: (-0.1/3, 0.1+0.1/3, 0.2).
            Assert.True(Vector3.Distance(new Vector3(-0.1f / 3f, 0.1f + 0.1f / 3f, 0.2f), joint) < 1e-4f);
            // The size spans both parts: 1 in x, 1 in y, 0.2 in z.
            Assert.True(Vector3.Distance(new Vector3(1f, 1f, 0.2f), size) < 1e-4f);

            var parts = EmbeddedCamModel.Build();
            Assert.Equal("embedded", parts.Source);
            Assert.Same(mount, parts.Body);
            Assert.Equal(joint, parts.HeadLocalPos);
            // The embedded head's vertices are made relative to the joint.
            Assert.True(Vector3.Distance(head.vertices[0] - joint, parts.Head.vertices[0]) < 1e-5f);
            Assert.True(parts.Alive());
        }
        finally
        {
            Directory.Delete(dir, true);
            GlbLoader.Invalidate();
        }
        // With no file present, a procedural model is built whose head reaches into +z.
        var procedural = EmbeddedCamModel.BuildProcedural();
        Assert.True(procedural.HasHead && procedural.HasLensLayout && procedural.Alive());
        Assert.True(procedural.Head.bounds.max.z > 0f);
    }

    [Fact]
    public void ReflectionHelpersSetTheFirstMemberThatTakesTheValueAndConvertNumbers()
    {
        var def = ScriptableObject.CreateInstance<StorableItemDefinition>();
        var set = typeof(NetEyeMod).GetMethod("TrySetFirst", BindingFlags.NonPublic | BindingFlags.Static);
        // Candidates are tried in order, and the first member that exists and takes the value is
        // set.
        Assert.True((bool)set.Invoke(null, new object[] { def, new[] { "id", "ID" }, "cam" }));
        Assert.Equal("cam", def.ID);
        // The int 1500 is converted for the float BasePurchasePrice.
        Assert.True((bool)set.Invoke(null, new object[] { def, new[] { "Price", "BasePurchasePrice" }, 1500 }));
        Assert.Equal(1500f, def.BasePurchasePrice);
        // "ten" fits no candidate, so the call returns false.
        Assert.False((bool)set.Invoke(null, new object[] { def, new[] { "Nope", "StackLimit" }, "ten" }));
        Assert.Equal("cam", NetEyeMod.GetMemberValue(def, "ID"));
        Assert.Null(NetEyeMod.GetMemberValue(def, "Nope"));
        var copy = ScriptableObject.CreateInstance<StorableItemDefinition>();
        def.ShopCategories = new() { "Tools" };
        typeof(NetEyeMod).GetMethod("CopyMember", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { def, copy, "ShopCategories" });
        // The reference itself is copied, not the list's contents.
        Assert.Same(def.ShopCategories, copy.ShopCategories);
    }

    [Fact]
    public void PhotoThumbsAreDownscaledCachedAndDeletedOnlyInsideThePhotoFolder()
    {
        using var t = NetEyeTests.Start();
        var dir = NetEyeMod.PhotoDir();
        Directory.CreateDirectory(dir);
        var big = Path.Combine(dir, "Cam 01_a.png");
        File.WriteAllBytes(big, ImageConversion.EncodeToPNG(new Texture2D(512, 256)));
        File.WriteAllText(Path.Combine(dir, "Cam 01_b.png"), "not a png");
        var list = NetEyeMod.Instance.ListPhotos();
        Assert.Equal(2, list.Count);
        var a = list.First(p => p.Path == big);
        var thumb = (Texture2D)NetEyeCameraTests.Call("GetPhotoThumb", a);
        // A 512×256 photo is halved to 256×128.
        Assert.Equal((256, 128), (thumb.width, thumb.height));
        // A second call returns the cached texture.
        Assert.Same(thumb, NetEyeCameraTests.Call("GetPhotoThumb", a));
        // A file that does not decode as PNG gives no thumb.
        Assert.Null(NetEyeCameraTests.Call("GetPhotoThumb", list.First(p => p != a)));
        var outside = new NetEyeMod.PhotoInfo { Path = Path.Combine(t.Root, "outside.png") };
        File.WriteAllText(outside.Path, "x");
        // Paths outside PhotoDir are refused, and that file stays.
        Assert.False((bool)NetEyeCameraTests.Call("DeletePhoto", outside));
        Assert.True((bool)NetEyeCameraTests.Call("DeletePhoto", a));
        Assert.False(File.Exists(big));
        Assert.True(File.Exists(outside.Path));
    }

    [Fact]
    public void FeatureLinesFallBackOnBadValuesAndRejectShortOrOverlongKeys()
    {
        var parse = typeof(NetEyeMod).GetMethod("TryParseFeatLine", BindingFlags.NonPublic | BindingFlags.Static);
        (bool ok, object rec) Parse(string line) { var a = new object[] { line, null, null }; bool ok = (bool)parse.Invoke(null, a); return (ok, a[2]); }
        T V<T>(object r, string f) => (T)r.GetType().GetField(f).GetValue(r);
        // The field 7 becomes NightMode 2, the range "abc" falls back to 60, the speed 500 is
        // capped at 90, and "true" is accepted as a flag.
        var (ok, rec) = Parse("k1|1|true|0|1|7|1|abc|500|12.5|Back|Yard");
        Assert.True(ok);
        Assert.Equal(2, V<int>(rec, "NightMode"));
        Assert.Equal(60f, V<float>(rec, "Range"));
        Assert.Equal(90f, V<float>(rec, "Speed"));
        Assert.Equal(12.5f, V<float>(rec, "Center"));
        Assert.Equal("Back", V<string>(rec, "Group"));
        Assert.True(V<bool>(rec, "Favorite"));
        // Fewer than nine fields, a 65-character key or a line starting with "#" is rejected.
        Assert.False(Parse("k1|1|1|0|1|0|1|60").ok);
        Assert.False(Parse(new string('k', 65) + "|1|1|0|1|0|1|60|12").ok);
        Assert.False(Parse("# comment|1|1|0|1|0|1|60|12").ok);
        (ok, rec) = Parse("k2|0|0|0|0|1|0|2|0.5");
        Assert.Equal((5f, 1f), (V<float>(rec, "Range"), V<float>(rec, "Speed")));
        Assert.True(float.IsNaN(V<float>(rec, "Center")));
    }

    [Fact]
    public void AimPacketsFromOutsideTheProtocolAreIgnored()
    {
        using var t = NetEyeTests.Start();
        var cam = NetEyeCameraTests.PlaceVanilla(t, new Vector3(100f, 2f, -58f));
        const ulong peer = 76561190000000002UL;
        var lobby = new GameObject("Lobby").AddComponent<Il2CppScheduleOne.Networking.Lobby>();
        lobby.IsInLobby = true;
        lobby.IsHost = true;
        lobby._lobbyService = new Il2CppScheduleOne.Networking.SteamLobbyService { _lobbySteamID = new Il2CppSteamworks.CSteamID(901) };
        var key = System.Text.Encoding.UTF8.GetBytes(NetEyeMod.CamKey(cam));
        byte[] Aim(byte proto, int keyLen, float pan)
        {
            // The packet is 5 header bytes, the key, then pan and tilt floats.
            var b = new byte[5 + key.Length + 8];
            new byte[] { (byte)'N', (byte)'E', proto, 1, (byte)keyLen }.CopyTo(b, 0);
            key.CopyTo(b, 5);
            BitConverter.GetBytes(pan).CopyTo(b, 5 + key.Length);
            return b;
        }
        // These are all rejected: protocol 2, key length 0 or 65, a NaN pan, and a packet cut off
        // after the pan.
        foreach (var bad in new[] { Aim(2, key.Length, 30f), Aim(1, 0, 30f), Aim(1, 65, 30f), Aim(1, key.Length, float.NaN), Aim(1, key.Length, 30f)[..(5 + key.Length + 4)] })
            Il2CppSteamworks.SteamNetworking.Deliver(peer, Il2CppSteamworks.SteamUser.LocalId, bad, 122);
        t.Host.Frames(2);
        Assert.Equal(0f, cam.PanDeg);
        // The same packet with protocol 1 and valid values is applied.
        Il2CppSteamworks.SteamNetworking.Deliver(peer, Il2CppSteamworks.SteamUser.LocalId, Aim(1, key.Length, 30f), 122);
        t.Host.Frames(2);
        Assert.Equal(30f, cam.PanDeg);
    }
}


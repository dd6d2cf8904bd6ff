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
        Assert.Equal(new[] { ESurfaceType.Wall }, update.BuildableItemClass.ValidSurfaceTypes.ToArray());
        var host = Builder.Place(new Vector3(100f, 2f, -58f), Quaternion.identity);
        t.Host.Frames(2);
        Assert.Equal(new[] { ESurfaceType.Wall }, host.GetComponent<SurfaceItem>().ValidSurfaceTypes.ToArray());
        var cam = Assert.Single(Cams);
        Assert.True(cam.IsVanilla);
        Assert.Same(host.transform, cam.Root.transform.parent);
        Assert.False(host.GetComponent<MeshRenderer>().enabled);
        Assert.NotNull(cam.LedRenderer);
        Assert.Same(cam.RT, cam.UnityCam.targetTexture);
        var ahead = cam.UnityCam.transform.forward;
        cam.Pan(30f);
        cam.Tilt(-10f);
        Assert.InRange(Vector3.Angle(ahead, cam.UnityCam.transform.forward), 25f, 40f);
        Assert.False(HasCamItem);

        // Free placement on an exterior wall (no buildable surface): left click on the wall in front of the player.
        Player.Local.transform.position = new Vector3(100f, 0f, -55f);
        var wall = new GameObject("House wall");
        wall.transform.position = new Vector3(100f, 1.7f, -52f);
        wall.AddComponent<BoxCollider>().size = new Vector3(4f, 3f, 0.2f);
        Builder.StartBuilding(BuyCamera());
        t.Host.Frames(3);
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
        Assert.False(Get<bool>("_freePlaceReady"));
        bin.name = "Garage wall";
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
        t.Host.Frames(80);
        Assert.False(Get<bool>("_freePlaceReady"));
    }
}

// Tests of 004_NetEye through the game host: the camera sold in the hardware store, placing it (vanilla and free
// placement), feeds, alerts, patrol and night vision, visibility near cameras, removal, saving and loading.
using System.Reflection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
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
        t.Host.Frames(5);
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

using Il2CppScheduleOne.UI.Shop;
using PoliceResponseOverhaul.Config;

namespace PoliceResponseOverhaul.Armor;

public static partial class BodyArmor
{
    /// <summary>Shows the armor name on the shop row of our listing (the cloned vest would read as the vanilla vest).</summary>
    public static void ApplyListingDisplayName(ListingUI ui, ShopListing listing)
    {
        if (ui == null || !IsOurListing(listing)) return;
        try
        {
            if (ui.NameLabel != null) ui.NameLabel.text = ModConfig.ArmorItemName.Value;
        }
        catch { }
    }
}

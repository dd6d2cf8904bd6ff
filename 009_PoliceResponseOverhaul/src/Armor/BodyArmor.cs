/*
 * Sells a body armor clothing item to players and dresses police officers in a vest. For players,
 * a vanilla vest definition is cloned into a new registry item, added as a listing to clothing
 * shops, and tracked in an owner set keyed by player code. Damage is scaled only while an owner is
 * wearing the item, and dying strips it. For officers, Unity instance IDs go into static sets that
 * drive damage scaling and the vest visual. The visual is attached either as an accessory on the
 * hip bone or as an extra body layer, which may mean turning off the avatar's combined layer and
 * restoring it later. Most player-side paths stay inert until EnsureDefinition has produced the
 * cloned definition, and Reset wipes every table and cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MelonLoader;
using PoliceResponseOverhaul.Config;
using PoliceResponseOverhaul.Helpers;
using PoliceResponseOverhaul.Loadout;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.Clothing;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;
using AvatarFramework = Il2CppScheduleOne.AvatarFramework;
using Clothing = Il2CppScheduleOne.Clothing;
using DevUtilities = Il2CppScheduleOne.DevUtilities;
using ItemFramework = Il2CppScheduleOne.ItemFramework;
using PlayerScripts = Il2CppScheduleOne.PlayerScripts;
using Player = Il2CppScheduleOne.PlayerScripts.Player;
using Police = Il2CppScheduleOne.Police;
using Registry = Il2CppScheduleOne.Registry;
using ShopUi = Il2CppScheduleOne.UI.Shop;
using ShopListing = Il2CppScheduleOne.UI.Shop.ShopListing;

namespace PoliceResponseOverhaul.Armor;

public static partial class BodyArmor
{
    /// <summary>
    /// Read from config on every access, so a changed value at once changes what IsArmorDefinition,
    /// WearingArmor and IsOurListing treat as armor.
    /// </summary>
    public static string ItemId => ModConfig.ArmorItemId.Value;

    /// <summary>
    /// ApplyArmorListingFields writes this into PurchasedQuantityVariableName. IsOurListing can
    /// then still recognise the listing after _armorListing has been cleared by Reset.
    /// </summary>
    private const string ListingMarker = "pro_bodyarmor";

    /// <summary>
    /// Ownership is separate from wearing. IsEquipped needs the player's code in this set and the
    /// item in a clothing slot.
    /// </summary>
    private static readonly HashSet<string> ArmorOwners = new HashSet<string>();
    /// <summary>
    /// Unity instance IDs of shops that already hold the listing. On a repeat call TryInjectShop
    /// only refreshes the UI row for these shops.
    /// </summary>
    private static readonly HashSet<int> InjectedShopIds = new HashSet<int>();

    /// <summary>
    /// The cloned armor definition built by EnsureDefinition. It stays null until a vest template
    /// is found, and BuildArmorListing, CreateArmorInstance and GiveToLocal all stop while it is
    /// null.
    /// </summary>
    private static Il2CppScheduleOne.Clothing.ClothingDefinition _definition;
    /// <summary>
    /// Cached result of FindVestDefinition, reused by OfficerVest once _vestSearchDone is set.
    /// </summary>
    private static Il2CppScheduleOne.Clothing.ClothingDefinition _officerVest;
    private static ClothingShopListing _armorListing;
    /// <summary>
    /// Set after the first successful injection. It turns TryInjectAllShops into a no-op, but
    /// direct TryInjectShop calls still run for each shop.
    /// </summary>
    private static bool _shopInjected;
    /// <summary>
    /// Keeps the missing-template warning to one message.
    /// </summary>
    private static bool _loggedMissingTemplate;
    /// <summary>
    /// Keeps the "added to shop" message to one message.
    /// </summary>
    private static bool _loggedArmorAdded;
    /// <summary>
    /// Set only when a vest was found or the registry was confirmed loaded. A failed search made
    /// while the registry is still empty is therefore repeated on the next call.
    /// </summary>
    private static bool _vestSearchDone;
    /// <summary>
    /// Instance ID of the last shop whose UI row was confirmed. EnsureListingUI uses it to avoid
    /// repeating its warning for that shop.
    /// </summary>
    private static int _armorUiShopId;

    /// <summary>
    /// Clears the officer tables, owners, injected shops and every cache. The next calls then
    /// search the registry, clone the definition and inject shops from scratch.
    /// </summary>
    public static void Reset()
    {
        EquippedOfficers.Clear();
        VestApplied.Clear();
        WasCombined.Clear();
        VestSlot.Clear();
        ArmorOwners.Clear();
        InjectedShopIds.Clear();
        _armorListing = null;
        _definition = null;
        _shopInjected = false;
        _loggedMissingTemplate = false;
        _loggedArmorAdded = false;
        _officerVest = null;
        _vestSearchDone = false;
        _armorUiShopId = 0;
    }

    /// <summary>
    /// Both conditions are required. A player who bought the armor but took it off gets no
    /// reduction, and neither does a player wearing it without the owner mark.
    /// </summary>
    public static bool IsEquipped(Player player)
    {
        if (player == null || !ModConfig.ArmorEnabled.Value) return false;
        return IsOwner(player) && WearingArmor(player);
    }

    /// <summary>
    /// Strips armor from clothing slots and inventory first, then drops the owner mark, so the
    /// protection does not survive death.
    /// </summary>
    public static void OnPlayerDied(Player player)
    {
        if (player == null || !ModConfig.ArmorEnabled.Value) return;
        Consume(player);
        UnmarkOwner(player);
    }

    public static ClothingShopListing ArmorListing => _armorListing;

    /// <summary>
    /// Checks run from cheapest to loosest: reference equality, the marker, the item ID, then a
    /// name and price heuristic. Any exception along the way yields false.
    /// </summary>
    public static bool IsOurListing(ShopListing listing)
    {
        if (listing == null) return false;
        if (_armorListing != null && listing == _armorListing) return true;
        try
        {
            string marker;
            // The direct IL2CPP property read can throw, so a reflective read through GameAccess
            // is the fallback.
            try { marker = listing.PurchasedQuantityVariableName; }
            catch { marker = GameAccess.Get<string>(listing, "PurchasedQuantityVariableName"); }
            if (string.Equals(marker, ListingMarker, StringComparison.OrdinalIgnoreCase))
                return true;

            string itemId;
            try
            {
                itemId = listing.Item != null ? listing.Item.ID : null;
            }
            catch { itemId = ReadId(listing.Item); }
            if (string.Equals(itemId, ItemId, StringComparison.OrdinalIgnoreCase))
                return true;

            // Last resort: the name matches the configured item name and the overridden price is
            // within 0.01 of the configured price. For example, 500.004 against a configured 500
            // matches.
            if (string.Equals(listing.name, ModConfig.ArmorItemName.Value, StringComparison.OrdinalIgnoreCase) &&
                listing.OverridePrice &&
                Mathf.Abs(listing.OverriddenPrice - ModConfig.ArmorPrice.Value) < 0.01f)
                return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// An empty or null code is ignored, so a player with no code can never become an owner.
    /// </summary>
    public static void MarkOwner(Player player)
    {
        string id = PlayerQuery.Code(player);
        if (!string.IsNullOrEmpty(id)) ArmorOwners.Add(id);
    }

    public static void UnmarkOwner(Player player)
    {
        string id = PlayerQuery.Code(player);
        if (!string.IsNullOrEmpty(id)) ArmorOwners.Remove(id);
    }

    public static bool IsOwner(Player player)
    {
        var id = PlayerQuery.Code(player);
        return !string.IsNullOrEmpty(id) && ArmorOwners.Contains(id);
    }

    /// <summary>
    /// For example, 40 damage with a configured multiplier of 0.5 becomes 20. Unchanged when armor
    /// is disabled or not equipped.
    /// </summary>
    public static float ModifyDamage(Player player, float damage)
    {
        if (!ModConfig.ArmorEnabled.Value || player == null) return damage;
        if (!IsEquipped(player)) return damage;
        return damage * ModConfig.ArmorDamageMultiplier.Value;
    }

    // --- Officer body armor ---

    public static bool OfficerHasArmor(Police.PoliceOfficer officer)
    {
        // Membership reflects the armored decision, not whether the vest visual actually appeared.
        return officer != null && EquippedOfficers.Contains(officer.GetInstanceID());
    }

    /// <summary>
    /// Armored, Riot, Swat and Tactical personalities roll 82%. Others roll 38% with a long gun or
    /// 12% without, halved for rookies: a rookie with a rifle gets 19%, a rookie with a pistol 6%.
    /// </summary>
    public static bool ShouldWearArmor(Police.PoliceOfficer officer, OfficerArchetype archetype,
        ResponsePersonality personality, string weaponPath)
    {
        if (!ModConfig.ArmorEnabled.Value || officer == null) return false;
        if (personality == ResponsePersonality.Armored || personality == ResponsePersonality.Riot
            || personality == ResponsePersonality.Swat || personality == ResponsePersonality.Tactical)
            return UnityEngine.Random.value < 0.82f;

        float chance = IsLongGun(weaponPath) ? 0.38f : 0.12f;
        if (archetype == OfficerArchetype.Rookie) chance *= 0.5f;
        return UnityEngine.Random.value < chance;
    }

    /// <summary>
    /// The street loadout is ensured even when armor is disabled. An officer already marked armored
    /// only gets another visual attempt; the others get a deterministic roll.
    /// </summary>
    public static void EnsureStreetArmor(Police.PoliceOfficer officer)
    {
        if (officer == null || !PatchGate.IsLive) return;
        LoadoutService.EnsureStreetLoadout(officer);

        if (!ModConfig.ArmorEnabled.Value) return;

        if (OfficerHasArmor(officer))
        {
            TryApplyVest(officer);
            return;
        }

        // StableRoll gives the same value for the same officer every time, so repeated calls never
        // flip the decision. Rolls 0 to 11 mean armored, which is 12 of the 100 possible values.
        bool armored = StableRoll(officer) < 12;
        EquipOfficer(officer, armored);

        // When the MoreGuns option and support are both on, weapons come from there, so no vanilla
        // shotgun is handed out here.
        if (ModConfig.AmbientMoreGuns.Value && LoadoutService.MoreGunsAvailable)
            return;

        // The armored band 0 to 11 is read as a percentage: rolls 3 to 11, three in four armored
        // officers, also carry the vanilla shotgun.
        if (armored && StableRoll(officer) >= 3)
            LoadoutService.GiveVanillaShotgun(officer);
    }

    /// <summary>
    /// TryApplyVest returns quietly when the avatar or vest is unavailable. The retry coroutine
    /// gives two more chances, and it starts only when the ID is newly added, so repeated calls do
    /// not stack coroutines. Disarming removes the ID and reverts the layered vest.
    /// </summary>
    public static void EquipOfficer(Police.PoliceOfficer officer, bool armored)
    {
        if (officer == null) return;
        int id = officer.GetInstanceID();
        if (armored)
        {
            bool added = EquippedOfficers.Add(id);
            TryApplyVest(officer);
            if (added && OfficerVest() != null)
                MelonCoroutines.Start(RetryVest(officer));
        }
        else
        {
            EquippedOfficers.Remove(id);
            TryRemoveVest(officer);
        }
    }

    /// <summary>
    /// Marks the officer armored, then adds a black head piece. The accessory path is tried first;
    /// otherwise the piece goes on a body layer placed above the vest.
    /// </summary>
    public static void ApplyJuggernautLook(Police.PoliceOfficer officer)
    {
        if (officer == null) return;
        EquipOfficer(officer, armored: true);

        var head = FindJuggernautHead();
        if (head == null || string.IsNullOrEmpty(head.ClothingAssetPath)) return;

        var tint = Clothing.ClothingColorExtensions.GetActualColor(Clothing.EClothingColor.Black);
        if (TryApplyVestAccessory(officer, head, tint)) return;
        TryApplyExtraLayer(officer, head, tint);
    }

    public static float ModifyOfficerDamage(Police.PoliceOfficer officer, float damage)
    {
        if (!ModConfig.ArmorEnabled.Value || officer == null) return damage;
        if (!OfficerHasArmor(officer)) return damage;
        return damage * ModConfig.ArmorDamageMultiplier.Value;
    }

    /// <summary>
    /// Tries again at 0.25 s and at 1 s after the start, each time checking that the officer still
    /// exists and is still armored. TryApplyVest itself skips officers whose vest is already
    /// applied.
    /// </summary>
    private static IEnumerator RetryVest(Police.PoliceOfficer officer)
    {
        yield return new WaitForSeconds(0.25f);
        if (officer != null && OfficerHasArmor(officer)) TryApplyVest(officer);
        yield return new WaitForSeconds(0.75f);
        if (officer != null && OfficerHasArmor(officer)) TryApplyVest(officer);
    }

    /// <summary>
    /// Case-insensitive substring matching, so a path containing any of these fragments anywhere
    /// counts as a long gun.
    /// </summary>
    private static bool IsLongGun(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        return path.IndexOf("shotgun", StringComparison.OrdinalIgnoreCase) >= 0
            || path.IndexOf("ak47", StringComparison.OrdinalIgnoreCase) >= 0
            || path.IndexOf("rifle", StringComparison.OrdinalIgnoreCase) >= 0
            || path.IndexOf("minigun", StringComparison.OrdinalIgnoreCase) >= 0
            || path.IndexOf("smg", StringComparison.OrdinalIgnoreCase) >= 0
            || path.IndexOf("sniper", StringComparison.OrdinalIgnoreCase) >= 0
            || path.IndexOf("rpg", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Prefers the network ObjectId, multiplied by 17 in long arithmetic and taken mod 100. For
    /// example, ObjectId 7 gives 119 % 100 = 19, which is not armored. The Unity instance ID is the
    /// fallback when no network object is reachable.
    /// </summary>
    private static int StableRoll(Police.PoliceOfficer officer)
    {
        try
        {
            var no = officer.NetworkObject ?? officer.GetComponent<NetworkObject>();
            if (no != null) return (int)((no.ObjectId * 17L) % 100);
        }
        catch { }
        return Math.Abs(officer.GetInstanceID() * 17) % 100;
    }

    // --- Officer vest application ---

    private static void TryApplyVest(Police.PoliceOfficer officer)
    {
        // Visual application is idempotent through VestApplied. An ID is added only on success, so
        // failed attempts stay retryable by RetryVest and later EnsureStreetArmor calls.
        if (officer == null) return;
        int id = officer.GetInstanceID();
        if (VestApplied.Contains(id)) return;

        AvatarFramework.Avatar avatar = officer.Avatar;
        if (avatar == null) return;

        var vest = OfficerVest();
        if (vest == null || string.IsNullOrEmpty(vest.ClothingAssetPath)) return;

        try
        {
            var color = Clothing.ClothingColorExtensions.GetActualColor(Clothing.EClothingColor.Black);
            if (TryApplyVestAccessory(officer, vest, color))
            {
                VestApplied.Add(id);
                return;
            }

            // Returns false when the avatar uses a combined layer but has no layer settings to
            // rebuild from; the vest is then not applied.
            if (!PrepareLayeredBody(officer, id, out int slot)) return;

            // The slot is recorded so TryRemoveVest clears exactly the layer that was used.
            avatar.SetBodyLayer(slot, vest.ClothingAssetPath, color);
            VestSlot[id] = slot;
            VestApplied.Add(id);

            if (ModConfig.DebugLogging.Value)
                MelonLogger.Msg($"Officer {officer.name} wearing {ReadId(vest)} on layer {slot}.");
        }
        catch (Exception ex)
        {
            if (ModConfig.DebugLogging.Value)
                MelonLogger.Warning("Officer vest apply failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Only clothing whose ApplicationType is Accessory qualifies. The prefab is loaded from its
    /// asset path, cast with a plain cast or Utils.Is, and instantiated under the hip bone. A false
    /// return sends callers to the body-layer path.
    /// </summary>
    private static bool TryApplyVestAccessory(Police.PoliceOfficer officer,
        Il2CppScheduleOne.Clothing.ClothingDefinition clothing, UnityEngine.Color tint)
    {
        if (clothing.ApplicationType != Il2CppScheduleOne.Clothing.EClothingApplicationType.Accessory)
            return false;

        var avatar = officer.Avatar;
        if (avatar == null) return false;

        var loaded = Resources.Load(clothing.ClothingAssetPath);
        if (loaded == null || avatar.HipBone == null) return false;

        var template = loaded as Il2CppScheduleOne.AvatarFramework.Accessory;
        if (template == null && !Utils.Is<Il2CppScheduleOne.AvatarFramework.Accessory>(loaded, out template))
            return false;

        var accessory = UnityEngine.Object.Instantiate(template, avatar.HipBone);
        if (accessory == null) return false;
        // A failed tint is ignored; the accessory still counts as applied.
        try { accessory.ApplyColor(tint); } catch { }
        return true;
    }

    /// <summary>
    /// Instance IDs of officers marked armored. This set drives OfficerHasArmor and
    /// ModifyOfficerDamage.
    /// </summary>
    private static readonly HashSet<int> EquippedOfficers = new HashSet<int>();
    /// <summary>
    /// Instance IDs whose vest visual was applied, by accessory or by layer.
    /// </summary>
    private static readonly HashSet<int> VestApplied = new HashSet<int>();
    /// <summary>
    /// Officers whose combined layer was switched off here, so TryRemoveVest can switch it back on.
    /// </summary>
    private static readonly Dictionary<int, bool> WasCombined = new Dictionary<int, bool>();
    /// <summary>
    /// Body layer index used for each officer's vest.
    /// </summary>
    private static readonly Dictionary<int, int> VestSlot = new Dictionary<int, int>();

    /// <summary>
    /// The slot is the number of used layers plus one, clamped to 1..8. Three layers give slot 4,
    /// and eight or more give 8, the top slot. A combined avatar is first switched to separate
    /// layers and its settings reapplied so a single layer can be set.
    /// </summary>
    private static bool PrepareLayeredBody(Police.PoliceOfficer officer, int officerId, out int slot)
    {
        // The out value must be assigned on every path, including the early false returns.
        slot = 8;
        var avatar = officer.Avatar;
        if (avatar == null) return false;

        var settings = avatar.CurrentSettings;
        int usedLayers = 0;
        try
        {
            if (settings?.BodyLayerSettings != null)
                usedLayers = settings.BodyLayerSettings.Count;
        }
        catch { usedLayers = 0; }

        bool combined = false;
        try { combined = avatar.UseCombinedLayer; } catch { }
        // Either the public property or the reflected private field can report the combined state,
        // so both are consulted.
        try { combined = combined || GameAccess.Get<bool>(avatar, "usingCombinedLayer"); } catch { }

        if (combined)
        {
            // With no layer settings there is nothing to rebuild the separate layers from.
            if (usedLayers <= 0) return false;
            WasCombined[officerId] = true;
            try { avatar.UseCombinedLayer = false; } catch { }
            GameAccess.Set(avatar, "usingCombinedLayer", false);
            avatar.ApplyBodyLayerSettings(settings, -1);
        }

        slot = Mathf.Clamp(usedLayers + 1, 1, 8);
        return true;
    }

    /// <summary>
    /// Acts only if VestApplied held the ID. It blanks the recorded slot with an empty path,
    /// restores a combined layer it had turned off, and drops the bookkeeping even if the avatar
    /// calls throw.
    /// </summary>
    private static void TryRemoveVest(Police.PoliceOfficer officer)
    {
        if (officer == null) return;
        int id = officer.GetInstanceID();
        if (!VestApplied.Remove(id)) return;

        var avatar = officer.Avatar;
        if (avatar == null) return;

        try
        {
            if (VestSlot.TryGetValue(id, out int slot))
                avatar.SetBodyLayer(slot, string.Empty, Color.white);

            if (WasCombined.TryGetValue(id, out bool combined) && combined && avatar.CurrentSettings != null)
            {
                try { avatar.UseCombinedLayer = true; } catch { }
                GameAccess.Set(avatar, "usingCombinedLayer", true);
                avatar.ApplyBodyLayerSettings(avatar.CurrentSettings, -1);
            }
        }
        catch { }

        VestSlot.Remove(id);
        WasCombined.Remove(id);
    }

    /// <summary>
    /// After a conclusive search the cached value is returned, even if that value is null.
    /// </summary>
    private static Il2CppScheduleOne.Clothing.ClothingDefinition OfficerVest()
    {
        if (_vestSearchDone) return _officerVest;
        _officerVest = FindVestDefinition();
        return _officerVest;
    }

    /// <summary>
    /// Example: PrepareLayeredBody yields slot 3 while the vest sits on layer 3, so the head piece
    /// goes to max(3, 4) = 4, still clamped to 8.
    /// </summary>
    private static void TryApplyExtraLayer(Police.PoliceOfficer officer, Il2CppScheduleOne.Clothing.ClothingDefinition clothing, UnityEngine.Color tint)
    {
        if (officer == null || clothing == null) return;
        int id = officer.GetInstanceID();
        var avatar = officer.Avatar;
        if (avatar == null) return;

        if (!PrepareLayeredBody(officer, id, out int slot)) return;

        // Place juggernaut layers above the vest layer when one is present.
        if (VestSlot.TryGetValue(id, out int vestSlot))
            slot = Mathf.Clamp(Mathf.Max(slot, vestSlot + 1), 1, 8);

        try { avatar.SetBodyLayer(slot, clothing.ClothingAssetPath, tint); }
        catch { }
    }

    /// <summary>
    /// Fixed IDs are tried in order first. After that, the first registry clothing item with
    /// "helmet" or "balaclava" in its ID or name wins. Returns null if nothing matches or the scan
    /// throws.
    /// </summary>
    private static Il2CppScheduleOne.Clothing.ClothingDefinition FindJuggernautHead()
    {
        string[] ids = { "swathelmet", "tacticalhelmet", "helmet", "balaclava", "gasmask", "tacticalmask" };
        foreach (var id in ids)
        {
            var hit = GetClothing(id);
            if (hit != null) return hit;
        }

        try
        {
            var items = DevUtilities.Singleton<Registry>.Instance?.GetAllItems();
            if (items == null) return null;
            int count = items.Count;
            for (int i = 0; i < count; i++)
            {
                var cloth = AsClothing(items[i]);
                if (cloth == null) continue;
                string cid = ReadId(cloth) ?? string.Empty;
                string name = cloth.Name ?? string.Empty;
                if (cid.IndexOf("helmet", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("helmet", StringComparison.OrdinalIgnoreCase) >= 0
                    || cid.IndexOf("balaclava", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("balaclava", StringComparison.OrdinalIgnoreCase) >= 0)
                    return cloth;
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Tried in this order: the configured ID (or "tacticalvest" if the config entry is null),
    /// "tacticalvest", then "vest". Blank entries are skipped, and a registry scan is the last
    /// step.
    /// </summary>
    private static Il2CppScheduleOne.Clothing.ClothingDefinition FindVestDefinition()
    {
        string[] candidates =
        {
            ModConfig.OfficerArmorClothingId != null ? ModConfig.OfficerArmorClothingId.Value : "tacticalvest",
            "tacticalvest",
            "vest"
        };

        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            var hit = GetClothing(candidate.Trim());
            if (hit != null)
            {
                _vestSearchDone = true;
                return _officerVest = hit;
            }
        }

        var scanned = ScanRegistryForVest();
        // A null scan result caches as final only when the registry is already loaded, so an early
        // call before loading is not locked in as "no vest".
        if (scanned != null || RegistryIsLive())
            _vestSearchDone = true;
        return _officerVest = scanned;
    }

    /// <summary>
    /// The registry counts as loaded when the "cash" item resolves; any exception counts as not
    /// loaded.
    /// </summary>
    private static bool RegistryIsLive()
    {
        try
        {
            return DevUtilities.Singleton<Registry>.Instance != null
                && DevUtilities.Singleton<Registry>.Instance._GetItem("cash", false) != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A plain managed cast is tried first, then IL2CPP TryCast for objects exposed through their
    /// base wrapper type.
    /// </summary>
    private static Il2CppScheduleOne.Clothing.ClothingDefinition AsClothing(ItemDefinition item)
    {
        if (item == null) return null;
        var direct = item as Il2CppScheduleOne.Clothing.ClothingDefinition;
        if (direct != null) return direct;
        return item.TryCast<Il2CppScheduleOne.Clothing.ClothingDefinition>();
    }

    /// <summary>
    /// Direct _GetItem first; if that throws, the same method is called by reflection. Any failure
    /// yields null.
    /// </summary>
    private static Il2CppScheduleOne.Clothing.ClothingDefinition GetClothing(string id)
    {
        if (string.IsNullOrEmpty(id) || DevUtilities.Singleton<Registry>.Instance == null)
            return null;
        try
        {
            var item = DevUtilities.Singleton<Registry>.Instance._GetItem(id, false);
            return AsClothing(item);
        }
        catch
        {
            try
            {
                var item = GameAccess.Call<ItemDefinition>(DevUtilities.Singleton<Registry>.Instance, "_GetItem", id, false);
                return AsClothing(item);
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// A "tacticalvest" ID or "tactical vest" name returns at once. Otherwise the first Outerwear
    /// item with "vest" in its ID or name is kept as the fallback.
    /// </summary>
    private static Il2CppScheduleOne.Clothing.ClothingDefinition ScanRegistryForVest()
    {
        try
        {
            var all = DevUtilities.Singleton<Registry>.Instance?.GetAllItems();
            if (all == null) return null;

            Il2CppScheduleOne.Clothing.ClothingDefinition fallback = null;
            int count = all.Count;
            for (int i = 0; i < count; i++)
            {
                var item = all[i];
                var cloth = AsClothing(item);
                if (cloth == null) continue;
                string id = ReadId(cloth) ?? string.Empty;
                string name = cloth.Name ?? string.Empty;
                if (id.IndexOf("tacticalvest", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("tactical vest", StringComparison.OrdinalIgnoreCase) >= 0)
                    return cloth;

                bool outerwearVest = cloth.Slot == Il2CppScheduleOne.Clothing.EClothingSlot.Outerwear
                    && (id.IndexOf("vest", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("vest", StringComparison.OrdinalIgnoreCase) >= 0);
                if (outerwearVest && fallback == null) fallback = cloth;
            }
            return fallback;
        }
        catch { return null; }
    }

    /// <summary>
    /// Only forwards to TryInjectAllShops when the patch gate is live.
    /// </summary>
    public static void OnRegistryReady()
    {
        if (!PatchGate.IsLive) return;
        TryInjectAllShops();
    }

    /// <summary>
    /// After any shop has taken the listing, _shopInjected makes this a no-op. Exceptions from the
    /// shop list are swallowed.
    /// </summary>
    public static void TryInjectAllShops()
    {
        if (!PatchGate.IsLive || !ModConfig.ArmorEnabled.Value || _shopInjected) return;
        try
        {
            var shops = ShopInterface.AllShops;
            if (shops == null) return;
            foreach (var shop in shops)
                TryInjectShop(shop);
        }
        catch { }
    }

    /// <summary>
    /// The shop qualifies when its GameObject name plus shop name contains "Clothing", "Thrifty" or
    /// the configured shop name. After that, the definition is ensured, and an existing listing is
    /// reused or a new one is built.
    /// </summary>
    public static void TryInjectShop(ShopInterface shop)
    {
        if (!PatchGate.IsLive || !ModConfig.ArmorEnabled.Value || shop == null) return;

        string shopId = shop.gameObject.name + " " + shop.name;
        if (!shopId.Contains("Clothing", StringComparison.OrdinalIgnoreCase)
            && !shopId.Contains("Thrifty", StringComparison.OrdinalIgnoreCase)
            && !shopId.Contains(ModConfig.ArmorShopName.Value, StringComparison.OrdinalIgnoreCase))
            return;

        EnsureDefinition(shop);
        // The missing-template warning is logged once, and only for a shop that reports itself
        // open.
        if (_definition == null)
        {
            bool open = false;
            try { open = shop.IsOpen; } catch { }
            if (open && !_loggedMissingTemplate)
            {
                _loggedMissingTemplate = true;
                MelonLogger.Warning("Could not find a vanilla vest for Body Armor. Thrifty Threads listing skipped.");
            }
            return;
        }

        try
        {
            var listings = shop.Listings;
            if (listings == null) return;

            int shopInstanceId = shop.GetInstanceID();
            // A shop already handled only has its UI row checked again.
            if (InjectedShopIds.Contains(shopInstanceId) && _armorListing != null)
            {
                EnsureListingUI(shop, _armorListing);
                return;
            }

            ClothingShopListing armorListing = null;
            ClothingShopListing vestTemplate = null;
            var extraArmorListings = new List<ShopListing>();

            // The registry lookup by ItemId comes first. The scan then keeps the first of our
            // listings, collects other distinct ones (by IL2CPP pointer) as duplicates, and
            // remembers the first vanilla vest listing as a template.
            try
            {
                var direct = shop.GetListing(ItemId);
                armorListing = AsClothingListing(direct);
            }
            catch { }

            foreach (var listing in listings)
            {
                if (listing == null || listing.Item == null) continue;
                if (IsOurListing(listing))
                {
                    var clothingArmor = AsClothingListing(listing);
                    if (armorListing == null)
                        armorListing = clothingArmor;
                    else if (armorListing.Pointer != listing.Pointer)
                        extraArmorListings.Add(listing);
                }
                else if (vestTemplate == null && IsVanillaVestDefinition(AsClothing(listing.Item)))
                    vestTemplate = AsClothingListing(listing);
            }

            foreach (var dup in extraArmorListings)
                TryRemoveListing(listings, dup);

            // An existing listing gets its fields rewritten from the current config, becomes the
            // tracked listing, and has its UI checked.
            if (armorListing != null)
            {
                ApplyArmorListingFields(armorListing, vestTemplate);
                _armorListing = armorListing;
                _shopInjected = true;
                InjectedShopIds.Add(shopInstanceId);
                if (extraArmorListings.Count > 0)
                    MelonLogger.Msg($"Removed {extraArmorListings.Count} duplicate Body Armor listing(s) from {shop.name}.");
                EnsureListingUI(shop, armorListing);
                return;
            }

            // A listing without an item is dropped before it is added to the shop.
            var created = BuildArmorListing(vestTemplate);
            if (created == null || created.Item == null) return;

            listings.Add(created);
            // Initialize ties the listing to its shop before the UI row is built, with a
            // reflective call as fallback.
            try { created.Initialize(shop); }
            catch
            {
                try { GameAccess.Call(created, "Initialize", shop); } catch { }
            }

            EnsureListingUI(shop, created);
            _armorListing = created;
            _shopInjected = true;
            InjectedShopIds.Add(shopInstanceId);

            if (!_loggedArmorAdded)
            {
                _loggedArmorAdded = true;
                MelonLogger.Msg($"Body armor added to {shop.name} for ${ModConfig.ArmorPrice.Value:0}.");
            }
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("Body armor shop inject failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Same two-step cast as AsClothing: managed cast, then IL2CPP TryCast.
    /// </summary>
    private static ClothingShopListing AsClothingListing(ShopListing listing)
    {
        if (listing == null) return null;
        var direct = listing as ClothingShopListing;
        if (direct != null) return direct;
        return listing.TryCast<ClothingShopListing>();
    }

    /// <summary>
    /// The listings collection is taken as object, and Remove is invoked on it by reflection.
    /// </summary>
    private static void TryRemoveListing(object listings, ShopListing listing)
    {
        if (listings == null || listing == null) return;
        try { GameAccess.Call(listings, "Remove", listing); }
        catch
        {
            try { GameAccess.Call(listings, "Remove", listing); } catch { }
        }
    }

    /// <summary>
    /// Checks for a row up to three times: as is, after CreateListingUI, and after
    /// RefreshShownItems. The first hit records the shop and applies the display name. The warning
    /// appears only if this shop was never confirmed before.
    /// </summary>
    private static void EnsureListingUI(ShopInterface shop, ShopListing listing)
    {
        if (shop == null || listing == null) return;
        int shopId = shop.GetInstanceID();

        if (ShopHasListingUI(shop, listing))
        {
            _armorUiShopId = shopId;
            ApplyListingDisplayNameForShop(shop, listing);
            return;
        }

        try { GameAccess.CreateListingUI(shop, listing); }
        catch (Exception ex)
        {
            MelonLogger.Warning("Body armor listing UI failed: " + ex.Message);
        }

        if (ShopHasListingUI(shop, listing))
        {
            _armorUiShopId = shopId;
            ApplyListingDisplayNameForShop(shop, listing);
            return;
        }

        try { GameAccess.RefreshShownItems(shop); }
        catch (Exception ex)
        {
            MelonLogger.Warning("Body armor listing refresh failed: " + ex.Message);
        }

        if (ShopHasListingUI(shop, listing))
        {
            _armorUiShopId = shopId;
            ApplyListingDisplayNameForShop(shop, listing);
        }
        else if (_armorUiShopId != shopId)
        {
            MelonLogger.Warning($"Body armor listing is in {shop.name} but no UI row was created yet. Re-open the shop if it is missing.");
        }
    }

    /// <summary>
    /// Several field names are tried for the shop's UI collection. As a fallback, every ListingUI
    /// under the shop, inactive ones included, is scanned. A row matches by reference or by
    /// IsOurListing.
    /// </summary>
    private static bool ShopHasListingUI(ShopInterface shop, ShopListing listing)
    {
        try
        {
            var uis = GameAccess.Get<object>(shop, "listingUIs")
                ?? GameAccess.Get<object>(shop, "ListingUIs")
                ?? GameAccess.Get<object>(shop, "listingsUI")
                ?? GameAccess.Get<object>(shop, "_listingUIs");
            if (uis is IEnumerable enumerable)
            {
                foreach (var entry in enumerable)
                {
                    if (ListingUIMatches(entry, listing))
                        return true;
                }
            }
        }
        catch { }

        // Fallback: scan the shop's UI rows directly.
        try
        {
            var rows = shop.gameObject.GetComponentsInChildren<ListingUI>(true);
            if (rows == null) return false;
            foreach (var row in rows)
            {
                if (row == null) continue;
                if (row.Listing == listing || IsOurListing(row.Listing))
                    return true;
            }
        }
        catch { }

        return false;
    }

    /// <summary>
    /// Typed rows are compared directly; other objects have their Listing read by reflection, and a
    /// failed read means no match.
    /// </summary>
    private static bool ListingUIMatches(object entry, ShopListing listing)
    {
        if (entry == null || listing == null) return false;
        var typed = entry as ListingUI;
        if (typed != null) return typed.Listing == listing || IsOurListing(typed.Listing);

        try
        {
            var inner = GameAccess.Get<ShopListing>(entry, "Listing");
            return inner == listing || IsOurListing(inner);
        }
        catch { return false; }
    }

    /// <summary>
    /// Typed rows go through ApplyListingDisplayName. Untyped rows have the configured name written
    /// into their NameLabel text by reflection. Rows for other listings are skipped.
    /// </summary>
    private static void ApplyListingDisplayNameForShop(ShopInterface shop, ShopListing listing)
    {
        try
        {
            var uis = GameAccess.Get<object>(shop, "listingUIs")
                ?? GameAccess.Get<object>(shop, "ListingUIs")
                ?? GameAccess.Get<object>(shop, "listingsUI");
            if (uis is not IEnumerable enumerable) return;
            foreach (var entry in enumerable)
            {
                var typed = entry as ListingUI;
                var uiListing = typed != null ? typed.Listing : GameAccess.Get<ShopListing>(entry, "Listing");
                if (uiListing != listing && !IsOurListing(uiListing)) continue;
                if (typed != null)
                    ApplyListingDisplayName(typed, uiListing);
                else if (entry != null)
                {
                    var label = GameAccess.Get<object>(entry, "NameLabel");
                    if (label != null) GameAccess.Set(label, "text", ModConfig.ArmorItemName.Value);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Writes the configured name and price, unlimited stock, no purchase tracking and the marker.
    /// The color comes from the vanilla vest listing if one exists, otherwise from the cloned
    /// definition's default color.
    /// </summary>
    private static void ApplyArmorListingFields(ClothingShopListing listing, ClothingShopListing vestTemplate)
    {
        if (listing == null) return;
        listing.name = ModConfig.ArmorItemName.Value;
        // If the definition is not built yet, the listing keeps its current item.
        listing.Item = _definition ?? listing.Item;
        listing.OverridePrice = true;
        listing.OverriddenPrice = ModConfig.ArmorPrice.Value;
        listing.LimitedStock = false;
        listing.TrackPurchases = false;
        listing.PurchasedQuantityVariableName = ListingMarker;
        if (vestTemplate != null)
            listing.Color = vestTemplate.Color;
        else if (_definition != null)
        {
            try { listing.Color = _definition.DefaultColor; } catch { }
        }
    }

    /// <summary>
    /// Delivery is allowed only when a vanilla vest template exists and allows it.
    /// </summary>
    private static ClothingShopListing BuildArmorListing(ClothingShopListing vestTemplate)
    {
        if (_definition == null) return null;

        var listing = new ClothingShopListing
        {
            Item = _definition,
            CanBeDelivered = vestTemplate != null && vestTemplate.CanBeDelivered
        };

        ApplyArmorListingFields(listing, vestTemplate);
        return listing;
    }

    /// <summary>
    /// Ensures the definition without a shop, then marks the player as owner before inserting the
    /// item, so IsEquipped holds as soon as it is worn. The outerwear slot is preferred, with the
    /// inventory as fallback.
    /// </summary>
    public static void GiveToLocal()
    {
        var player = Player.Local;
        EnsureDefinition(null);
        if (player == null || _definition == null)
        {
            MelonLogger.Warning("Could not grant body armor. The clothing registry is not ready yet.");
            return;
        }

        try
        {
            var instance = CreateArmorInstance();
            if (instance == null) return;
            MarkOwner(player);

            var clothing = player.Clothing;
            if (clothing != null)
            {
                clothing.InsertClothing(instance);
                MelonLogger.Msg("Equipped Body Armor in your Outerwear slot.");
                return;
            }

            var inventory = GetInventory(player);
            if (inventory != null)
            {
                inventory.AddItemToInventory(instance);
                MelonLogger.Msg("Added Body Armor to your inventory. Equip it in your Outerwear clothing slot.");
            }
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("Give armor failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The constructor is tried first, then the definition's default instance with the color set
    /// afterwards. With no color given, the definition's default color is used, or White if reading
    /// it fails.
    /// </summary>
    private static ClothingInstance CreateArmorInstance(Clothing.EClothingColor? color = null)
    {
        if (_definition == null) return null;
        var resolvedColor = color ?? DefaultArmorColor();
        try
        {
            var instance = new ClothingInstance(_definition, 1, resolvedColor);
            if (instance != null) return instance;
        }
        catch { }

        try
        {
            var instance = _definition.GetDefaultInstance(1) as ClothingInstance;
            if (instance != null)
            {
                try { instance.Color = resolvedColor; } catch { }
            }
            return instance;
        }
        catch { return null; }
    }

    private static Clothing.EClothingColor DefaultArmorColor()
    {
        try
        {
            if (_definition != null) return _definition.DefaultColor;
        }
        catch { }
        return Clothing.EClothingColor.White;
    }

    /// <summary>
    /// True if any slot holding at least one item has a definition whose ID equals ItemId; vanilla
    /// vests do not count.
    /// </summary>
    private static bool WearingArmor(Player player)
    {
        var clothing = player.Clothing;
        if (clothing?.ItemSlots == null) return false;

        foreach (var slot in clothing.ItemSlots)
        {
            if (slot == null || slot.Quantity <= 0) continue;
            if (IsArmorDefinition(slot.ItemInstance?.Definition)) return true;
        }
        return false;
    }

    private static bool IsArmorDefinition(ItemDefinition definition)
    {
        string id = ReadId(definition);
        if (string.IsNullOrEmpty(id)) return false;
        return string.Equals(id, ItemId, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsVestDefinition(ItemDefinition definition)
    {
        // Matches the mod's armor ID or either vanilla vest ID.
        return IsArmorDefinition(definition) || IsVanillaVestDefinition(definition);
    }

    /// <summary>
    /// Only the exact IDs "tacticalvest" and "vest" match, ignoring case.
    /// </summary>
    private static bool IsVanillaVestDefinition(ItemDefinition definition)
    {
        string id = ReadId(definition);
        if (string.IsNullOrEmpty(id)) return false;
        return string.Equals(id, "tacticalvest", StringComparison.OrdinalIgnoreCase)
            || string.Equals(id, "vest", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Clothing slots are cleared only for the armor item ID. In the inventory, the whole stock of
    /// the armor ID, "tacticalvest" and "vest" is removed. Errors are swallowed so death handling
    /// continues.
    /// </summary>
    private static void Consume(Player player)
    {
        try
        {
            var clothing = player.Clothing;
            if (clothing?.ItemSlots != null)
            {
                foreach (var slot in clothing.ItemSlots)
                    ClearIfArmor(slot);
            }
            var inventory = GetInventory(player);
            if (inventory != null)
            {
                TryRemoveVestFromInventory(inventory, ItemId);
                TryRemoveVestFromInventory(inventory, "tacticalvest");
                TryRemoveVestFromInventory(inventory, "vest");
            }
        }
        catch { }
    }

    /// <summary>
    /// Removes the full amount held, not a single unit.
    /// </summary>
    private static void TryRemoveVestFromInventory(PlayerInventory inventory, string id)
    {
        if (inventory == null || string.IsNullOrEmpty(id)) return;
        try
        {
            uint amount = inventory.GetAmountOfItem(id);
            if (amount > 0u) inventory.RemoveAmountOfItem(id, amount);
        }
        catch { }
    }

    /// <summary>
    /// Empty slots and non-armor items are left in place. The clear is retried by reflection if the
    /// direct call throws.
    /// </summary>
    private static void ClearIfArmor(ItemSlot slot)
    {
        if (slot == null || slot.Quantity <= 0) return;
        if (!IsArmorDefinition(slot.ItemInstance?.Definition)) return;
        try { slot.ClearStoredInstance(false); }
        catch { GameAccess.Call(slot, "ClearStoredInstance", false); }
    }

    /// <summary>
    /// Looks on the player object, then its children including inactive ones, then the
    /// PlayerSingleton instance.
    /// </summary>
    private static PlayerInventory GetInventory(Player player)
    {
        if (player == null) return null;
        var inventory = player.GetComponent<PlayerInventory>() ?? player.GetComponentInChildren<PlayerInventory>(true);
        if (inventory != null) return inventory;
        try
        {
            if (PlayerSingleton<PlayerInventory>.InstanceExists)
                return PlayerSingleton<PlayerInventory>.Instance;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Runs only until a definition exists. The template is searched through FindVestDefinition,
    /// then the shop's listings, then direct "tacticalvest" and "vest" lookups. The clone is
    /// registered only if ItemId is not already in the registry.
    /// </summary>
    private static void EnsureDefinition(ShopInterface shop)
    {
        if (_definition != null) return;

        var template = FindVestDefinition() ?? FindVestFromShop(shop);
        if (template == null)
        {
            try
            {
                template = GetClothing("tacticalvest") ?? GetClothing("vest");
            }
            catch { template = null; }
        }

        if (template == null) return;

        var clone = CloneVestDefinition(template);
        if (clone == null)
        {
            MelonLogger.Warning("Failed to clone tactical vest for Body Armor.");
            return;
        }

        // Stored before registration, so the clone is used for listings and instances even if
        // registering it throws.
        _definition = clone;
        try
        {
            if (DevUtilities.Singleton<Registry>.Instance != null && !Registry.ItemExists(ItemId))
                DevUtilities.Singleton<Registry>.Instance.AddToRegistry(clone);
        }
        catch
        {
            try { GameAccess.Call(DevUtilities.Singleton<Registry>.Instance, "AddToRegistry", clone); }
            catch { }
        }
    }

    /// <summary>
    /// Copies the template through Instantiate, then renames it to ItemId with the configured name,
    /// a fixed description and the price truncated to int (349.99 becomes 349). Any failure returns
    /// null, so EnsureDefinition tries again on its next call.
    /// </summary>
    private static Il2CppScheduleOne.Clothing.ClothingDefinition CloneVestDefinition(
        Il2CppScheduleOne.Clothing.ClothingDefinition template)
    {
        if (template == null) return null;

        Il2CppScheduleOne.Clothing.ClothingDefinition clone = null;
        try { clone = UnityEngine.Object.Instantiate(template); }
        catch (Exception ex)
        {
            if (ModConfig.DebugLogging.Value)
                MelonLogger.Warning("Vest Instantiate failed: " + ex.Message);
        }

        if (clone == null) return null;
        try
        {
            clone.name = ItemId;
            clone.ID = ItemId;
            clone.Name = ModConfig.ArmorItemName.Value;
            clone.Description = "Ballistic vest. Wear it in your Outerwear clothing slot to cut incoming damage in half. Lost on death.";
            clone.BasePurchasePrice = (int)ModConfig.ArmorPrice.Value;
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("Failed to configure Body Armor definition: " + ex.Message);
            return null;
        }

        CopyShopCategories(template, clone);
        return clone;
    }

    /// <summary>
    /// Fills shop categories only when the clone has none and the template has some.
    /// </summary>
    private static void CopyShopCategories(Il2CppScheduleOne.Clothing.ClothingDefinition template,
        Il2CppScheduleOne.Clothing.ClothingDefinition clone)
    {
        if (template == null || clone == null) return;
        try
        {
            if (clone.ShopCategories == null && template.ShopCategories != null)
                clone.ShopCategories = template.ShopCategories;
        }
        catch { }
    }

    /// <summary>
    /// Reads Listings by reflection. The first entry whose item is a vanilla vest ID or any
    /// Outerwear clothing is returned; otherwise the first clothing item seen is returned, or null.
    /// </summary>
    private static Il2CppScheduleOne.Clothing.ClothingDefinition FindVestFromShop(ShopInterface shop)
    {
        var listings = GameAccess.Get<object>(shop, "Listings") as IEnumerable;
        if (listings == null) return null;

        Il2CppScheduleOne.Clothing.ClothingDefinition fallback = null;
        foreach (var entry in listings)
        {
            Il2CppScheduleOne.Clothing.ClothingDefinition candidate = null;
            var listing = entry as ShopListing;
            if (listing != null)
                candidate = AsClothing(listing.Item);
            if (candidate == null)
                candidate = AsClothing(GameAccess.Get<ItemDefinition>(entry, "Item"));

            if (candidate == null) continue;
            string id = ReadId(candidate);
            if (string.Equals(id, "tacticalvest", StringComparison.OrdinalIgnoreCase)
                || string.Equals(id, "vest", StringComparison.OrdinalIgnoreCase)
                || candidate.Slot == Clothing.EClothingSlot.Outerwear)
                return candidate;

            if (fallback == null)
                fallback = candidate;
        }

        return fallback;
    }

    /// <summary>
    /// Reads "ID" by reflection, then "id" if that is empty. The result can still be null or empty,
    /// which callers treat as no match.
    /// </summary>
    private static string ReadId(object definition)
    {
        if (definition == null) return null;
        string id = GameAccess.Get<string>(definition, "ID");
        if (string.IsNullOrEmpty(id)) id = GameAccess.Get<string>(definition, "id");
        return id;
    }
}

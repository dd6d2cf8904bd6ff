using Il2CppScheduleOne.SpecialCustomers;
using Il2CppScheduleOne.Map;
using UnityEngine;

namespace TheRegulars.Engine
{
    // The game only gives the host a map pin. Coop clients get one local pin on the camp of the
    // group that is in town.
    internal static class CoopMapPins
    {
        private const string PinName = "TheRegulars_CrewPin";

        private static SpecialCustomerGroupPOI _pin;
        private static SpecialCustomerCamp _pinCamp;
        private static string _pinCrew;

        internal static bool HasPin { get { return GameRefs.Alive(_pin); } }
        internal static string Describe { get { return !HasPin ? "none" : _pinCrew; } }

        internal static void OnGroupAdded(string groupId)
        {
            // The host is skipped because the game already gives it a pin.
            if (GameRefs.IsServer || !Settings.CoopMapPins) return;
            Ensure(groupId);
        }

        internal static void OnGroupRemoved()
        {
            Remove();
        }

        // Keeps exactly one pin on the current camp: a pin that is still on the current camp stays,
        // anything else is taken down and drawn again for the current group.
        internal static bool Ensure(string groupId)
        {
            SpecialCustomerManager mgr = GameRefs.Manager;
            SpecialCustomerCamp camp = GameRefs.Camp(mgr);
            // Returns false without touching the current pin, so a caller can retry once the camp
            // exists.
            if (mgr == null || camp == null) return false;
            // Camps are compared by native pointer, since two managed Il2Cpp wrappers can refer to
            // the same camp object.
            if (HasPin && _pinCamp != null && GameRefs.Alive(_pinCamp) &&
                _pinCamp.Pointer == camp.Pointer)
                return true;

            // The old pin is taken down before a new one is built, so at most one pin ever exists.
            Remove();
            SpecialCustomerGroupPOI prefab = mgr._campPoIPrefab;
            if (!GameRefs.Alive(prefab)) return false;
            // The game's current group comes first. The id lookup, which ignores case, is only a
            // fallback.
            SpecialCustomerData group = GameRefs.CurrentGroup(mgr) ?? GameRefs.GroupIgnoreCase(mgr, groupId);
            if (group == null) return false;
            Transform location = camp.LeaderLocation;
            if (!GameRefs.Alive(location)) return false;
            Transform parent = camp.Container;
            if (!GameRefs.Alive(parent) || !parent.gameObject.activeInHierarchy)
                parent = camp.transform;

            // The clone goes under the camp's container, or the camp itself when that is inactive.
            Object clone = Object.Instantiate(prefab, parent);
            SpecialCustomerGroupPOI pin = clone != null ? clone.TryCast<SpecialCustomerGroupPOI>() : null;
            if (!GameRefs.Alive(pin))
            {
                // A clone that won't cast is destroyed so it doesn't stay behind in the scene.
                if (clone != null) Object.Destroy(clone);
                return false;
            }
            pin.gameObject.name = PinName;
            pin.SetMainText(group.GroupName);
            pin.SetGroupColor(group.GroupUIColor);

            // Placed in world space at the leader's location, after the color.
            pin.transform.position = location.position;

            _pin = pin;
            _pinCamp = camp;
            // Stored in canonical form for Describe.
            _pinCrew = CrewCatalog.Canonical(group.GroupId);
            Log.Info("Added the " + group.GroupName + " camp to your map (the game only gives the host a pin).");
            return true;
        }

        internal static void Tick()
        {
            if (_pin == null) return;
            // Pin state is cleared when the game has destroyed the pin or its camp.
            if (!GameRefs.Alive(_pin) || _pinCamp == null || !GameRefs.Alive(_pinCamp))
                Remove();
        }

        internal static void Remove()
        {
            // The fields are cleared before the destroy, so HasPin and Describe already report no
            // pin even when the object is gone.
            SpecialCustomerGroupPOI pin = _pin;
            _pin = null;
            _pinCamp = null;
            _pinCrew = null;
            if (GameRefs.Alive(pin))
                Object.Destroy(pin.gameObject);
        }
    }
}

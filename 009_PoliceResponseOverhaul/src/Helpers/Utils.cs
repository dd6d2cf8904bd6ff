using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppFishNet;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PoliceResponseOverhaul.Helpers;

public static class Utils
{
    private static readonly MelonLogger.Instance Logger = new MelonLogger.Instance("Police Response Overhaul-Utils");

    public static T FindObjectByName<T>(string objectName) where T : Object
    {
        try
        {
            // Also returns inactive objects and assets, not just scene objects. The first exact,
            // case-sensitive name match wins.
            foreach (var found in Resources.FindObjectsOfTypeAll<T>())
            {
                if (found.name != objectName) continue;
                Logger.Debug($"Found {typeof(T).Name} '{objectName}' directly in loaded objects", true);
                return found;
            }

            return null;
        }
        catch (Exception ex)
        {
            // Errors are logged and yield null, the same as not found.
            Logger.Error($"Error finding {typeof(T).Name} '{objectName}': {ex.Message}");
            return null;
        }
    }

    ///<summary>Searches the given `gameObject` and all of its children for component `T` and returns them all in a List.</summary>
    public static List<T> GetAllComponentsInChildrenRecursive<T>(GameObject obj) where T : Component
    {
        // Includes components on `obj` itself. Recursion depth equals the hierarchy depth, and
        // each level allocates its own list.
        var list = new List<T>();
        if (obj == null) return list;

        // If the object itself has the component
        var comps = obj.GetComponents<T>();
        if (comps.Length > 0)
        {
            list.AddRange(comps);
        }

        // Recursively search each child
        for (var i = 0; i < obj.transform.childCount; i++)
        {
            var child = obj.transform.GetChild(i);
            list.AddRange(GetAllComponentsInChildrenRecursive<T>(child.gameObject));
        }

        return list;
    }

    /// <summary>Use this to avoid type-checking conflicts.</summary>
    /// <param name="obj">The weird object</param>
    /// <param name="result">The pretty object</param>
    public static bool Is<T>(this object obj, out T result) where T : Il2CppSystem.Object
    {
        // A plain C# type test cannot see Il2Cpp inheritance. The runtime Il2Cpp type is checked
        // first, then TryCast produces the wrapper.
        if (obj is Il2CppSystem.Object il2CppObject)
        {
            var type = Il2CppType.Of<T>();
            var slat = il2CppObject.GetIl2CppType();
            if (type.IsAssignableFrom(slat))
            {
                result = il2CppObject.TryCast<T>();
                return result != null;
            }
        }

        result = default;
        return false;
    }

    ///<summary>Use this to avoid ObjectCollectedExceptions and NullReferenceExceptions when using Unity objects.</summary>
    ///<returns>`False` if the object is destroyed.</returns>
    public static bool Alive(this Object obj)
    {
        // Unity's overloaded == also reports destroyed objects as null.
        if (obj == null) return false;
        try
        {
            // This will throw ObjectCollectedException if it's invalid
            if (obj.WasCollected || obj.Pointer == IntPtr.Zero) return false;
        }
        catch
        {
            return false;
        }

        try
        {
            return obj != null; // will throw if destroyed
        }
        catch
        {
            return false;
        }
    }

    public static IEnumerator WaitForPlayer(IEnumerator routine)
    {
        while (Player.Local == null || Player.Local.gameObject == null) yield return null;

        MelonCoroutines.Start(routine);
    }

    public static IEnumerator WaitForNetwork(IEnumerator routine)
    {
        while (!InstanceFinder.IsServer && !InstanceFinder.IsClient) yield return null;

        MelonCoroutines.Start(routine);
    }

    ///<summary>Wait until the object that obj returns is not null. Useful for waiting for an object to be created.</summary>
    public static IEnumerator WaitForNotNull(Func<object> obj, float timeout = float.NaN, Action onTimeout = null,
        Action onFinish = null)
    {
        var startTime = Time.time;
        while (obj() == null)
        {
            // A NaN timeout waits forever. Scaled Time.time is used, so a zero time scale stops
            // the timeout.
            if (!float.IsNaN(timeout) && Time.time - startTime > timeout)
            {
                onTimeout?.Invoke();
                yield break;
            }

            yield return null;
        }

        onFinish?.Invoke();
    }

    public static IEnumerator WaitForNetworkSingleton<T>(IEnumerator coroutine) where T : NetworkSingleton<T>
    {
        while (!NetworkSingleton<T>.InstanceExists) yield return null;

        // The coroutine runs nested inside this one rather than being started separately, so
        // whoever yields on this waits for it to finish.
        yield return coroutine;
    }
}

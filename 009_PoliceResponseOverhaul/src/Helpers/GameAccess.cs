/*
 * Reads, writes and invokes game members by name through reflection. Call, Get and Set look on the
 * runtime type of the instance and return default or do nothing when the instance is null or no
 * member matches. Field and property lookups go through Resolve, which caches each answer per type
 * and name. Method lookups are not cached and are chosen by name and argument count.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.InteractionSelector;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;

namespace PoliceResponseOverhaul.Helpers;

internal static class GameAccess
{
    /// <summary>
    /// IgnoreCase lets a name match whatever its letter case, and instance, static, public and
    /// non-public members are all candidates.
    /// </summary>
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase;

    public static void Call(object instance, string method, params object[] args)
    {
        if (instance == null) return;
        ResolveMethod(instance.GetType(), method, args)?.Invoke(instance, args);
    }

    public static T Call<T>(object instance, string method, params object[] args)
    {
        if (instance == null) return default;
        var m = ResolveMethod(instance.GetType(), method, args);
        if (m == null) return default;
        // A null result or one that is not a T comes back as default(T) instead of throwing; for
        // example, a boxed int asked for as long gives 0.
        return m.Invoke(instance, args) is T value ? value : default;
    }

    public static object CallStatic(Type type, string method, params object[] args)
    {
        var m = type.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
        return m?.Invoke(null, args);
    }

    public static void Set(object instance, string member, object value)
    {
        if (instance == null) return;
        var info = Resolve(instance.GetType(), member);
        if (info is FieldInfo f) f.SetValue(instance, value);
        else if (info is PropertyInfo p && p.CanWrite) p.SetValue(instance, value);
    }

    public static T Get<T>(object instance, string member)
    {
        if (instance == null) return default;
        var info = Resolve(instance.GetType(), member);
        var value = Read(info, instance);
        return value is T typed ? typed : default;
    }

    public static void SetStatic(Type type, string member, object value)
    {
        var info = Resolve(type, member);
        if (info is FieldInfo f) f.SetValue(null, value);
        else if (info is PropertyInfo p && p.CanWrite) p.SetValue(null, value);
    }

    public static T GetStatic<T>(Type type, string member)
    {
        var value = Read(Resolve(type, member), null);
        return value is T typed ? typed : default;
    }

    public static void CreateListingUI(ShopInterface shop, ShopListing listing)
    {
        Call(shop, "CreateListingUI", listing);
    }

    public static void RefreshShownItems(ShopInterface shop)
    {
        Call(shop, "RefreshShownItems");
    }

    /// <summary>Finds a type by full name among already-loaded assemblies, optionally filtered by assembly name.</summary>
    public static Type FindLoadedType(string fullName, params string[] assemblyNames)
    {
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            var asmName = asm.GetName().Name;
            // When assemblyNames is null or empty, every loaded assembly is searched; otherwise
            // only assemblies whose simple name equals a hint, ignoring case.
            if ((assemblyNames ?? Array.Empty<string>()).Length > 0)
            {
                var matched = false;
                foreach (var hint in assemblyNames!)
                {
                    if (string.Equals(asmName, hint, StringComparison.OrdinalIgnoreCase))
                    {
                        matched = true;
                        break;
                    }
                }

                if (!matched) continue;
            }

            // Passing false makes GetType return null instead of throwing, so the loop moves on,
            // and the first assembly in load order that has the type wins.
            var type = asm.GetType(fullName, false);
            if (type != null) return type;
        }

        return null;
    }

    private static object Read(MemberInfo member, object instance)
    {
        return member switch
        {
            FieldInfo field => field.GetValue(instance),
            PropertyInfo property => property.GetValue(instance),
            _ => null,
        };
    }

    private static MemberInfo Resolve(Type type, string name)
    {
        // The key holds the name as given, so "Foo" and "foo" get separate entries even though the
        // lookup ignores case.
        var key = (type, name);
        if (Cache.TryGetValue(key, out var cached)) return cached;

        MemberInfo found = FindOnType(type, name);
        // The immediate base type is a fallback, which reaches non-public members declared there
        // that a lookup on the derived type does not return.
        if (found == null && type.BaseType != null) found = FindOnType(type.BaseType, name);
        // A miss is cached as null, so a member not found once stays unfound for that type and
        // name while the process runs.
        Cache[key] = found;
        return found;
    }

    private static MethodInfo ResolveMethod(Type type, string name, object[] args)
    {
        args ??= [];
        MethodInfo best = null;
        foreach (var candidate in type.GetMethods(Flags))
        {
            if (!candidate.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
            var parameters = candidate.GetParameters();
            // Only the parameter count is compared, not parameter types, so the first overload
            // with the right arity in GetMethods order is invoked.
            if (parameters.Length != args.Length) continue;
            best = candidate;
            break;
        }

        return best ?? type.GetMethod(name, Flags);
    }

    private static MemberInfo FindOnType(Type type, string name)
    {
        // A property wins over a field of the same name, and each kind is tried without and then
        // with FlattenHierarchy.
        return type.GetProperty(name, Flags) ??
               type.GetProperty(name, Flags | BindingFlags.FlattenHierarchy) ??
               (MemberInfo)type.GetField(name, Flags) ??
               type.GetField(name, Flags | BindingFlags.FlattenHierarchy);
    }

    private static readonly Dictionary<(Type, string), MemberInfo> Cache = new();
}

using System;
using System.Reflection;

namespace ScheduleIArcade.Utils;

/// <summary>
/// Small reflection helpers for optional integrations where public API fields are unknown or absent.
/// </summary>
internal static class ReflectionUtil
{
    /// <summary>
    /// Instance members only, so static members are never found. Non-public members are included.
    /// </summary>
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Reads a public or non-public property or field value by name.
    /// </summary>
    public static object? GetMemberValue(object? target, string name)
    {
        if (target == null) return null;
        try
        {
            var type = target.GetType();
            // A property wins over a field of the same name. Ambiguous names, indexers and getters
            // that throw all end in the catch and yield null.
            var property = type.GetProperty(name, Flags);
            if (property != null) return property.GetValue(target);
            var field = type.GetField(name, Flags);
            return field?.GetValue(target);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads a bool-like member, using fallback value when unavailable.
    /// </summary>
    public static bool GetBool(object? target, string name, bool fallback = false)
        => GetMemberValue(target, name) is bool value ? value : fallback;

    /// <summary>
    /// Reads a member and returns its string representation.
    /// </summary>
    public static string GetString(object? target, string name)
        => GetMemberValue(target, name)?.ToString() ?? string.Empty;

    /// <summary>
    /// Attempts to write a public or non-public property or field by name.
    /// </summary>
    public static bool TrySetMemberValue(object? target, string name, object? value)
    {
        if (target == null) return false;
        try
        {
            var type = target.GetType();
            var property = type.GetProperty(name, Flags);
            // A read-only property falls through to a field lookup with the same name.
            if (property?.CanWrite == true)
            {
                property.SetValue(target, value);
                return true;
            }
            var field = type.GetField(name, Flags);
            if (field == null) return false;
            // A value of the wrong type throws and returns false.
            field.SetValue(target, value);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Attempts to invoke a method with one enum-like parameter and a supplied enum argument.
    /// </summary>
    public static bool TryInvokeWithDefaultEnumValue(object? target, string methodName, int enumValue)
    {
        if (target == null) return false;
        try
        {
            // GetMethods has no guaranteed order. The first one-enum-parameter overload found is
            // used. Enum.ToObject accepts any int, even one with no named member.
            foreach (var method in target.GetType().GetMethods(Flags))
            {
                if (method.Name != methodName) continue;
                var parameters = method.GetParameters();
                if (parameters.Length != 1 || !parameters[0].ParameterType.IsEnum) continue;
                var enumArg = Enum.ToObject(parameters[0].ParameterType, enumValue);
                // If the invoked method throws, the result is false even though the method already
                // ran and may have had side effects.
                method.Invoke(target, [enumArg]);
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Attempts to invoke a method with one Boolean parameter.
    /// </summary>
    public static bool TryInvokeWithDefaultBoolValue(object? target, string methodName, bool value)
    {
        if (target == null) return false;
        try
        {
            foreach (var method in target.GetType().GetMethods(Flags))
            {
                if (method.Name != methodName) continue;
                var parameters = method.GetParameters();
                if (parameters.Length != 1 || parameters[0].ParameterType != typeof(bool)) continue;
                method.Invoke(target, [value]);
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Attempts to invoke a parameterless method.
    /// </summary>
    public static bool TryInvoke(object? target, string methodName)
    {
        if (target == null) return false;
        try
        {
            // Matches only the overload that takes no parameters.
            var method = target.GetType().GetMethod(methodName, Flags, null, Type.EmptyTypes, null);
            if (method == null) return false;
            method.Invoke(target, null);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Attempts to invoke a method by name with one argument.
    /// </summary>
    public static bool TryInvoke(object? target, string methodName, object? argument)
    {
        if (target == null) return false;
        try
        {
            // The first one-parameter overload by name is used whatever its parameter type. A type
            // mismatch throws and returns false without trying other overloads.
            foreach (var method in target.GetType().GetMethods(Flags))
            {
                if (method.Name != methodName) continue;
                if (method.GetParameters().Length != 1) continue;
                method.Invoke(target, [argument]);
                return true;
            }
        }
        catch
        {
        }

        return false;
    }
}

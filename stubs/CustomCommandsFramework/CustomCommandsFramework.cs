// Stand-in for the CustomCommandsFramework mod: finds [CustomCommand] static methods in every registered mod and adds them
// to the game console; CustomNotification shows HUD notifications.
using System;
using System.Linq;
using System.Reflection;
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(CustomCommandsFramework.FrameworkMod), "CustomCommandsFramework", "1.0.0", "stand-in")]
[assembly: MelonGame("TVGS", "Schedule I")]

namespace CustomCommandsFramework
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomCommandAttribute : Attribute
    {
        public CustomCommandAttribute(string name, string example, string description, bool hidden)
        {
            Name = name; Example = example; Description = description; Hidden = hidden;
        }
        public string Name { get; }
        public string Example { get; }
        public string Description { get; }
        public bool Hidden { get; }
    }

    public static class CustomNotification
    {
        public static void ShowNotification(string message, float delay, float duration)
        {
            MelonLogger.Msg(message);
            NotificationsManager.Instance?.SendNotification(message, "", null, duration, true);
        }

        public static void ShowTextNotification(string title, string subtitle, Sprite icon)
        {
            MelonLogger.Msg($"{title}: {subtitle}");
            NotificationsManager.Instance?.SendNotification(title, subtitle, icon, 5f, true);
        }
    }

    internal sealed class FrameworkMod : MelonMod
    {
        public override void OnInitializeMelon()
        {
            foreach (var melon in MelonBase.RegisteredMelons)
            {
                Type[] types;
                try { types = melon.MelonAssembly.Assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var method in types.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
                {
                    var attr = method.GetCustomAttribute<CustomCommandAttribute>();
                    if (attr == null) continue;
                    Il2CppScheduleOne.Console.Commands[attr.Name] = new MethodCommand(attr, method);
                    LoggerInstance.Msg($"Registered command '{attr.Name}' from {melon.Info.Name}");
                }
            }
        }

        private sealed class MethodCommand : Il2CppScheduleOne.Console.ConsoleCommand
        {
            private readonly CustomCommandAttribute _attr;
            private readonly MethodInfo _method;
            public MethodCommand(CustomCommandAttribute attr, MethodInfo method) { _attr = attr; _method = method; }
            public override string CommandWord => _attr.Name;
            public override string CommandDescription => _attr.Description;
            public override string ExampleUsage => _attr.Example;

            public override void Execute(Il2CppSystem.Collections.Generic.List<string> args)
            {
                var parameters = _method.GetParameters();
                object[] values = parameters.Length == 0 ? null : new object[] { string.Join(" ", args.ToArray()) };
                try { _method.Invoke(null, values); }
                catch (TargetInvocationException e) { MelonLogger.Error($"Command '{_attr.Name}' failed: {e.InnerException}"); }
            }
        }
    }
}

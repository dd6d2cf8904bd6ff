/*
 * Finds a separately installed Doom TV mod and drives its Doom runtime purely through reflection,
 * so the arcade cabinet needs no compile-time reference to that mod. TryResolve checks the mod
 * DLL, the WAD file and the native library on disk, then looks for the mod's assembly among those
 * already loaded and for its runtime type. IsReady only reports the outcome of that check, while
 * TryCreate also binds the runtime's members and creates an instance. The resulting Session is
 * expected to be started, then ticked once per frame (input first, then tick-and-capture), and
 * finally disposed.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MelonLoader.Utils;

namespace ScheduleIArcade.Services
{
    internal static class DoomCabinetModBridge
    {
        private const int FrameWidth = 640;
        private const int FrameHeight = 400;
        /// <summary>
        /// 640 × 400 × 4 = 1,024,000 bytes, four bytes per pixel; TryTick rejects any framebuffer
        /// whose length differs from this.
        /// </summary>
        private const int FrameBytes = FrameWidth * FrameHeight * 4;
        /// <summary>
        /// NonPublic is included so that internal or private members of the mod's runtime are found
        /// as well.
        /// </summary>
        private const BindingFlags InstanceFlags =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags StaticFlags =
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static bool IsReady(DoomCabinetEdition edition, out string detail)
        {
            return TryResolve(edition, out _, out _, out detail);
        }

        /// <summary>
        /// On every failure path session stays null and detail says why. Six members are required;
        /// LastError is optional and may be null.
        /// </summary>
        public static bool TryCreate(DoomCabinetEdition edition, out Session? session, out string detail)
        {
            session = null;
            if (!TryResolve(edition, out Assembly? assembly, out Type? runtimeType, out detail) ||
                assembly == null || runtimeType == null)
            {
                return false;
            }

            try
            {
                MethodInfo? start = runtimeType.GetMethod("Start", InstanceFlags, null, Type.EmptyTypes, null);
                MethodInfo? tick = runtimeType.GetMethod("TickAndCapture", InstanceFlags, null, Type.EmptyTypes, null);
                MethodInfo? dispose = runtimeType.GetMethod("Dispose", InstanceFlags, null, Type.EmptyTypes, null);
                PropertyInfo? frame = runtimeType.GetProperty("Frame", InstanceFlags);
                PropertyInfo? running = runtimeType.GetProperty("IsRunning", InstanceFlags);
                PropertyInfo? lastError = runtimeType.GetProperty("LastError", InstanceFlags);
                // The input updater is a static Update whose only parameter is the runtime type;
                // the same full type name is looked up for both editions.
                MethodInfo? updateInput = assembly.GetType("ScheduleIDoomTV.DoomInputService", false)
                    ?.GetMethod("Update", StaticFlags, null, new[] { runtimeType }, null);
                if (start == null || tick == null || dispose == null || frame == null ||
                    running == null || updateInput == null)
                {
                    detail = "The Doom TV mod version does not expose its compatible native runtime API.";
                    return false;
                }

                // Passing true allows a non-public parameterless constructor to be used.
                object? runtime = Activator.CreateInstance(runtimeType, true);
                if (runtime == null)
                {
                    detail = "The Doom TV runtime could not be created.";
                    return false;
                }

                session = new Session(edition, runtime, start, tick, dispose, frame, running, lastError,
                    updateInput);
                detail = edition == DoomCabinetEdition.DoomOne
                    ? "Doom 1 TV mod and WAD are ready."
                    : "Doom 2 TV mod and WAD are ready.";
                return true;
            }
            catch (Exception exception)
            {
                // Reflection or constructor exceptions are turned into a failure message instead
                // of propagating to the caller.
                detail = "Could not prepare the Doom TV runtime: " + exception.Message;
                return false;
            }
        }

        private static bool TryResolve(DoomCabinetEdition edition, out Assembly? assembly, out Type? runtimeType,
            out string detail)
        {
            string assemblyName;
            string dllName;
            string folderName;
            string wadName;
            // Any edition value other than DoomOne falls through to the Doom 2 file names and
            // folder.
            if (edition == DoomCabinetEdition.DoomOne)
            {
                dllName = "ScheduleIDoomTV.dll";
                assemblyName = "ScheduleIDoomTV";
                folderName = "SchedualDoomTv";
                wadName = "Doom1.WAD";
            }
            else
            {
                dllName = "ScheduleIDoom2TV.dll";
                assemblyName = "ScheduleIDoom2TV";
                folderName = "SchedualDoom2Tv";
                wadName = "Doom2.wad";
            }

            string modPath = Path.Combine(MelonEnvironment.ModsDirectory, dllName);
            // A DLL under 8192 bytes is reported as incomplete rather than loaded.
            if (!File.Exists(modPath) || new FileInfo(modPath).Length < 8192)
            {
                assembly = null;
                runtimeType = null;
                detail = dllName + " is missing or incomplete.";
                return false;
            }
            // Expected layout: Mods/<folder>/WAD/<wad name>, with the folder and WAD name chosen
            // by edition above.
            string wadPath = Path.Combine(MelonEnvironment.ModsDirectory, folderName, "WAD", wadName);
            if (!HasValidWadHeader(wadPath))
            {
                assembly = null;
                runtimeType = null;
                detail = "The required " + wadName + " is missing or is not a valid WAD file.";
                return false;
            }
            string nativePath = Path.Combine(MelonEnvironment.ModsDirectory, folderName, "Runtime",
                "doomgeneric_s1.dll");
            if (!File.Exists(nativePath) || new FileInfo(nativePath).Length < 4096)
            {
                assembly = null;
                runtimeType = null;
                detail = "The Doom native runtime is missing for " + wadName + ".";
                return false;
            }

            // Finding the file on disk is not enough; the assembly must already be loaded, matched
            // by simple name ignoring case, so this failure gets its own message.
            assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(candidate => string.Equals(candidate.GetName().Name, assemblyName,
                    StringComparison.OrdinalIgnoreCase));
            if (assembly == null)
            {
                runtimeType = null;
                detail = dllName + " exists but is not loaded by MelonLoader.";
                return false;
            }
            // Both editions expect the same full type name inside their own assembly.
            runtimeType = assembly.GetType("ScheduleIDoomTV.DoomNativeRuntime", false);
            if (runtimeType == null)
            {
                detail = dllName + " does not contain its expected Doom runtime.";
                return false;
            }
            detail = string.Empty;
            return true;
        }

        /// <summary>
        /// Accepts a file only if it exists, is at least 4096 bytes, and begins with the ASCII
        /// marker "IWAD" or "PWAD"; any I/O exception yields false.
        /// </summary>
        private static bool HasValidWadHeader(string path)
        {
            try
            {
                var file = new FileInfo(path);
                if (!file.Exists || file.Length < 4096) return false;
                using FileStream stream = File.OpenRead(path);
                var signature = new byte[4];
                // A short read (fewer than four bytes) counts as an invalid header.
                if (stream.Read(signature, 0, signature.Length) != signature.Length) return false;
                string marker = System.Text.Encoding.ASCII.GetString(signature);
                return marker == "IWAD" || marker == "PWAD";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Holds one runtime instance together with the reflected members bound to it; every call
        /// goes through Invoke or GetValue on that instance.
        /// </summary>
        internal sealed class Session : IDisposable
        {
            private readonly DoomCabinetEdition _edition;
            private readonly object _runtime;
            private readonly MethodInfo _start;
            private readonly MethodInfo _tickAndCapture;
            private readonly MethodInfo _dispose;
            private readonly PropertyInfo _frame;
            private readonly PropertyInfo _running;
            private readonly PropertyInfo? _lastError;
            private readonly MethodInfo _updateInput;
            private bool _disposed;

            internal Session(DoomCabinetEdition edition, object runtime, MethodInfo start, MethodInfo tickAndCapture,
                MethodInfo dispose, PropertyInfo frame, PropertyInfo running, PropertyInfo? lastError,
                MethodInfo updateInput)
            {
                _edition = edition;
                _runtime = runtime;
                _start = start;
                _tickAndCapture = tickAndCapture;
                _dispose = dispose;
                _frame = frame;
                _running = running;
                _lastError = lastError;
                _updateInput = updateInput;
            }

            public bool Start(out string detail)
            {
                try
                {
                    object? result = _start.Invoke(_runtime, null);
                    // A null or non-bool return counts as failure, and the runtime's own error
                    // text is used if available.
                    bool started = result is bool && (bool)result;
                    detail = started ? string.Empty : ReadRuntimeError();
                    return started;
                }
                catch (Exception exception)
                {
                    // GetBaseException unwraps the TargetInvocationException that Invoke throws,
                    // so the runtime's own message is shown.
                    detail = "The " + Name + " runtime could not start: " +
                        exception.GetBaseException().Message;
                    return false;
                }
            }

            /// <summary>
            /// Returning true with a null frame means the runtime is still running but produced no
            /// new frame this tick; returning false means it stopped or returned a bad framebuffer,
            /// and detail explains which.
            /// </summary>
            public bool TryTick(out byte[]? frame, out string detail)
            {
                frame = null;
                detail = string.Empty;
                try
                {
                    // Input is pushed before ticking so that the tick sees the current input
                    // state.
                    _updateInput.Invoke(null, new object[] { _runtime });
                    object? result = _tickAndCapture.Invoke(_runtime, null);
                    bool hasFrame = result is bool && (bool)result;
                    // Running is checked after the tick, so a runtime that stops during this tick
                    // reports its error even if it also captured a frame.
                    result = _running.GetValue(_runtime);
                    if (!(result is bool && (bool)result))
                    {
                        detail = ReadRuntimeError();
                        return false;
                    }
                    if (!hasFrame) return true;
                    // The frame is read only when the tick reported one, and it must be a byte
                    // array of exactly FrameBytes.
                    frame = _frame.GetValue(_runtime) as byte[];
                    if (frame == null || frame.Length != FrameBytes)
                    {
                        detail = Name + " returned an invalid framebuffer.";
                        return false;
                    }
                    return true;
                }
                catch (Exception exception)
                {
                    detail = Name + " stopped unexpectedly: " + exception.GetBaseException().Message;
                    return false;
                }
            }

            /// <summary>
            /// Safe to call repeatedly because the _disposed flag guards it; exceptions from the
            /// runtime's own Dispose are swallowed so teardown never throws.
            /// </summary>
            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                try { _dispose.Invoke(_runtime, null); }
                catch { }
            }

            private string Name => _edition == DoomCabinetEdition.DoomOne ? "Doom I" : "Doom II";
            /// <summary>
            /// Falls back to a generic message when LastError is absent, null or blank.
            /// </summary>
            private string ReadRuntimeError()
            {
                string? message = _lastError?.GetValue(_runtime)?.ToString();
                return !string.IsNullOrWhiteSpace(message) ? message! : Name + " did not return a frame.";
            }
        }
    }
}

/*
 * Downloads an image from a URL inside a MelonLoader coroutine and hands the decoded texture to a
 * callback. Only one request runs at a time, tracked by delayCoroutine, which every exit path
 * clears. A failed download or decode reports null to the callback and retries once. hasFailed
 * marks that the retry has happened and silences further logs and notifications until the next
 * LoadWebImage call.
 */
using CustomCommandsFramework;
using MelonLoader;
using MelonLoader.Utils;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace PhoneWallpaper
{
    internal static class RandomSpriteLoader
    {
        private static Coroutine? delayCoroutine;
        private static bool hasFailed;

        // Constant strings
        private const string DOWNLOADING_MESSAGE = "Attempting to download texture...";
        private const string POST = "</color></b>";

        /// <summary>
        /// A null callback throws. A call made while a request is pending is dropped without
        /// queuing, so its callback is never invoked.
        /// </summary>
        internal static void LoadWebImage(string url, Action<Texture>? onFinish, bool log)
        {
            if (onFinish == null)
                throw new ArgumentNullException(nameof(onFinish));

            if (delayCoroutine != null)
                return; // Already running, no need to start again

            // Cleared for each new request, so every call gets its own single retry and its
            // messages are shown again.
            hasFailed = false;
            delayCoroutine = (Coroutine)MelonCoroutines.Start(RequestImage(url, onFinish, log));
        }

        private static IEnumerator RequestImage(string url, Action<Texture>? onFinish, bool log)
        {
            string pre = $"<b>{Helper.GetModNameColored()}{Helper.GetNewLine()}";


            if (!Helper.HasInternet())
            {
                if (log)
                {
                    Logs.LogWarning($"Random image requested but no internet was detected.", 5f);
                    CustomNotification.ShowNotification($"{pre}<color=yellow>No internet detected!</color></b>", 0f, 5f);
                }
                // A frame later, so the reset follows LoadWebImage's assignment and the next request runs.
                yield return null;
                delayCoroutine = null;
                yield break;
            }

            LogResult(log, false, DOWNLOADING_MESSAGE, $"{pre}<color=#6400FF>{DOWNLOADING_MESSAGE}</color></b>");

            UnityWebRequest uwr = UnityWebRequest.Get(url);
            uwr.downloadHandler = new DownloadHandlerBuffer();
            yield return uwr.SendWebRequest();

            if (uwr.isNetworkError || uwr.isHttpError)
            {
                HandleError(log, $"Couldn't retrieve image data {uwr.error}.", $"{pre}<color=red>Failed to download texture.</color></b>", onFinish, url, uwr);
                yield break;
            }

            byte[] data = uwr.downloadHandler.data;
            // The 2x2 size is a placeholder; LoadImage replaces it with the decoded image's
            // dimensions.
            Texture2D resultTexture = new Texture2D(2, 2);

            if (!resultTexture.LoadImage(data))
            {
                HandleError(log, $"Failed to decode image data {uwr.error}.", $"{pre}<color=red>Failed to decode image.</color></b>", onFinish, url, uwr);
                yield break;
            }

            onFinish(resultTexture);
            uwr.Dispose();

            delayCoroutine = null;
        }

        private static void HandleError(bool log, string raw, string formatted, Action<Texture>? onFinish, string url, UnityWebRequest uwr)
        {
            LogResult(log, true, raw, formatted);
            // The callback sees null on each failed attempt, so one request can report null first
            // and a texture later if the retry succeeds.
            onFinish?.Invoke(null);

            uwr.Dispose();
            delayCoroutine = null;
            // delayCoroutine is cleared before the retry so that RetryHandleError can store the
            // new coroutine in it.
            RetryHandleError(url, onFinish, log);
        }

        private static void LogResult(bool log, bool error, string raw, string formatted)
        {
            // Once the retry is under way, hasFailed suppresses all info and error messages,
            // leaving only the retry warning.
            if (!log || hasFailed)
                return;

            if (!error)
            {
                Logs.LogInfo(raw, 5f);
                CustomNotification.ShowNotification(formatted, 0f, 1.5f);
                return;
            }

            Logs.LogError(raw, 5f);
            CustomNotification.ShowNotification(formatted, 0f, 1.5f);
        }

        private static void RetryHandleError(string url, Action<Texture>? onFinish, bool log)
        {
            // Example: the first failure finds hasFailed false, starts a second attempt and sets
            // it true; a second failure returns here, ending the request with null.
            if (hasFailed) return;

            Logs.LogWarning("Auto retrying to download texture...", 5f);
            delayCoroutine = (Coroutine)MelonCoroutines.Start(RequestImage(url, onFinish, log));
            hasFailed = true;
        }

        internal static void ShutDown()
        {
            // Stops a pending download; a request that already finished has left delayCoroutine
            // null, so nothing happens.
            if (delayCoroutine != null)
            {
                MelonCoroutines.Stop(delayCoroutine);
                delayCoroutine = null;
            }
        }
    }
}

/*
 * Runs time-based UI animations as jobs held in a shared list, with a dictionary indexing the
 * keyed ones. Start enqueues a job after cancelling any job under the same key, so a new alpha,
 * position, scale or colour tween on an object replaces the running one on that channel. Tick must
 * be called with each frame's delta time. It eases progress through Evaluate, passes it to the
 * job's step, and runs the completion action once progress reaches 1. CompleteAll jumps jobs to
 * their end, while Clear and Kill drop jobs without running their completions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TheRegulars.Phone
{
    /// <summary>
    /// Curves that Evaluate applies to linear progress t in 0..1.
    /// </summary>
    internal enum Ease
    {
        OutCubic,
        InCubic,
        InOutCubic,
        Linear,
    }

    // A tiny stateful animator keyed by target and channel. Lerps by time: a one-frame hitch
    // is a smaller animation step, never a skipped one. A job whose Alive check fails is
    // dropped without running its completion action.
    internal static class Tween
    {
        /// <summary>
        /// Separate channel numbers keep tweens on one object independent: a colour tween does not
        /// cancel an alpha tween on the same object.
        /// </summary>
        internal const int ChannelAlpha = 1;
        internal const int ChannelPosition = 2;
        internal const int ChannelScale = 3;
        internal const int ChannelColor = 4;
        internal const int ChannelSize = 5;
        internal const int ChannelCustom = 6;
        internal const int ChannelDelay = 7;
        internal const int ChannelFlash = 8;

        /// <summary>The channels a toast animates.</summary>
        internal static class Slot
        {
            internal const int Alpha = ChannelAlpha;
            internal const int Move = ChannelPosition;
        }

        /// <summary>
        /// Includes killed jobs until the next Tick removes them.
        /// </summary>
        internal static int Count => Jobs.Count;

        internal static long Key(UnityEngine.Object target, int channel)
        {
            // The instance ID goes in the upper bits and the channel in the low 8; ID 5 with
            // ChannelPosition 2 gives (5 << 8) | 2 = 1282. Start and RemoveAt treat key 0 as
            // unkeyed.
            return ((long)target.GetInstanceID() << 8) | (uint)(channel & 0xff);
        }

        internal static void Tick(float dt)
        {
            if (Jobs.Count == 0)
            {
                return;
            }

            // Walks backwards so RemoveAt does not shift unvisited jobs. Jobs added by callbacks
            // during the loop land past i and first run on the next Tick.
            for (var i = Jobs.Count - 1; i >= 0; i--)
            {
                // A step or completion callback can call Clear, shrinking the list below the
                // current index.
                if (i >= Jobs.Count)
                {
                    continue;
                }

                var job = Jobs[i];
                if (job.Finished)
                {
                    // Killed jobs are removed here without their Done running.
                    RemoveAt(i, job);
                    continue;
                }

                if (!IsAlive(job))
                {
                    job.Finished = true;
                    RemoveAt(i, job);
                    continue;
                }

                // Elapsed includes the delay, so progress starts only once the delay has passed;
                // with delay 0.1, duration 0.2 and elapsed 0.2, t = 0.5.
                job.Elapsed += dt;
                if (job.Elapsed < job.Delay)
                {
                    continue;
                }

                // Zero duration jumps straight to the end, which is how Delay jobs fire.
                var t = job.Duration <= 0f ? 1f : Mathf.Clamp01((job.Elapsed - job.Delay) / job.Duration);
                Apply(job, t);
                if (t >= 1f)
                {
                    // A job that reaches t = 1 gets its Done here even if its step just threw. One
                    // that threw earlier is removed on the next Tick without Done.
                    job.Finished = true;
                    // Removed before Done runs, so a Done that starts a new job on the same key
                    // registers it in Keyed without this removal touching it.
                    RemoveAt(i, job);
                    Finish(job);
                }
            }
        }

        internal static void CompleteAll()
        {
            // Done callbacks may start new jobs, so the list is drained repeatedly, up to 8
            // passes; anything still queued after that is discarded unrun. Each pass snapshots and
            // clears first, so callbacks add to a fresh list.
            for (var pass = 0; pass < 8 && Jobs.Count > 0; pass++)
            {
                var snapshot = Jobs.ToArray();
                Jobs.Clear();
                Keyed.Clear();
                for (var i = 0; i < snapshot.Length; i++)
                {
                    var job = snapshot[i];
                    if (job.Finished)
                    {
                        continue;
                    }

                    job.Finished = true;
                    // Jobs whose target is gone are marked finished but neither stepped nor
                    // completed.
                    if (!IsAlive(job))
                    {
                        continue;
                    }

                    // Steps to the final eased value and then runs Done, as a normal end in Tick
                    // would.
                    Apply(job, 1f);
                    Finish(job);
                }
            }

            Jobs.Clear();
            Keyed.Clear();
        }

        internal static void Clear()
        {
            // Drops every job without applying final values or running Done.
            Jobs.Clear();
            Keyed.Clear();
        }

        internal static void Kill(long key)
        {
            if (Keyed.TryGetValue(key, out var job))
            {
                // Only marks the job; it stays in the list until the next Tick removes it, and its
                // Done never runs.
                job.Finished = true;
                Keyed.Remove(key);
            }
        }

        internal static bool IsRunning(long key)
        {
            return Keyed.TryGetValue(key, out var job) && !job.Finished;
        }

        internal static void Start(long key, float duration, Ease ease, Action<float> step,
            Func<bool> alive, Action done = null, float delay = 0f)
        {
            // Key 0 opts out of replacement and tracking, so such jobs cannot be killed or
            // queried.
            if (key != 0)
            {
                Kill(key);
            }

            // Negative delay and duration are clamped to 0.
            var job = new Job
            {
                Key = key,
                Delay = Mathf.Max(0f, delay),
                Duration = Mathf.Max(0f, duration),
                Ease = ease,
                Step = step,
                Alive = alive,
                Done = done,
            };
            Jobs.Add(job);
            if (key != 0)
            {
                Keyed[key] = job;
            }
        }

        internal static void Alpha(CanvasGroup group, float to, float duration,
            Ease ease = Ease.OutCubic, Action done = null)
        {
            if (Ui.Dead(group))
            {
                return;
            }

            // The start value is read now, so retargeting mid-animation continues from wherever
            // the alpha currently is.
            var from = group.alpha;
            Start(Key(group, ChannelAlpha), duration, ease,
                t => group.alpha = Mathf.LerpUnclamped(from, to, t),
                () => !Ui.Dead(group),
                done,
                0f);
        }

        internal static void Position(RectTransform rect, Vector2 to, float duration,
            Ease ease = Ease.OutCubic, Action done = null)
        {
            if (Ui.Dead(rect))
            {
                return;
            }

            var from = rect.anchoredPosition;
            Start(Key(rect, ChannelPosition), duration, ease,
                t => rect.anchoredPosition = Vector2.LerpUnclamped(from, to, t),
                () => !Ui.Dead(rect),
                done,
                0f);
        }

        internal static void Scale(Transform target, float to, float duration,
            Ease ease = Ease.OutCubic, Action done = null)
        {
            if (Ui.Dead(target))
            {
                return;
            }

            // Only the x scale is read as the start; the step writes x and y equally and resets z
            // to 1.
            var from = target.localScale.x;
            Start(Key(target, ChannelScale), duration, ease,
                t =>
                {
                    var value = Mathf.LerpUnclamped(from, to, t);
                    target.localScale = new Vector3(value, value, 1f);
                },
                () => !Ui.Dead(target),
                done,
                0f);
        }

        internal static void Color(Graphic graphic, UnityEngine.Color to, float duration,
            Ease ease = Ease.OutCubic, Action done = null)
        {
            if (Ui.Dead(graphic))
            {
                return;
            }

            var from = graphic.color;
            Start(Key(graphic, ChannelColor), duration, ease,
                t => graphic.color = UnityEngine.Color.LerpUnclamped(from, to, t),
                () => !Ui.Dead(graphic),
                done,
                0f);
        }

        internal static void Flash(Graphic graphic, UnityEngine.Color flash, UnityEngine.Color settle, float duration = Theme.Flash)
        {
            if (Ui.Dead(graphic))
            {
                return;
            }

            // Snaps to the flash colour; InCubic then keeps it near that colour for most of the
            // duration and drops to settle at the end. It shares ChannelColor with Color, so each
            // replaces the other.
            graphic.color = flash;
            Start(Key(graphic, ChannelColor), duration, Ease.InCubic,
                t => graphic.color = UnityEngine.Color.LerpUnclamped(flash, settle, t),
                () => !Ui.Dead(graphic),
                null,
                0f);
        }

        internal static void Delay(long key, float seconds, Action action, Func<bool> alive = null)
        {
            // With no step and zero duration, once seconds have elapsed t is 1 and only the action
            // runs. A null alive counts as always alive, and with key 0 the delay cannot be
            // killed.
            Start(key, 0f, Ease.Linear, null, alive, action, seconds);
        }

        private static void Apply(Job job, float t)
        {
            if (job.Step == null)
            {
                return;
            }

            try
            {
                // The step receives the eased value, not the raw time fraction.
                job.Step(Evaluate(job.Ease, t));
            }
            catch (Exception exception)
            {
                // A throwing step ends the job and is logged rather than propagated.
                job.Finished = true;
                AppLog.Error("tween.step", exception);
            }
        }

        private static void Finish(Job job)
        {
            if (job.Done == null)
            {
                return;
            }

            try
            {
                job.Done();
            }
            catch (Exception exception)
            {
                // Errors are logged, so one bad callback does not stop the rest of Tick.
                AppLog.Error("tween.done", exception);
            }
        }

        private static bool IsAlive(Job job)
        {
            if (job.Alive == null)
            {
                return true;
            }

            try
            {
                return job.Alive();
            }
            catch
            {
                // An Alive check that throws counts as dead.
                return false;
            }
        }

        private static void RemoveAt(int index, Job job)
        {
            Jobs.RemoveAt(index);
            // Removes the index entry only if it still points to this job, since a newer job may
            // have taken the key.
            if (job.Key != 0 && Keyed.TryGetValue(job.Key, out var current) && ReferenceEquals(current, job))
            {
                Keyed.Remove(job.Key);
            }
        }

        internal static float Evaluate(Ease ease, float t)
        {
            switch (ease)
            {
                case Ease.OutCubic:
                {
                    // OutCubic: t 0.5 gives 1 − 0.5³ = 0.875, a fast start and slow finish.
                    var f = 1f - t;
                    return 1f - f * f * f;
                }
                case Ease.InCubic:
                    // InCubic: t 0.5 gives 0.125.
                    return t * t * t;
                case Ease.InOutCubic:
                {
                    // First half is 4t³ (0.25 gives 0.0625); the second half is mirrored, so t
                    // 0.75 gives f 0.5 and 1 − 0.125/2 = 0.9375. Both halves give 0.5 at t 0.5.
                    if (t < 0.5f)
                    {
                        return 4f * t * t * t;
                    }

                    var f = -2f * t + 2f;
                    return 1f - f * f * f / 2f;
                }
                default:
                    // Linear and any unlisted value pass t through unchanged.
                    return t;
            }
        }

        /// <summary>
        /// Jobs sets the Tick order; Keyed maps each key to its most recently started job.
        /// </summary>
        private static readonly List<Job> Jobs = new List<Job>(32);
        private static readonly Dictionary<long, Job> Keyed = new Dictionary<long, Job>();

        /// <summary>
        /// Mutable per-animation record, referenced from both Jobs and Keyed.
        /// </summary>
        private sealed class Job
        {
            internal long Key;
            internal float Delay;
            internal float Duration;
            /// <summary>
            /// Seconds accumulated by Tick since Start, including the delay.
            /// </summary>
            internal float Elapsed;
            internal Ease Ease;
            internal Action<float> Step;
            internal Func<bool> Alive;
            internal Action Done;
            /// <summary>
            /// Set on completion, Kill, a dead target or a throwing step; Tick removes finished
            /// jobs and CompleteAll skips them.
            /// </summary>
            internal bool Finished;
        }
    }
}

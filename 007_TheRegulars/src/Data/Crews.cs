using System;
using System.Collections.Generic;

namespace TheRegulars.Data
{
    /// <summary>
    /// The stable crew identifiers plus a snapshot of where each crew stands in the current save.
    /// </summary>
    public static class Crews
    {
        /// <summary>Every crew, stock order.</summary>
        public static IReadOnlyList<CrewInfo> All => _all;

        /// <summary>The latest snapshot. Never null; empty until one is set.</summary>
        public static Snapshot Now => _now;

        /// <summary>Where any crew stands changed.</summary>
        public static event Action Changed;

        /// <summary>The crew with this id, or null, under any letter case.</summary>
        public static CrewInfo Get(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            // Copied to a local, so a SetAll during the loop cannot swap the list midway.
            var all = _all;
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                // Null entries are passed over. The first match in stock order wins.
                if (c != null && string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return c;
                }
            }

            return null;
        }

        internal static void SetAll(IReadOnlyList<CrewInfo> all)
        {
            // Null becomes an empty list, so All is never null.
            _all = all ?? Array.Empty<CrewInfo>();
        }

        internal static void SetNow(Snapshot snapshot)
        {
            // Null becomes Snapshot.Empty, which keeps Now non-null.
            _now = snapshot ?? Snapshot.Empty;
        }

        internal static void RaiseChanged()
        {
            Guard.RaiseEach("Crews.Changed", Changed, of => ((Action)of)());
        }

        private static IReadOnlyList<CrewInfo> _all = Array.Empty<CrewInfo>();
        /// <summary>
        /// Initial values, so All and Now are usable before the first set.
        /// </summary>
        private static Snapshot _now = Snapshot.Empty;
    }

    /// <summary>An effect as the game has it: id, name, tier and label colour. Read-only.</summary>
    public sealed class EffectInfo
    {
        public string Id;
        public string Name;
        public int Tier;
        public UnityEngine.Color LabelColor;
    }

    /// <summary>One member of a crew. Read-only.</summary>
    public sealed class MemberInfo
    {
        public string NpcId;
        public string FullName;
        public bool IsLeader;
    }
}

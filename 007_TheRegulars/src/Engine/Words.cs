/*
 * Turns drug kinds and counts into player-facing words. Drug names one kind, DrugList joins
 * several into a phrase, and Count pairs a number with its singular or plural.
 */
using System.Collections.Generic;
using TheRegulars.Data;

namespace TheRegulars.Engine
{
    /// <summary>
    /// Words for player-facing messages: drug names, drug lists and counts with the right plural.
    /// </summary>
    internal static class Words
    {
        public static string Drug(DrugKind kind)
        {
            switch (kind)
            {
                case DrugKind.Weed: return "weed";
                case DrugKind.Meth: return "meth";
                case DrugKind.Cocaine: return "coke";
                case DrugKind.Mdma: return "MDMA";
                case DrugKind.Shrooms: return "shrooms";
                case DrugKind.Heroin: return "heroin";
                // Any kind without a word of its own above reads as its enum name in lower case.
                default: return kind.ToString().ToLowerInvariant();
            }
        }

        public static string DrugList(IReadOnlyList<DrugKind> drugs)
        {
            if (drugs == null || drugs.Count == 0)
            {
                return string.Empty;
            }

            if (drugs.Count == 1)
            {
                return Drug(drugs[0]);
            }

            var names = new List<string>();
            // Every drug but the last is joined with commas, and the last follows "or", so [Weed,
            // Meth, Cocaine] gives "weed, meth or coke".
            for (int i = 0; i < drugs.Count - 1; i++)
            {
                names.Add(Drug(drugs[i]));
            }

            return string.Join(", ", names) + " or " + Drug(drugs[drugs.Count - 1]);
        }

        public static string Count(int n, string singular, string plural = null)
        {
            // The plural defaults to singular plus "s" and is used for every n but 1, including 0
            // and negatives, so Count(0, "sleep") gives "0 sleeps".
            return n + " " + (n == 1 ? singular : plural ?? singular + "s");
        }
    }
}

using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using MelonLoader;
using TheRegulars.Data;
using UnityEngine;

namespace TheRegulars.Services
{
    /// <summary>
    /// A discovered product scored against a crew's wants: how many wanted effects it carries,
    /// the resulting demand multiplier and the estimated price per unit.
    /// </summary>
    public sealed class ProductMatch
    {
        public string ProductId;
        public string Name;
        public DrugKind Drug;
        public int Matches;             // Effects this product satisfies.
        /// <summary>
        /// Two matches give 1 + 0.4 * 2 = 1.8.
        /// </summary>
        public float Multiplier;        // 1 + 0.4 * Matches.
        /// <summary>
        /// A MarketValue of 35 with two matches gives 35 * 1.8 = 63.
        /// </summary>
        public int EstPricePerUnit;     // MarketValue * Multiplier, rounded away from zero.
        /// <summary>
        /// Products whose drug is not wanted never become candidates, so nothing rejected is
        /// returned.
        /// </summary>
        public bool Accepted;           // Always true as returned by BestFor.
    }

    public static class Products
    {
        /// <summary>Internal scored-and-sorted candidate; kept private so the public surface is just ProductMatch.</summary>
        private sealed class Candidate
        {
            public string Id;
            public string Name;
            public DrugKind Drug;
            public List<string> MatchedIds;
            public float Multiplier;
            public int EstPricePerUnit;
        }

        /// <summary>
        /// Best discovered products for a crew's wants: drug in the crew's wanted drugs, sorted by
        /// multiplier and then estimated price, both descending. A max of zero or less returns
        /// all of them; an unknown id returns nothing.
        /// </summary>
        public static IReadOnlyList<ProductMatch> BestFor(string crewId, int max)
        {
            try
            {
                var crew = ResolveCrew(crewId);
                // A null, empty or unknown id gives an empty list.
                if (crew == null) return System.Array.Empty<ProductMatch>();

                var candidates = BuildCandidates(crew);
                SortCandidates(candidates);

                // A max of 3 with 10 candidates takes 3; a max of 0 takes all 10.
                int take = max > 0 ? System.Math.Min(max, candidates.Count) : candidates.Count;
                var result = new List<ProductMatch>(take);
                for (int i = 0; i < take; i++)
                {
                    var c = candidates[i];
                    result.Add(new ProductMatch
                    {
                        ProductId = c.Id,
                        Name = c.Name,
                        Drug = c.Drug,
                        Matches = c.MatchedIds.Count,
                        Multiplier = c.Multiplier,
                        EstPricePerUnit = c.EstPricePerUnit,
                        Accepted = true,
                    });
                }
                return result;
            }
            catch (System.Exception ex)
            {
                MelonLogger.Warning("[TheRegulars] Products.BestFor threw: " + ex.Message);
                return System.Array.Empty<ProductMatch>();
            }
        }

        /// <summary>True if at least one discovered catalog product would satisfy this crew's drug wants (or if the crew has none).</summary>
        public static bool CanServe(string crewId)
        {
            try
            {
                var crew = ResolveCrew(crewId);
                // No crew or no wanted drugs counts as servable, while BestFor returns nothing for
                // a crew without wanted drugs.
                if (crew == null || crew.Drugs == null || crew.Drugs.Count == 0) return true;

                var wantedDrugs = new HashSet<DrugKind>(crew.Drugs);
                foreach (var def in DiscoveredProductDefinitions())
                {
                    if (TryDrugKind(def, out DrugKind drug) && wantedDrugs.Contains(drug))
                        return true;
                }
                return false;
            }
            catch (System.Exception ex)
            {
                MelonLogger.Warning("[TheRegulars] Products.CanServe threw: " + ex.Message);
                // An exception also counts as servable.
                return true;
            }
        }

        /// <summary>Effect ids of c.Effects satisfied by the best-scoring catalog product for this crew, in the crew's own order. Ids only - no product names.</summary>
        public static IReadOnlyList<string> MatchingEffectIds(string crewId)
        {
            try
            {
                var crew = ResolveCrew(crewId);
                // With no wanted effects, no product is scanned.
                if (crew == null || crew.Effects == null || crew.Effects.Count == 0) return System.Array.Empty<string>();

                var candidates = BuildCandidates(crew);
                if (candidates.Count == 0) return System.Array.Empty<string>();

                SortCandidates(candidates);
                var best = candidates[0];
                // Among candidates with equal multiplier and price, which one is first is not
                // fixed, since List.Sort is not stable.
                if (best.MatchedIds.Count == 0) return System.Array.Empty<string>();

                // Preserve the crew's own order in the output, and only echo back ids the crew genuinely asked for.
                var matchedSet = new HashSet<string>(best.MatchedIds, System.StringComparer.OrdinalIgnoreCase);
                var ordered = new List<string>();
                foreach (var e in crew.Effects)
                {
                    if (e != null && !string.IsNullOrEmpty(e.Id) && matchedSet.Contains(e.Id))
                        ordered.Add(e.Id);
                }
                return ordered;
            }
            catch (System.Exception ex)
            {
                MelonLogger.Warning("[TheRegulars] Products.MatchingEffectIds threw: " + ex.Message);
                return System.Array.Empty<string>();
            }
        }

        // --------------------------------------------------------------- // helpers //

        private static CrewInfo ResolveCrew(string crewId)
        {
            return string.IsNullOrEmpty(crewId) ? null : Crews.Get(crewId);
        }

        /// <summary>
        /// Score every discovered catalog product against this crew. A product is a candidate
        /// only when its drug wants are satisfied; matched effects are whichever of its
        /// effect ids the crew also wants.
        /// </summary>
        private static List<Candidate> BuildCandidates(CrewInfo crew)
        {
            var wantedEffects = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            if (crew.Effects != null)
            {
                foreach (var e in crew.Effects)
                    if (e != null && !string.IsNullOrEmpty(e.Id)) wantedEffects.Add(e.Id);
            }

            // A null drug list means no product qualifies.
            var wantedDrugs = crew.Drugs != null ? new HashSet<DrugKind>(crew.Drugs) : new HashSet<DrugKind>();

            var candidates = new List<Candidate>();
            foreach (var def in DiscoveredProductDefinitions())
            {
                // A product whose drug type cannot be read is skipped.
                if (!TryDrugKind(def, out DrugKind drug)) continue;
                if (!wantedDrugs.Contains(drug)) continue;

                // Keep the product's effect ids that the crew wants.
                var matched = new List<string>();
                var baseEffects = def.Properties;
                if (baseEffects != null)
                {
                    var it = baseEffects.GetEnumerator();
                    while (it.MoveNext())
                    {
                        var effect = it.Current;
                        // The second test catches a destroyed Unity object that is not null in C#.
                        if (effect == null || !effect) continue;
                        string effectId = effect.ID;
                        if (string.IsNullOrEmpty(effectId)) continue;
                        if (wantedEffects.Contains(effectId)) matched.Add(effectId);
                    }
                }

                // Each matched effect adds 0.4 to the multiplier.
                float mult = 1f + 0.4f * matched.Count;
                // MarketValue 25 with one match: 25 * 1.4 = 35.
                int estPrice = (int)System.Math.Round(def.MarketValue * mult, System.MidpointRounding.AwayFromZero);

                candidates.Add(new Candidate
                {
                    Id = def.ID,
                    Name = def.Name,
                    Drug = drug,
                    MatchedIds = matched,
                    Multiplier = mult,
                    EstPricePerUnit = estPrice,
                });
            }
            return candidates;
        }

        /// <summary>Multiplier DESC, then EstPricePerUnit DESC.</summary>
        private static void SortCandidates(List<Candidate> candidates)
        {
            candidates.Sort((a, b) =>
            {
                // Comparing b to a gives descending order.
                int byMult = b.Multiplier.CompareTo(a.Multiplier);
                if (byMult != 0) return byMult;
                return b.EstPricePerUnit.CompareTo(a.EstPricePerUnit);
            });
        }

        private static bool TryDrugKind(ProductDefinition def, out DrugKind drug)
        {
            // Placeholder value; only meaningful when true is returned.
            drug = DrugKind.Weed;
            if (def == null || !def) return false;
            // Any exception while reading DrugType counts as no drug kind.
            try { drug = (DrugKind)def.DrugType; return true; }
            catch { return false; }
        }

        private static List<ProductDefinition> DiscoveredProductDefinitions()
        {
            var list = new List<ProductDefinition>();
            ProductManager pm = NetworkSingleton<ProductManager>.Instance;
            // Outside a loaded game there is no manager, so every caller sees no discovered
            // products.
            if (pm == null || !pm) return list;

            // The list is read through a static member; the instance check above only gates the
            // read.
            var discovered = ProductManager.DiscoveredProducts;
            if (discovered == null) return list;

            foreach (var def in discovered)
            {
                // Copies into a managed list and drops null or destroyed definitions.
                if (def != null && def) list.Add(def);
            }
            return list;
        }
    }
}

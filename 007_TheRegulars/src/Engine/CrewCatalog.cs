/*
 * Turns the game's SpecialCustomerData assets into CrewInfo records and hands them to Crews.SetAll
 * on each Rebuild. Crew ids are trimmed and lowercased, and Canonical maps any id onto that form
 * so other code can compare ids ordinally. Verb reads a group's authored incoming message at call
 * time to choose "is" or "are" for the text the engine builds.
 */
using Il2CppScheduleOne.SpecialCustomers;
using Il2CppScheduleOne.NPCs.Framework;
using Il2CppScheduleOne.Product;
using TheRegulars.Data;
using UnityEngine;
using Il2CppInterop.Runtime;

namespace TheRegulars.Engine
{
    // Builds mod-owned crew metadata from Schedule One's own group assets and keeps the game's ID
    // as the join key. Icons are resolved at presentation time, so the game's sprites can still
    // arrive after the catalog and quest strings are already in place.
    internal static class CrewCatalog
    {
        public static int Rebuild(SpecialCustomerManager mgr)
        {
            var crews = new System.Collections.Generic.List<CrewInfo>();
            // Groups whose Build returns null (no GroupId) are skipped, so the returned count can
            // be lower than the number of game groups.
            foreach (SpecialCustomerData data in GameRefs.Groups(mgr))
            {
                CrewInfo info = Build(data);
                if (info != null) crews.Add(info);
            }
            Crews.SetAll(crews.ToArray());
            return crews.Count;
        }

        public static string Canonical(string id)
        {
            if (string.IsNullOrEmpty(id)) return string.Empty;
            CrewInfo info = Crews.Get(id);
            // A known crew returns its catalog Id; an unknown one is trimmed and lowercased
            // anyway, e.g. " Foo " becomes "foo", and null or empty becomes the empty string.
            return info != null ? info.Id : id.Trim().ToLowerInvariant();
        }

        public static string Verb(SpecialCustomerManager mgr, string crewId)
        {
            // The incoming text is authored per group. This identifies the grammar rather than the
            // wording we want to present: singular gangs say "is", plural ones "are".
            try
            {
                SpecialCustomerData data = GameRefs.GroupIgnoreCase(mgr, crewId);
                string message = data != null ? data.IncomingMessage : null;
                // A message containing a closing brace followed by " is " counts as singular; a
                // missing group, an empty message or any exception gives "are".
                if (!string.IsNullOrEmpty(message) && message.IndexOf("} is ", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return "is";
            }
            catch { }
            return "are";
        }

        private static CrewInfo Build(SpecialCustomerData data)
        {
            string id = data.GroupId;
            if (string.IsNullOrEmpty(id)) return null;

            // The Id is trimmed and lowercased so differently cased game ids produce the same Id;
            // Name falls back to the raw id when the group has no name.
            var crew = new CrewInfo {
                Id = id.Trim().ToLowerInvariant(),
                Name = string.IsNullOrEmpty(data.GroupName) ? id : data.GroupName,
                Color = data.GroupUIColor,
                BaseBuy = data.BaseBuyQuantity,
                BuyPerRank = data.AdditionalBuyQuantityPerRank,
                MaxBuy = data.MaxBuyQuantity
            };
            // Leader stays null when the leader container has no usable NPC data, unlike members,
            // which are simply left out of the array.
            crew.Leader = Member(data.Leader, true);

            var members = new System.Collections.Generic.List<MemberInfo>();
            Il2CppSystem.Collections.Generic.List<SpecialCustomerData.NPCContainer> customers = data.Customers;
            if (customers != null)
            {
                for (int i = 0; i < customers.Count; i++)
                {
                    MemberInfo member = Member(customers[i], false);
                    if (member != null) members.Add(member);
                }
            }
            crew.Members = members.ToArray();

            var drugs = new System.Collections.Generic.List<DrugKind>();
            Il2CppSystem.Collections.Generic.List<EDrugType> preferences = data.DrugPreference;
            if (preferences != null)
            {
                for (int i = 0; i < preferences.Count; i++)
                {
                    int raw = (int)preferences[i];
                    // Kept only when the game's drug enum value is also a defined DrugKind value,
                    // so unknown game drug types are dropped rather than cast to an undefined
                    // enum.
                    if (System.Enum.IsDefined(typeof(DrugKind), raw)) drugs.Add((DrugKind)raw);
                }
            }
            crew.Drugs = drugs.ToArray();

            var effects = new System.Collections.Generic.List<EffectInfo>();
            Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Effects.Effect> gameEffects = data.Effects;
            if (gameEffects != null)
            {
                for (int i = 0; i < gameEffects.Count; i++)
                {
                    Il2CppScheduleOne.Effects.Effect effect = gameEffects[i];
                    // Destroyed effects or ones without an ID are skipped; a missing display name
                    // falls back to the ID.
                    if (!GameRefs.Alive(effect) || string.IsNullOrEmpty(effect.ID)) continue;
                    effects.Add(new EffectInfo {
                        Id = effect.ID,
                        Name = string.IsNullOrEmpty(effect.Name) ? effect.ID : effect.Name,
                        Tier = effect.Tier,
                        LabelColor = effect.LabelColor
                    });
                }
            }
            crew.Effects = effects.ToArray();
            return crew;
        }

        private static MemberInfo Member(SpecialCustomerData.NPCContainer container, bool leader)
        {
            if (container == null) return null;
            BaseNPCDataObject data = container.Data;
            if (!GameRefs.Alive(data)) return null;
            // A null from GetOriginalData makes basic null through ?., so the member is dropped.
            BasicInfo basic = data.GetOriginalData()?.BasicInfo;
            if (basic == null || string.IsNullOrEmpty(basic.ID)) return null;
            // FullName falls back to the NPC ID when empty.
            string full = basic.FullName;
            return new MemberInfo {
                NpcId = basic.ID,
                FullName = string.IsNullOrEmpty(full) ? basic.ID : full,
                IsLeader = leader
            };
        }
    }
}

/*
 * Turns a killed creature, a tree prefab name or a fish name into a base experience amount, using
 * case-insensitive tables with fallback rules. Kills use an exact prefab match and otherwise a
 * band chosen from maximum health. Trees use the longest table key contained in the name. Fish use
 * an exact key and otherwise keyword groups.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LogicalExperience
{
    internal static class XpData
    {
        // Base kill XP table. Falls back to bands by max health.
        private static readonly Dictionary<string, float> KillXpByPrefab = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
        {
            { "Greyling", 0.2f }, { "Neck", 0.2f }, { "Boar", 0.2f }, { "Deer", 0.2f },
            { "Eikthyr", 5f }, { "Greydwarf", 0.4f }, { "Greydwarf_Elite", 0.8f }, { "Greydwarf_Shaman", 0.8f },
            { "Skeleton", 0.8f }, { "Skeleton_Poison", 1f }, { "Troll", 2f }, { "Ghost", 1f }, { "TheElder", 10f },
            { "Draugr", 1f }, { "Draugr_Elite", 1.5f }, { "Draugr_Ranged", 1f }, { "Blob", 1f }, { "BlobElite", 2f },
            { "Abomination", 3f }, { "Wraith", 2f }, { "Surtling", 1.5f }, { "Writhan", 2f }, { "Bonemass", 15f },
            { "Wolf", 1.5f }, { "Fenring", 2f }, { "Cultist", 2f }, { "Drake", 1.5f }, { "Hatchling", 1.5f },
            { "StoneGolem", 3f }, { "Ulv", 1f }, { "Moder", 20f }, { "Goblin", 1.5f }, { "GoblinBrute", 3f },
            { "GoblinShaman", 3f }, { "Lox", 3f }, { "Deathsquito", 1.5f }, { "Growth", 2f }, { "Yagluth", 25f },
            { "Seeker", 2f }, { "SeekerBrood", 1f }, { "SeekerBrute", 3f }, { "Gjall", 4f }, { "Tick", 1f },
            { "Dverger", 4f }, { "DvergerMage", 4f }, { "TheQueen", 30f }, { "Charred_Melee", 3f }, { "Charred_Archer", 2.5f },
            { "Charred_Mage", 4f }, { "Charred_Twitcher", 2f }, { "Asksvin", 3f }, { "Morgen", 5f }, { "FallenValkyrie", 5f },
            { "Fader", 40f }, { "Gammeltroll", 8f }, { "Hexen", 5f }, { "Barka", 7f }, { "Elaking", 3f }, { "EyelessOne", 5f },
            { "Krigen", 4f }, { "KallFimbulbringer", 50f }, { "Kall", 50f }
        };

        /// <summary>
        /// Keys are matched as substrings of the prefab name, not as exact names, so a key applies
        /// to any prefab that contains it.
        /// </summary>
        private static readonly Dictionary<string, float> TreeXp = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
        {
            { "Beech", 0f }, { "Birch", 1f }, { "Fir", 0.5f }, { "Oak", 1.5f }, { "Pine", 1f }, { "Ancient", 2f }, { "Yggdrasil", 3f }, { "Ashwood", 3f }, { "Blackwood", 3f }, { "Scorched", 3f }
        };

        /// <summary>
        /// Exact keys only, so fish names not listed here fall through to the keyword rules in
        /// GetFishRarity.
        /// </summary>
        private static readonly Dictionary<string, float> FishBonus = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
        {
            { "Fish1", 0.5f }, { "Fish2", 0.5f }, { "Fish3", 1f }, { "Fish4", 1f }, { "Fish5", 1.5f }, { "Fish6", 2f },
            { "Fish7", 2.5f }, { "Fish8", 2.5f }, { "Fish9", 3f }, { "Fish10", 3f }, { "Fish12", 3f }
        };

        public static float GetKillBaseXp(Character character)
        {
            // A null character still earns 0.5, the same as the 31–80 health band.
            if (character == null) return 0.5f;

            string prefab = character.gameObject.name;
            // Unity names spawned instances with a "(Clone)" suffix, which is cut off before
            // lookup. For example, "Troll(Clone)" becomes "Troll" and returns 2. Testing clone > 0
            // leaves a name that is only "(Clone)" unchanged.
            int clone = prefab.IndexOf("(Clone)", StringComparison.Ordinal);
            if (clone > 0) prefab = prefab.Substring(0, clone);

            float xp;
            if (KillXpByPrefab.TryGetValue(prefab, out xp))
                return xp;

            // Each band is an inclusive upper bound: 80 health gives 0.5, 81 gives 1, 500 gives 2,
            // and anything above 5000 gives 15.
            float hp = character.GetMaxHealth();
            if (hp <= 30f) return 0.2f;
            if (hp <= 80f) return 0.5f;
            if (hp <= 200f) return 1f;
            if (hp <= 500f) return 2f;
            if (hp <= 1000f) return 4f;
            if (hp <= 2000f) return 6f;
            if (hp <= 5000f) return 8f;
            return 15f;
        }

        public static float GetTreeXp(string treePrefabName)
        {
            if (string.IsNullOrEmpty(treePrefabName)) return 0f;
            // Longest key match wins.
            float xp = 0f;
            int bestKeyLen = -1;
            foreach (var kv in TreeXp)
            {
                // Longer keys replace shorter ones. A name containing both "Oak" and "Ancient"
                // ends with Ancient (7 characters over 3) and returns 2. Among keys of equal
                // length, the first one met during enumeration is kept.
                if (treePrefabName.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0 && kv.Key.Length > bestKeyLen)
                {
                    bestKeyLen = kv.Key.Length;
                    xp = kv.Value;
                }
            }
            // bestKeyLen stays -1 when no key occurs, which returns 0. A Beech match also returns
            // 0.
            return bestKeyLen >= 0 ? xp : 0f;
        }

        public static float GetFishRarity(string fishName)
        {
            // A null or empty name gets 0.5, less than the 1 given to unrecognised names.
            if (string.IsNullOrEmpty(fishName)) return 0.5f;

            if (FishBonus.TryGetValue(fishName, out float known))
                return known;

            // The groups are checked in order, so a name with words from both, such as "deep
            // tuna", returns 3.
            string lower = fishName.ToLowerInvariant();
            if (lower.Contains("troll") || lower.Contains("serpent") || lower.Contains("giant")
                || lower.Contains("deep") || lower.Contains("north") || lower.Contains("blood")) return 3f;
            if (lower.Contains("tuna") || lower.Contains("swordfish") || lower.Contains("coral")) return 2f;
            return 1f;
        }
    }
}

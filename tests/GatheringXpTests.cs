/*
 * Checks gathering XP: tree and log strikes, pickaxe strikes scaled by tool tier, crafting by
 * station, and fish pickups by rarity. It also calls the lookup tables in XpData directly. XP adds
 * up within a test, so later expectations start from earlier totals.
 */
using UnityEngine;
using Xunit;

namespace LogicalExperience.Tests
{
    public class GatheringXpTests : HostTest
    {
        [Fact]
        public void A_tree_or_log_strike_pays_wood_cutting_by_its_type()
        {
            // The three strikes together pay 2.5 WoodCutting.
            Run("equip AxeBronze WoodCutting", "tree Birch", "log Oak_log", "tree Beech_small");
            Assert.Equal(2.5f, Xp("WoodCutting"), 3);

            // Once the wood toggle is off, another Birch strike leaves the total unchanged.
            LogicalExperiencePlugin.ToggleWood.Value = false;
            Run("tree Birch");
            Assert.Equal(2.5f, Xp("WoodCutting"), 3);
        }

        [Fact]
        public void The_longest_tree_key_wins()
        {
            // "AncientOak" resolves to 2 and "Pine_Fir" to 1, because the longest matching key
            // wins. Names with no matching key, and null, pay 0.
            Assert.Equal(2f, XpData.GetTreeXp("AncientOak"));
            Assert.Equal(1f, XpData.GetTreeXp("Pine_Fir"));
            Assert.Equal(0f, XpData.GetTreeXp("Bush"));
            Assert.Equal(0f, XpData.GetTreeXp(null));
        }

        [Fact]
        public void A_pickaxe_strike_on_each_rock_kind_pays_by_tool_tier()
        {
            // With a tier-2 pickaxe, each of the three rock kinds pays 2, for a total of 6.
            Run("equip PickaxeIron Pickaxes 2", "rock5 rock4_copper", "rock rock1_mountain", "destructible MineRock_Tin");
            Assert.Equal(6f, Xp("Pickaxes"), 3);

            (int tier, float xp)[] tiers = { (0, 0f), (1, 1f), (3, 3f), (5, 3f) };
            float expected = 6f;
            foreach ((int tier, float xp) in tiers)
            {
                Run($"equip Pickaxe{tier} Pickaxes {tier}", "rock rock1_mountain");
                expected += xp;
                Assert.Equal(expected, Xp("Pickaxes"), 3);
            }

            // An axe on rocks adds no Pickaxes XP, even at tier 2.
            Run("equip AxeBronze WoodCutting 2", "rock5 rock4_copper", "destructible MineRock_Tin");
            Assert.Equal(expected, Xp("Pickaxes"), 3);
        }

        [Fact]
        public void Two_strikes_within_a_twentieth_of_a_second_pay_once()
        {
            Run("equip PickaxeIron Pickaxes 2");
            // Damage is called twice directly, with no frame passing between the calls. Only the
            // first strike pays.
            MineRock5 rock = new GameObject("rock4_copper").AddComponent<MineRock5>();
            var hit = new HitData { m_attacker = Host.Player };
            rock.Damage(hit);
            rock.Damage(hit);
            Assert.Equal(2f, Xp("Pickaxes"), 3);
        }

        [Fact]
        public void A_craft_pays_crafting_or_cooking_by_station()
        {
            (string craft, string skill, float xp)[] crafts =
            {
                ("SwordIron piece_workbench", "Crafting", 1f), ("SwordIron forge", "Crafting", 2f),
                ("SwordIron blackforge", "Crafting", 3f), ("StaffFireball piece_magetable", "Crafting", 3f),
                ("SwordIron stonecutter", "Crafting", 1f), ("MeadHealthMinor piece_MeadCauldron food", "Cooking", 5f),
                ("CookedMeat piece_cauldron food", "Cooking", 1f), ("Sausages piece_preptable", "Cooking", 1f),
                ("CookedMeat forge food", "Cooking", 0f)
            };
            // Each craft is measured against the skill's previous total. Cooking at a forge pays
            // nothing.
            foreach ((string craft, string skill, float xp) in crafts)
            {
                float before = Xp(skill);
                Run("craft " + craft);
                Assert.Equal(before + xp, Xp(skill), 3);
            }

            // With both toggles off, crafts add nothing. The totals stay at the loop's 10 Crafting
            // and 7 Cooking.
            LogicalExperiencePlugin.ToggleCrafting.Value = false;
            LogicalExperiencePlugin.ToggleCooking.Value = false;
            Run("craft SwordIron forge", "craft CookedMeat piece_cauldron food");
            Assert.Equal((7f + 3f, 5f + 1f + 1f), (Xp("Crafting"), Xp("Cooking")));
        }

        [Fact]
        public void Picking_up_a_fish_pays_fishing_by_rarity()
        {
            // Fish1 and Fish9 together pay 3.5 Fishing, and Wood pays nothing.
            Run("pickup Fish1", "pickup Fish9", "pickup Wood");
            Assert.Equal(3.5f, Xp("Fishing"), 3);

            LogicalExperiencePlugin.ToggleFishing.Value = false;
            Run("pickup Fish9");
            Assert.Equal(3.5f, Xp("Fishing"), 3);
        }

        [Fact]
        public void Unknown_fish_are_rated_by_keyword_groups_in_order()
        {
            // "Fish12" and "DeepCoralFish" rate 3, "TunaFish" 2 and "Fish11" 1. A name matching no
            // group falls back to 0.5.
            Assert.Equal(3f, XpData.GetFishRarity("Fish12"));
            Assert.Equal(3f, XpData.GetFishRarity("DeepCoralFish"));
            Assert.Equal(2f, XpData.GetFishRarity("TunaFish"));
            Assert.Equal(1f, XpData.GetFishRarity("Fish11"));
            Assert.Equal(0.5f, XpData.GetFishRarity(""));
        }
    }
}

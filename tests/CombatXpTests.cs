/*
 * Drives the combat XP rules through text commands on a shared host and checks each skill's
 * running total after them. XP builds up across all steps of a test, so each assertion includes
 * every grant made earlier in that test. It covers backstab Sneak XP, kill XP from base value and
 * stars, kills without an attacker, kills by summons, and knife hits on tamed creatures.
 */
using Xunit;

namespace LogicalExperience.Tests
{
    public class CombatXpTests : HostTest
    {
        [Fact]
        public void A_backstab_pays_sneak_only_on_a_victim_unaware_before_the_hit()
        {
            // The first hit on an unaware Greyling pays 3 Sneak; the second hit on the same
            // target, now aware, adds nothing.
            Run("spawn grey Greyling 40", "hit grey 5 0 3", "hit grey 5 0 3");
            Assert.Equal(3f, Xp("Sneak"));

            // An alerted victim, and a hit whose last argument is 1.01 instead of 3, add no Sneak,
            // so the total stays at 3.
            Run("spawn wary Greyling 40 0 alerted", "hit wary 5 0 3", "spawn plain Greyling 40", "hit plain 5 0 1.01");
            Assert.Equal(3f, Xp("Sneak"));
        }

        [Fact]
        public void A_kill_pays_its_base_xp_times_stars_once_to_the_weapon_skill_with_a_popup()
        {
            // Each of the three hits pays 1 Knives. The kill pays the Troll base of 2 times a star
            // factor of 4, so the popup shows +8.
            Run("equip KnifeFlint Knives", "spawn troll Troll 600 2", "hit troll 300", "hit troll 300", "hit troll 300");
            Assert.Equal(3f + 2f * 4f, Xp("Knives"), 3);
            Assert.Contains("[DamageText Bonus] +8xp", Output);

            LogicalExperiencePlugin.ShowXpPopups.Value = false;
            Run("spawn deer Deer 10", "hit deer 10");
            // The deer adds 1 for the hit and 0.2 for a kill at 10 health, which is the lowest
            // health band. Its popup is suppressed.
            Assert.Equal(3f + 8f + 1f + 0.2f, Xp("Knives"), 3);
            Assert.DoesNotContain("+0.2xp", Output);
        }

        [Fact]
        public void The_star_multiplier_is_1_then_2_then_4()
        {
            Run("spawn plain Greydwarf 10", "hit plain 10", "spawn one Greydwarf 10 1", "hit one 10",
                "spawn three Greydwarf 10 3", "hit three 10");
            // Each hit pays 1 Unarmed, and each kill pays the Greydwarf base of 0.4 times 1, 2 and
            // 4.
            Assert.Equal(3f + 0.4f * (1f + 2f + 4f), Xp("Unarmed"), 3);
        }

        [Fact]
        public void The_kill_table_and_health_bands_give_the_base_xp()
        {
            // A "(Clone)" suffix still matches the Troll table entry. A name that only starts with
            // "(Clone)" falls back to the health band, and 10 health gives 0.2.
            Run("spawn troll Troll(Clone) 10", "spawn clone (Clone)Troll 10");
            Assert.Equal(2f, XpData.GetKillBaseXp(Host.Creature("troll")));
            Assert.Equal(0.2f, XpData.GetKillBaseXp(Host.Creature("clone")));
            Assert.Equal(0.5f, XpData.GetKillBaseXp(null));
            (float health, float xp)[] bands =
            {
                (30f, 0.2f), (31f, 0.5f), (80f, 0.5f), (81f, 1f), (200f, 1f), (201f, 2f), (500f, 2f), (501f, 4f),
                (1000f, 4f), (1001f, 6f), (2000f, 6f), (2001f, 8f), (5000f, 8f), (5001f, 15f)
            };
            // Each band's upper bound is inclusive, so 30 health pays 0.2 and 31 pays 0.5.
            foreach ((float health, float xp) in bands)
            {
                Run($"spawn c{health} Mystery {health}");
                Assert.Equal(xp, XpData.GetKillBaseXp(Host.Creature($"c{health}")));
            }
        }

        [Fact]
        public void A_death_without_an_attacker_pays_the_last_hit_only_within_8_seconds()
        {
            // The burn kill comes 8.25 s after the last hit, so only the hit's 1 Unarmed counts.
            Run("spawn late Greydwarf 50", "hit late 10", "wait 8.25", "burn late 40");
            Assert.Equal(1f, Xp("Unarmed"), 3);

            // Within 7.5 s the burn kill is credited, adding 1 for the hit plus the 0.4 Greydwarf
            // kill.
            Run("spawn soon Greydwarf 50", "hit soon 10", "wait 7.5", "burn soon 40");
            Assert.Equal(2f + 0.4f, Xp("Unarmed"), 3);
        }

        [Fact]
        public void A_summons_kill_pays_its_owner_blood_magic()
        {
            // A summon with an owner kills a 20-health Neck, paying 0.2 BloodMagic.
            Run("spawn skel Skeleton_Friendly 100 0 tamed summon", "spawn neck Neck 20", "minion skel neck 30");
            Assert.Equal(0.2f, Xp("BloodMagic"), 3);

            // Tamed without an owner id: a summon-like name credits the local player, an animal does not.
            Run("spawn ghost Ghost_Ally 100 0 tamed", "spawn neck2 Neck 20", "minion ghost neck2 30",
                "spawn wolf Wolf 100 0 tamed", "spawn neck3 Neck 20", "minion wolf neck3 30");
            // The ghost adds 0.2 and the wolf adds nothing, giving 0.4.
            Assert.Equal(0.4f, Xp("BloodMagic"), 3);

            LogicalExperiencePlugin.ToggleBlood.Value = false;
            // With the blood toggle off, a summon kill adds nothing.
            Run("spawn neck4 Neck 20", "minion skel neck4 30");
            Assert.Equal(0.4f, Xp("BloodMagic"), 3);
        }

        [Fact]
        public void A_knife_hit_on_a_tamed_creature_cancels_the_next_knives_grant_and_pays_no_kill()
        {
            // The 40-damage hit kills the 40-health tamed boar but pays neither hit nor kill XP.
            Run("equip KnifeFlint Knives", "spawn boar Boar 40 0 tamed", "hit boar 40");
            Assert.Equal(0f, Xp("Knives"));
            // A later hit on a wild target pays 1 Knives as usual.
            Run("spawn grey Greyling 40", "hit grey 1");
            Assert.Equal(1f, Xp("Knives"));

            // The cancellation is limited to knives: an axe hit on a tamed boar still pays 1
            // WoodCutting.
            Run("equip AxeBronze WoodCutting", "spawn boar2 Boar 40 0 tamed", "hit boar2 1");
            Assert.Equal(1f, Xp("WoodCutting"));
        }
    }
}

/*
 * Checks native skill grants: multipliers per skill, toggles that restore vanilla, level
 * carry-over up to the cap of 100, a jump bonus from weight, and the optional top-left XP log.
 * Each skill starts at zero, so the first grant measures its multiplier directly.
 */
using Xunit;

namespace LogicalExperience.Tests
{
    public class SkillXpTests : HostTest
    {
        [Fact]
        public void Native_grants_are_scaled_by_their_multipliers_and_a_toggle_off_is_vanilla()
        {
            var multipliers = new (string Skill, float Multiplier)[]
            {
                ("Ride", 2f), ("Swim", 2f), ("Dodge", 10f), ("Crossbows", 2f), ("Blocking", 1.5f), ("Cooking", 4f),
                ("Crafting", 4f), ("Farming", 2f), ("Fishing", 2f), ("Run", 1f), ("Jump", 1f), ("Sneak", 1f)
            };
            foreach ((string skill, float multiplier) in multipliers)
            {
                Run($"raise {skill} 0.5");
                // Each 0.5 grant lands as 0.5 times that skill's multiplier.
                Assert.Equal(0.5f * multiplier, Xp(skill), 3);
            }

            LogicalExperiencePlugin.ToggleBlock.Value = false;
            Run("raise Blocking 0.5");
            // The earlier 0.75 stays, and with the toggle off the new grant is a plain 0.5.
            Assert.Equal(0.75f + 0.5f, Xp("Blocking"), 3);
        }

        [Fact]
        public void A_grant_that_crosses_levels_carries_the_rest_over_up_to_level_100()
        {
            // 10 XP from level 0: requirements 1, 1.91 and 3.10 are met, 3.99 carries into level 3.
            Run("raise Dodge");
            Assert.Equal((3f, 3.988f), (Host.Skill("Dodge").m_level, (float)System.Math.Round(Host.Skill("Dodge").m_accumulator, 3)));

            // At level 99 with 499 accumulated, the 40 XP grant (10 times the Cooking multiplier
            // of 4) reaches 100 and the accumulator is cleared. Further grants change nothing.
            Skills.Skill cooking = Host.Skill("Cooking");
            cooking.m_level = 99f;
            cooking.m_accumulator = 499f;
            Run("raise Cooking 10");
            Assert.Equal((100f, 0f), (cooking.m_level, cooking.m_accumulator));
            Run("raise Cooking 10");
            Assert.Equal((100f, 0f), (cooking.m_level, cooking.m_accumulator));
        }

        [Fact]
        public void A_jump_earns_a_bonus_from_weight_ramping_to_3_at_1000()
        {
            (float weight, float bonus)[] cases = { (3f, 0f), (500f, 1.5f), (2000f, 3f) };
            float expected = 0f;
            foreach ((float weight, float bonus) in cases)
            {
                // Weights of 3, 500 and 2000 add bonuses of 0, 1.5 and 3 on top of each 0.1 jump.
                Run($"weight {weight}", "raise Jump 0.1");
                expected += 0.1f + bonus;
                Assert.Equal(expected, Xp("Jump"), 3);
            }

            LogicalExperiencePlugin.ToggleJump.Value = false;
            // With the toggle off, weight adds no bonus.
            Run("raise Jump 0.1");
            Assert.Equal(expected + 0.1f, Xp("Jump"), 3);
        }

        [Fact]
        public void The_top_left_log_shows_each_gain_with_progress_and_level_when_on()
        {
            Run("raise Run 0.25");
            // The log is off by default.
            Assert.DoesNotContain("[HUD", Output);

            LogicalExperiencePlugin.ShowXpTopLeft.Value = true;
            Run("raise Run 0.25", "raise Swim 0.49", "raise Dodge");
            // The progress field shows the accumulated XP against the level's requirement. The
            // gain is shown rounded, so Swim's 0.98 appears as +1, and Dodge shows the 3.99
            // carried into level 3.
            Assert.Contains("[HUD TopLeft] Run +0.25  [0.50/1.00]  Lv 0", Output);
            Assert.Contains("[HUD TopLeft] Swim +1  [0.98/1.00]  Lv 0", Output);
            Assert.Contains("[HUD TopLeft] Dodge +4  [3.99/4.50]  Lv 3", Output);
        }
    }
}

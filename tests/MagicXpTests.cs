/*
 * Checks the magic rules. It covers Embers ignition and burning time, fire kills credited to
 * ElementalMagic, recognition of staff names, crossbow reloads and BloodMagic casts measured by
 * eitr spent. Many steps wait a number of seconds, because burn ticks, credit windows and the cast
 * rate limit all depend on elapsed time.
 */
using Xunit;

namespace LogicalExperience.Tests
{
    public class MagicXpTests : HostTest
    {
        [Fact]
        public void Embers_ignite_pay_per_burning_second_and_a_burn_kill_goes_to_elemental_magic()
        {
            Run("equip StaffFireball ElementalMagic", "spawn dwarf Greydwarf 60", "fireball dwarf");
            // Ignition alone pays 0.1.
            Assert.Equal(0.1f, Xp("ElementalMagic"), 3);
            Run("wait 3");
            // Three burning seconds add 0.1 each, for 0.4.
            Assert.Equal(0.4f, Xp("ElementalMagic"), 3);
            Run("burn dwarf 60", "wait 2");
            // The burn kill adds 0.4, the Greydwarf kill base, to ElementalMagic.
            Assert.Equal(0.8f, Xp("ElementalMagic"), 3);

            // A staff hit ignites too.
            Run("spawn troll Troll 600", "hit troll 1 1");
            // The staff hit pays 1 and ignites the troll for another 0.1.
            Assert.Equal(0.8f + 1f + 0.1f, Xp("ElementalMagic"), 3);
        }

        [Fact]
        public void A_fire_kill_by_another_weapon_goes_to_elemental_magic_within_12_seconds_of_ignition()
        {
            Run("equip StaffFireball ElementalMagic", "spawn first Troll 600", "fireball first", "spawn second Troll 600",
                "fireball second", "equip KnifeFlint Knives", "wait 10", "hit first 600 1");
            // The first troll dies 10 s after ignition, so its kill XP goes to ElementalMagic and
            // Knives gets only the 1 for the hit.
            Assert.Equal(1f, Xp("Knives"), 3);
            Run("wait 3", "hit second 600 1");
            // The second troll dies more than 12 s after ignition. Knives gets 1 for the hit plus
            // the Troll base of 2, for 4 in total.
            Assert.Equal(2f + 2f, Xp("Knives"), 3);
        }

        [Fact]
        public void Only_embers_staff_names_count_as_the_staff_of_embers()
        {
            (string prefab, bool embers)[] staffs =
            {
                ("StaffFireball", true), ("StaffEmbers_custom", true), ("StaffFire", true), ("TorchStaffFire", false),
                ("StaffIceShards", false)
            };
            float elemental = 0f;
            foreach ((string prefab, bool embers) in staffs)
            {
                // Each staff kills a 10-health Neck. Only Embers names send its 0.2 to
                // ElementalMagic.
                Run($"equip {prefab} Unarmed", $"spawn {prefab} Neck 10", $"hit {prefab} 10");
                if (embers) elemental += 0.2f;
                Assert.Equal(elemental, Xp("ElementalMagic"), 3);
            }
        }

        [Fact]
        public void Each_crossbow_reload_pays_once()
        {
            Run("equip CrossbowArbalest Crossbows", "reload", "reload", "wait 2");
            // Two reloads pay 1 each, and idle frames afterwards add nothing.
            Assert.Equal(2f, Xp("Crossbows"));

            // The loaded state is kept while another weapon is held.
            Run("equip KnifeFlint Knives", "wait 1", "equip CrossbowArbalest Crossbows", "wait 1");
            // Switching back to the crossbow while it is still loaded does not count as a reload.
            Assert.Equal(2f, Xp("Crossbows"));
        }

        [Fact]
        public void A_blood_staff_cast_of_8_eitr_or_more_pays_blood_magic_at_most_once_a_second()
        {
            Run("equip StaffSkeleton BloodMagic", "cast 20", "cast 20");
            // The second 20-eitr cast falls within the same second, so only 3 is paid.
            Assert.Equal(3f, Xp("BloodMagic"));
            Run("wait 1.5", "cast 7.9");
            // A 7.9-eitr cast is below the 8 threshold.
            Assert.Equal(3f, Xp("BloodMagic"));

            // An eitr drop between frames counts as a cast too.
            Host.Player.m_eitr -= 8f;
            Run("wait 0.125");
            // An 8-eitr drop picked up on the next frame pays another 3.
            Assert.Equal(6f, Xp("BloodMagic"));

            (string prefab, bool blood)[] staffs = { ("$item_StaffShield", true), ("MyStaffRedTroll(Clone)", true), ("StaffIceShards", false) };
            float bloodMagic = 6f;
            foreach ((string prefab, bool blood) in staffs)
            {
                // Each step first waits out the one-second limit, so only the staff name decides
                // whether 3 is paid.
                Run("wait 1.5", $"equip {prefab} BloodMagic", "cast 10");
                if (blood) bloodMagic += 3f;
                Assert.Equal(bloodMagic, Xp("BloodMagic"), 3);
            }
        }
    }
}

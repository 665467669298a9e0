/*
 * Checks plug-in loading: the log output, the config file written to the fresh working directory,
 * the number of Harmony patches and the watcher component. It then checks that disposal removes
 * every patch, and that the private fallback path patches exactly the essential hooks.
 */
using HarmonyLib;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace LogicalExperience.Tests
{
    public class LoadTests : HostTest
    {
        /// <summary>
        /// Counts the patched methods that have at least one patch owned by this plug-in's Harmony
        /// id.
        /// </summary>
        private static int PatchedMethods() => Harmony.GetAllPatchedMethods()
            .Count(method => Harmony.GetPatchInfo(method).Owners.Contains(LogicalExperiencePlugin.ModGUID));

        [Fact]
        public void Load_binds_writes_patches_and_attaches_the_watcher_and_destroy_unpatches()
        {
            Assert.Contains("Loaded v1.0.3", Output);
            Assert.DoesNotContain("PatchAll failed", Output);
            // The path is relative, so it resolves inside the temporary directory each test starts
            // in.
            string file = File.ReadAllText(Path.Combine("BepInEx", "config", "yourname.LogicalExperience.cfg"));
            Assert.Matches(@"\[1 - General\][^\[]*Show TopLeft XP Log = false", file);
            Assert.Matches(@"\[2 - Skills\][^\[]*## On = x10 Dodge / perfect dodge XP\s+## Off = Vanilla\s+Dodge = true", file);
            // Counts setting lines that are neither comments nor section headers and end in true
            // or false: 19 toggles.
            Assert.Equal(19, Regex.Matches(file, @"^[^#\[].* = (true|false)$", RegexOptions.Multiline).Count);
            Assert.Equal(13, PatchedMethods());
            Assert.NotNull(Host.Plugin.GetComponent<ConfigReloadWatcher>());

            // After disposal no patches remain, so a default raise of Dodge pays a plain 1 instead
            // of 10.
            Host.Dispose();
            Assert.Equal(0, PatchedMethods());
            Run("raise Dodge");
            Assert.Equal(1f, Xp("Dodge"));
        }

        [Fact]
        public void Fallback_patches_the_seven_essential_hooks_one_by_one()
        {
            // Removes every patch first, so the counts below come only from the fallback method,
            // invoked through reflection because it is private.
            new Harmony(LogicalExperiencePlugin.ModGUID).UnpatchAll(LogicalExperiencePlugin.ModGUID);
            typeof(LogicalExperiencePlugin).GetMethod("TryPatchEssential", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Host.Plugin, null);

            Assert.DoesNotContain("Skip", Output);
            Patches raise = Harmony.GetPatchInfo(AccessTools.Method(typeof(Skills), "RaiseSkill"));
            Patches damage = Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), "Damage"));
            // RaiseSkill, Damage, OnDeath and Projectile.OnHit carry 2, 3, 1 and 1 patches, which
            // makes the seven hooks.
            Assert.Equal((1, 1), (raise.Prefixes.Count, raise.Postfixes.Count));
            Assert.Equal((1, 2), (damage.Prefixes.Count, damage.Postfixes.Count));
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), "OnDeath")).Postfixes);
            Assert.Equal("Projectile_OnHit_Embers",
                Harmony.GetPatchInfo(AccessTools.Method(typeof(Projectile), "OnHit")).Postfixes.Single().PatchMethod.Name);
            Assert.Equal(4, PatchedMethods());
        }
    }
}

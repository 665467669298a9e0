/*
 * Checks that the settings watcher reloads the config file only when it is newer and only at its
 * 30-second poll. It also checks how a server join replaces synced settings, depending on the
 * server's lock setting. A raise of Dodge shows which behaviour is in effect: 0.1 becomes 1 while
 * the x10 toggle is on.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Xunit;

namespace LogicalExperience.Tests
{
    // The host's constructor already ran 2 s of frames, which the watcher's 30 s count includes.
    public class SettingsTests : HostTest
    {
        /// <summary>
        /// The log text that marks a reload.
        /// </summary>
        private const string Reloaded = "Config file changed on disk";

        [Fact]
        public void An_edit_on_disk_is_read_at_the_next_30_second_poll_and_changes_behaviour()
        {
            // Each line runs a frame of 0.125 s: 29.875 s after the load, then the raise's frame makes 30.
            Run("set Dodge false", "wait 27.75");
            // At 29.875 s the edit has not yet been read.
            Assert.DoesNotContain(Reloaded, Output);
            Run("raise Dodge 0.1");
            Assert.Contains(Reloaded, Output);
            Run("raise Dodge 0.1");
            // The raise made in the reload frame still pays 1. The next raise pays a vanilla 0.1.
            Assert.Equal(1.1f, Xp("Dodge"), 3);
        }

        [Fact]
        public void An_unchanged_older_or_missing_file_is_not_reloaded()
        {
            // The first wait lets the poll record the current write time. Changing the file to an
            // older timestamp, and then deleting it, must each skip the reload.
            string path = Host.Plugin.Config.ConfigFilePath;
            Run("wait 31");
            DateTime written = File.GetLastWriteTimeUtc(path);
            Run("set Dodge false");
            File.SetLastWriteTimeUtc(path, written.AddSeconds(-10));
            Run("wait 30");
            File.Delete(path);
            Run("wait 30", "raise Dodge 0.1");
            Assert.DoesNotContain(Reloaded, Output);
            Assert.Equal(1f, Xp("Dodge"), 3);
        }

        [Fact]
        public void A_locking_server_replaces_the_synced_settings_and_its_edits_are_not_reloaded()
        {
            // Collects all 19 public boolean settings through reflection.
            var settings = typeof(LogicalExperiencePlugin).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Select(field => field.GetValue(null)).OfType<ConfigEntry<bool>>().ToList();
            string allOff = string.Join(" ", settings.Select(entry => entry.Key + "=false"))
                .Replace("Show TopLeft XP Log=false", "Show TopLeft XP Log=true");

            Run("join Lock Configuration=false " + allOff.Replace("Lock Configuration=false", ""));
            // With the lock off, the server's values are ignored and all 18 defaults that are on
            // stay on.
            Assert.Equal(18, settings.Count(entry => entry.Value));

            Run("join " + allOff.Replace("Lock Configuration=false", "Lock Configuration=true"));
            // With the lock on, every synced setting takes the server's value. The popup and
            // top-left log settings keep their local values.
            Assert.Equal(new[] { "Lock Configuration", "Show Kill XP Popups" }, settings.Where(entry => entry.Value).Select(entry => entry.Key));
            Assert.Equal(19, settings.Count);

            // While locked, the local disk edit is never reloaded, so Dodge still pays x10.
            Run("join Dodge=true", "set Dodge false", "wait 31", "raise Dodge 0.1");
            Assert.DoesNotContain(Reloaded, Output);
            Assert.Equal(1f, Xp("Dodge"), 3);
        }
    }
}

/*
 * Polls the config file's last-write time every 30 seconds of real time and reloads the config
 * when the file is newer. Initialize must run first, because PollFile returns at once while
 * _config is still null.
 */
using BepInEx.Configuration;
using ServerSync;
using System;
using System.IO;
using UnityEngine;

namespace LogicalExperience
{
    internal sealed class ConfigReloadWatcher : MonoBehaviour
    {
        private const float PollIntervalSeconds = 30f;

        private ConfigFile _config;
        private ConfigSync _configSync;
        private string _path;
        private DateTime _lastWriteUtc;
        private float _pollElapsed;

        internal void Initialize(ConfigFile config, ConfigSync configSync)
        {
            _config = config;
            _configSync = configSync;
            _path = config.ConfigFilePath;
            // Records the startup timestamp so the file as it is at load time does not count as a
            // change on the first poll.
            _lastWriteUtc = ReadWriteTime();
            _pollElapsed = 0f;
        }

        private void Update()
        {
            // Unscaled time keeps the interval at real seconds even when the game is paused or
            // slowed.
            _pollElapsed += Time.unscaledDeltaTime;
            if (_pollElapsed < PollIntervalSeconds)
                return;
            _pollElapsed = 0f;
            PollFile();
        }

        private void PollFile()
        {
            if (_config == null || string.IsNullOrEmpty(_path) || !File.Exists(_path))
                return;

            DateTime current = ReadWriteTime();
            if (current <= _lastWriteUtc)
                return;
            // The timestamp moves forward even when the reload below is skipped, so an instance
            // that is not authoritative does not see the same edit again on every poll.
            _lastWriteUtc = current;

            // Only reload from disk when this instance is the source of truth.
            if (_configSync != null && !_configSync.IsSourceOfTruth)
                return;

            _config.Reload();
            LogicalExperiencePlugin.LogAlways("Config file changed on disk — reloaded.");
        }

        private DateTime ReadWriteTime()
        {
            try
            {
                return File.GetLastWriteTimeUtc(_path);
            }
            catch
            {
                // MinValue makes any later readable timestamp count as newer.
                return DateTime.MinValue;
            }
        }
    }
}

/*
 * Entry point of a BepInEx plugin for the Valheim client and dedicated server. Awake binds the
 * settings, registers the skill toggles and the lock with ServerSync, applies the Harmony patches
 * declared in XpPatches, and then attaches and initializes the config file watcher. The skill
 * toggles are synchronized settings, while the two display options stay in each player's local
 * file. If applying every patch at once throws, a fixed list of single patches is tried one by one
 * instead.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using System;
using System.Reflection;
using UnityEngine;

namespace LogicalExperience
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim_server.exe")]
    public class LogicalExperiencePlugin : BaseUnityPlugin
    {
        public const string ModGUID = "yourname.LogicalExperience";
        public const string ModName = "Logical Experience";
        public const string ModVersion = "1.0.3";

        /// <summary>
        /// Assigned first in Awake, and LogAlways writes nothing while it is still null.
        /// </summary>
        internal static LogicalExperiencePlugin Instance;

        /// <summary>
        /// Keyed by the mod GUID, so UnpatchSelf in OnDestroy removes only the patches made through
        /// this instance.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(ModGUID);
        private ConfigSync _configSync;
        private ConfigReloadWatcher _watcher;

        // === LOCK MASTER ===
        public static ConfigEntry<bool> LockConfig;

        // === Client-side UI (packets ignored by server) ===
        public static ConfigEntry<bool> ShowXpPopups;
        public static ConfigEntry<bool> ShowXpTopLeft;

        // === SKILL TOGGLES (synced — server/host wins) ===
        public static ConfigEntry<bool> ToggleRide;   // 2x Riding XP
        public static ConfigEntry<bool> ToggleSwim;   // 2x Swimming XP
        public static ConfigEntry<bool> ToggleJump;   // +0–3 Jump XP from weight
        public static ConfigEntry<bool> ToggleDodge;  // 10x Dodge XP
        public static ConfigEntry<bool> ToggleBlock;  // 1.5x Block / parry XP
        public static ConfigEntry<bool> ToggleCrossbow; // 2x Crossbow hit XP + reload
        public static ConfigEntry<bool> ToggleSneak;   // +3 Sneak on backstab
        public static ConfigEntry<bool> ToggleBlood;   // +3 Blood Magic per spell
        public static ConfigEntry<bool> ToggleEmbers;  // +0.1 Elemental per sec on fire
        public static ConfigEntry<bool> ToggleCrafting;// 4x Crafting + station bonus
        public static ConfigEntry<bool> ToggleCooking; // 4x Cooking + station bonus
        public static ConfigEntry<bool> ToggleFarming; // 2x Farming
        public static ConfigEntry<bool> ToggleFishing; // 2x Fishing + fish bonus
        public static ConfigEntry<bool> ToggleWood;    // Wood Cutting +type bonus
        public static ConfigEntry<bool> TogglePickaxe; // Mining +tier bonus
        public static ConfigEntry<bool> ToggleKillXp;  // Extra kill XP (tier + stars)

        private void Awake()
        {
            Instance = this;
            try
            {
                // ModRequired = false lets players without the mod connect, and
                // MinimumRequiredVersion set to the current version asks those who have it to run
                // at least this version.
                _configSync = new ConfigSync(ModGUID)
                {
                    DisplayName = ModName,
                    CurrentVersion = ModVersion,
                    MinimumRequiredVersion = ModVersion,
                    ModRequired = false
                };

                // Registered as the locking entry, so ServerSync uses its value to decide whether
                // clients may override the synced settings.
                LockConfig = BindSynced(_configSync, "1 - General", "Lock Configuration", true,
                    "If enabled, whatever the host/server config says it applies. Clients receive these values and cannot override them.",
                    synchronizedSetting: true);
                _configSync.AddLockingConfigEntry(LockConfig);

                // Client-side UI preference — each player's own file, ignored by server packets.
                ShowXpPopups = Config.Bind("1 - General", "Show Kill XP Popups", true,
                    "Client-side: show floating +XPxp numbers for kill bonuses. Not enforced by the server.");
                ShowXpTopLeft = Config.Bind("1 - General", "Show TopLeft XP Log", false,
                    "Client-side: show TopLeft skill XP messages for testing. Off by default to avoid clutter/overhead.");

                // Each toggle passes true for synchronizedSetting, so a value received from the
                // authoritative side replaces the local one.
                ToggleRide = BindSynced(_configSync, "2 - Skills", "Ride", true,
                    "On = x2 Riding XP\nOff = Vanilla", true);

                ToggleSwim = BindSynced(_configSync, "2 - Skills", "Swim", true,
                    "On = x2 Swimming XP\nOff = Vanilla", true);

                ToggleJump = BindSynced(_configSync, "2 - Skills", "Jump", true,
                    "On = +0–3 Jump XP from weight\nOff = Vanilla", true);

                ToggleDodge = BindSynced(_configSync, "2 - Skills", "Dodge", true,
                    "On = x10 Dodge / perfect dodge XP\nOff = Vanilla", true);

                ToggleBlock = BindSynced(_configSync, "2 - Skills", "Block", true,
                    "On = x1.5 Block / parry XP\nOff = Vanilla", true);

                ToggleCrossbow = BindSynced(_configSync, "2 - Skills", "Crossbows", true,
                    "On = x2 Crossbow hit XP +1 reload\nOff = Vanilla", true);

                ToggleSneak = BindSynced(_configSync, "2 - Skills", "Sneak Backstab", true,
                    "On = +3 Sneak XP on backstab\nOff = Vanilla", true);

                ToggleBlood = BindSynced(_configSync, "2 - Skills", "Blood Magic", true,
                    "On = +3 Blood Magic XP on cast\nOff = Vanilla", true);

                ToggleEmbers = BindSynced(_configSync, "2 - Skills", "Staff of Embers Burn", true,
                    "On = +0.1 Elemental XP/s while burning\nOff = Vanilla", true);

                ToggleCrafting = BindSynced(_configSync, "2 - Skills", "Crafting", true,
                    "On = x4 Crafting XP + station bonuses\nOff = Vanilla", true);

                ToggleCooking = BindSynced(_configSync, "2 - Skills", "Cooking", true,
                    "On = x4 Cooking XP + cauldron/ketill bonuses\nOff = Vanilla", true);

                ToggleFarming = BindSynced(_configSync, "2 - Skills", "Farming", true,
                    "On = x2 Farming XP\nOff = Vanilla", true);

                ToggleFishing = BindSynced(_configSync, "2 - Skills", "Fishing", true,
                    "On = x2 Fishing XP + fish bonuses\nOff = Vanilla", true);

                ToggleWood = BindSynced(_configSync, "2 - Skills", "Wood Cutting", true,
                    "On = Tree/log type bonuses\nOff = Vanilla", true);

                TogglePickaxe = BindSynced(_configSync, "2 - Skills", "Pickaxes", true,
                    "On = Pickaxe tier bonuses\nOff = Vanilla", true);

                ToggleKillXp = BindSynced(_configSync, "2 - Skills", "Kill XP Bonus", true,
                    "On = Extra kill XP (tier + stars)\nOff = Vanilla", true);

                // The nested try means a patching failure falls back to the essential list instead
                // of skipping the watcher setup below.
                try
                {
                    _harmony.PatchAll(typeof(XpPatches));
                    Logger.LogInfo("[Logical Experience] All Harmony patches applied.");
                }
                catch (Exception ex)
                {
                    Logger.LogError("[Logical Experience] PatchAll failed: " + ex.Message);
                    Logger.LogWarning("[Logical Experience] Attempting essential patches only…");
                    TryPatchEssential();
                }

                // The component lives on the plugin's GameObject and needs Initialize right away,
                // because it does nothing until it has a config.
                _watcher = gameObject.AddComponent<ConfigReloadWatcher>();
                _watcher.Initialize(Config, _configSync);

                Logger.LogInfo("[Logical Experience] Loaded v" + ModVersion);
            }
            catch (Exception ex)
            {
                // Entries bound before a failure keep their values and later ones stay null, which
                // IsEnabled treats as on.
                Logger.LogError($"[{ModName}] Awake failed: {ex}");
            }
        }

        // Tries only the most critical methods so the mod still works if one rename broke everything.
        private void TryPatchEssential()
        {
            // Several patch methods attach to the same target, and each PatchOne call succeeds or
            // fails on its own, so one missing method does not block the others.
            PatchOne(typeof(Skills), "RaiseSkill", "RaiseSkill_Prefix");
            PatchOne(typeof(Skills), "RaiseSkill", "RaiseSkill_ShowFloat");
            PatchOne(typeof(Character), "Damage", "Character_Damage_TrackPrefix");
            PatchOne(typeof(Character), "Damage", "Character_Damage_Track");
            PatchOne(typeof(Character), "Damage", "Character_Damage_Backstab");
            PatchOne(typeof(Character), "OnDeath", "Character_OnDeath");
            PatchOne(typeof(Projectile), "OnHit", "Projectile_OnHit_Embers");
        }

        private void OnDestroy()
        {
            _harmony.UnpatchSelf();
        }

        /// <summary>
        /// A null entry counts as enabled, so a toggle that was never bound leaves its feature on
        /// rather than off.
        /// </summary>
        public static bool IsEnabled(ConfigEntry<bool> entry)
        {
            return entry == null || entry.Value;
        }

        /// <summary>
        /// Wraps the plain-text description in a ConfigDescription and forwards to the main
        /// overload.
        /// </summary>
        internal ConfigEntry<T> BindSynced<T>(ConfigSync configSync, string group, string name, T value,
            string description, bool synchronizedSetting = true)
        {
            return BindSynced(configSync, group, name, value, new ConfigDescription(description), synchronizedSetting);
        }

        internal ConfigEntry<T> BindSynced<T>(ConfigSync configSync, string group, string name, T value,
            ConfigDescription description, bool synchronizedSetting = true)
        {
            // The entry is bound in this plugin's own file and returned as is, so callers read its
            // Value, which ServerSync replaces when the setting is synchronized.
            ConfigEntry<T> entry = Config.Bind(group, name, value, description);
            SyncedConfigEntry<T> synced = configSync.AddConfigEntry(entry);
            synced.SynchronizedConfig = synchronizedSetting;
            return entry;
        }

        internal static void Log(string msg)
        {
            // Intentionally silent in-game — use LogAlways / BepInEx Logger for diagnostics.
        }

        internal static void LogAlways(string msg)
        {
            if (Instance != null)
                Instance.Logger.LogInfo("[Logical Experience] " + msg);
        }

        /// <summary>
        /// Patches one target with one method from XpPatches. paramTypes selects a specific
        /// overload, and without it the lookup uses the name alone.
        /// </summary>
        private void PatchOne(Type type, string name, string patchName, Type[] paramTypes = null)
        {
            try
            {
                MethodInfo orig = paramTypes == null
                    ? AccessTools.Method(type, name)
                    : AccessTools.Method(type, name, paramTypes);
                MethodInfo patch = AccessTools.Method(typeof(XpPatches), patchName);
                // A missing target or patch method is logged and skipped rather than thrown.
                if (orig == null || patch == null)
                {
                    Logger.LogWarning($"[Logical Experience] Skip {type.Name}.{name} (not found)");
                    return;
                }
                // A name containing "Prefix" is applied as a prefix and any other name as a
                // postfix. For example, Character_Damage_TrackPrefix becomes a prefix and
                // Character_Damage_Track a postfix.
                if (patchName.Contains("Prefix") || patch.Name.Contains("Prefix") || patchName.Contains("_Prefix"))
                    _harmony.Patch(orig, prefix: new HarmonyMethod(patch));
                else
                    _harmony.Patch(orig, postfix: new HarmonyMethod(patch));
                Logger.LogInfo($"[Logical Experience] Essential: {type.Name}.{name}");
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings and swallowed so the remaining essential patches
                // still run.
                Logger.LogWarning($"[Logical Experience] Essential failed {type.Name}.{name}: {ex.Message}");
            }
        }
    }
}

/*
 * Adds and rescales skill experience through Harmony patches on the game's skill, combat,
 * gathering, crafting, projectile and player-update code. Native XP grants pass through a prefix
 * on Skills.RaiseSkill that multiplies the factor per skill when its config toggle is on. A
 * postfix on the same call restores XP lost at a level-up and reports the gain. Extra grants for
 * kills, backstabs, trees, mining, crafting, fish pickups, crossbow reloads, blood staff casts and
 * burning targets all go through Award, which raises the `_internalAward` flag so the prefix
 * leaves the amount alone and the postfix stays silent. Shared static state links the hooks: the
 * prefix hands pre-raise values to the postfix, the Character.Damage prefix hands pre-hit health
 * to its postfix, and ZDOID-keyed dictionaries let OnDeath and the per-frame burn poll credit the
 * right player and skill after the hit that caused them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LogicalExperience
{
    /// <summary>
    /// The class-level attribute lets Harmony pick up the per-method patch attributes below. Every
    /// field is static, so one set of state serves every Player and Skills instance the patches
    /// fire for; the IsOwner checks limit grants to the locally owned player.
    /// </summary>
    [HarmonyPatch]
    internal static class XpPatches
    {
        // Skill XP multipliers applied to native XP grants.
        private const float RideXpMult = 2f;
        /// <summary>
        /// The prefix applies these multipliers to the native factor, and only while the skill's
        /// toggle is enabled; grants made through Award are never multiplied.
        /// </summary>
        private const float SwimXpMult = 2f;
        /// <summary>
        /// With Dodge at 10, a native dodge grant with factor 1 reaches RaiseSkill as 10.
        /// </summary>
        private const float DodgeXpMult = 10f;
        private const float BlockXpMult = 1.5f;
        private const float CrossbowXpMult = 2f;
        /// <summary>
        /// Paid once per false-to-true change of the crossbow's loaded state, as detected in
        /// Player_Update_CrossbowReload.
        /// </summary>
        private const float CrossbowReloadXp = 1f; // flat XP per crossbow reload
        /// <summary>
        /// Paid as a flat amount on every unalerted backstab hit, with no multiplier.
        /// </summary>
        private const float SneakBackstabXp = 3f;
        /// <summary>
        /// Paid at most once per second, whether the eitr-drop detector, the UseEitr hook or both
        /// notice the cast.
        /// </summary>
        private const float BloodStaffCastXp = 3f; // Blood Magic XP per eitr burst

        // Jump: small weight-based bonus, capped.
        private const float JumpWeightMax = 1000f;     // inventory weight where the scaling finishes ramping
        /// <summary>
        /// The bonus is linear in weight: 300 weight gives Lerp(0, 3, 0.3) = 0.9 XP, and anything
        /// at or above 1000 gives the full 3 XP.
        /// </summary>
        private const float JumpWeightBonusMax = 3f;   // max extra XP per jump at/above that weight

        /// <summary>
        /// Native Cooking and Crafting XP is scaled here, and a separate flat per-station bonus is
        /// added later through Award in InventoryGui_DoCrafting.
        /// </summary>
        private const float CookingXpMult = 4f;  // multiplier on native Cooking XP
        private const float CraftingXpMult = 4f; // multiplier on native Crafting XP

        // Survival blocks and minigames
        private const float FarmingXpMult = 2f;
        /// <summary>
        /// Scales only native Fishing grants; the rarity grant on fish pickup goes through Award
        /// and is not multiplied.
        /// </summary>
        private const float FishingXpMult = 2f;

        // Kill bonus: extra XP on top of the base live-target grant, per victim level vs. the player.
        private const float KillBonusMultiplier = 1f;   // 0 disables; scales the whole bonus

        // Exponent of the fallback level requirement, (level+1)^1.5 / 2 + 0.5.
        private const float LevelRequirementExponent = 1.5f;

        // Mid-flight RaiseSkill factor from the Prefix (balanced XP can return 0). Used by the Postfix to align the HUD.
        private static float _raiseFactorFinal;
        /// <summary>
        /// Written by the RaiseSkill prefix and read by the postfix of the same call. A nested
        /// RaiseSkill, such as the Jump weight bonus awarded from inside the postfix, overwrites
        /// these values, so the postfix must finish its own reads first.
        /// </summary>
        private static float _accBeforeRaise;
        /// <summary>
        /// Level before the raise; RestoreOverflowAfterRaise compares it with the post-raise level
        /// to tell whether a level-up happened.
        /// </summary>
        private static float _levelBeforeRaise;

        // ------------------------------------------------------------------
        //  Core award helper: runs overflow math on the accumulator.
        // ------------------------------------------------------------------
        private static void Award(Player player, Skills.SkillType skill, float amount, string reason = null, Vector3? worldPos = null)
        {
            // Zero, negative and player-less awards are dropped before any state changes.
            if (player == null || amount <= 0f) return;
            Skills skills = player.GetSkills();
            if (skills == null) return;

            // With the flag set, the RaiseSkill prefix passes the factor through unchanged and the
            // postfix returns at once, so the amount lands as given and only one top-left message
            // appears.
            _internalAward = true;
            try
            {
                // Bypasses our Prefix scaling.
                ApplyXpWithOverflow(skills, player, skill, amount);
                // Called after the raise, so the progress text shows the updated accumulator and
                // level.
                NotifyXpTopLeft(skills, player, skill, amount);
            }
            finally
            {
                // Cleared in finally so a throwing raise cannot leave later native grants unscaled
                // and unreported.
                _internalAward = false;
            }
            // Only kill bonuses, whose reasons start with "KILL", get a floating popup; every
            // other award shows only the top-left message.
            bool isKill = reason != null && reason.StartsWith("KILL", StringComparison.OrdinalIgnoreCase);
            if (isKill && LogicalExperiencePlugin.ShowXpPopups != null
                && LogicalExperiencePlugin.ShowXpPopups.Value
                && player.IsOwner())
            {
                // An explicit world position places the popup 0.6 above that point; without one it
                // appears 1.5 above the player.
                Vector3 popPos = worldPos.HasValue
                    ? worldPos.Value + Vector3.up * 0.6f
                    : player.transform.position + Vector3.up * 1.5f;
                ShowFloatingXp(popPos, amount);
            }
        }

        /// <summary>
        /// Grants the amount through native RaiseSkill, then rewrites level and accumulator so XP
        /// beyond the first level-up carries into the new level. If the skill or its fields cannot
        /// be reached by reflection, the plain native raise is used.
        /// </summary>
        private static void ApplyXpWithOverflow(Skills skills, Player player, Skills.SkillType skillType, float amount)
        {
            if (amount <= 0f) return;

            // The members are looked up by name through reflection on every call; a null result
            // sends the award down the fallback path.
            MethodInfo getSkillMethod = AccessTools.Method(typeof(Skills), "GetSkill", new Type[] { typeof(Skills.SkillType) });
            object skillObj = getSkillMethod != null ? getSkillMethod.Invoke(skills, new object[] { skillType }) : null;
            Skills.Skill skill = skillObj as Skills.Skill;

            FieldInfo accField = AccessTools.Field(typeof(Skills.Skill), "m_accumulator");
            FieldInfo levelField = AccessTools.Field(typeof(Skills.Skill), "m_level");
            MethodInfo nextReq = AccessTools.Method(typeof(Skills.Skill), "GetNextLevelRequirement");

            if (skill == null || accField == null || levelField == null)
            {
                // Fallback: let native handle it without overflow adjustment.
                player.RaiseSkill(skillType, amount);
                return;
            }

            float oldLevel = (float)levelField.GetValue(skill);
            float oldAcc = (float)accField.GetValue(skill);
            // At level 100 or above the method returns before calling RaiseSkill, so the award
            // grants nothing.
            if (oldLevel >= 100f) { return; }

            // The requirement is read before the raise because the native method reports it for
            // whatever level is stored. The fallback formula at level 10 gives 11^1.5 / 2 + 0.5 =
            // 36.48 / 2 + 0.5 = 18.74.
            float currentReq;
            if (nextReq != null)
            {
                try { currentReq = (float)nextReq.Invoke(skill, null); } catch { currentReq = Mathf.Pow(oldLevel + 1f, LevelRequirementExponent) / 2f + 0.5f; }
            }
            else
                currentReq = Mathf.Pow(oldLevel + 1f, LevelRequirementExponent) / 2f + 0.5f;

            // Native RaiseSkill (unscaled; see _internalAward).
            player.RaiseSkill(skillType, amount);

            // Without a level-up, the native result already holds the whole amount and is left
            // untouched.
            float newLevel = (float)levelField.GetValue(skill);
            float newAcc = (float)accField.GetValue(skill);
            if (newLevel <= oldLevel) { return; }

            // Overflow past the first level-up = amount - (currentReq - oldAcc).
            float overflow = amount - (currentReq - oldAcc);

            // Overflow is the amount left after filling the current level. With oldAcc 15,
            // requirement 18.74 and amount 10, overflow is 6.26. The loop removes the requirement
            // of each level strictly between the old and new level, so a single level-up skips it
            // entirely.
            for (float lvl = oldLevel + 1f; lvl < newLevel && overflow > 0f; lvl++)
            {
                float needed = SetSkillLevelAndReset(lvl, accField, levelField, skill, nextReq);
                overflow -= needed;
            }

            // Level is written last, capped at 100; the accumulator keeps the remaining overflow,
            // clamped at 0, or 0 once level 100 is reached. In the example above the skill ends at
            // level 11 with 6.26.
            levelField.SetValue(skill, newLevel >= 100f ? 100f : newLevel);
            if (newLevel >= 100f) { accField.SetValue(skill, 0f); }
            else { accField.SetValue(skill, Mathf.Max(0f, overflow)); }
        }

        /// <summary>
        /// Writes the level and clears the accumulator first, because GetNextLevelRequirement reads
        /// the stored level; the caller overwrites both fields once its loop ends.
        /// </summary>
        private static float SetSkillLevelAndReset(float level, FieldInfo accField, FieldInfo levelField,
            Skills.Skill skill, MethodInfo nextReq)
        {
            levelField.SetValue(skill, level);
            accField.SetValue(skill, 0f);
            float req;
            if (nextReq != null)
            {
                try { req = (float)nextReq.Invoke(skill, null); } catch { req = Mathf.Pow(level + 1f, LevelRequirementExponent) / 2f + 0.5f; }
            }
            else req = Mathf.Pow(level + 1f, LevelRequirementExponent) / 2f + 0.5f;
            // For level 11 the fallback gives 12^1.5 / 2 + 0.5 ≈ 21.28.
            return req;
        }

        // ------------------------------------------------------------------
        //  Floating XP text in world space.
        //  Requires DamageText.instance.
        // ------------------------------------------------------------------
        private static string FormatXpLabel(float amount)
        {
            // Amounts of 10 or more, or within 0.05 of a whole number, are shown rounded: 12.4
            // becomes "+12xp", 3.02 becomes "+3xp", and 0.1 stays "+0.1xp".
            if (amount >= 10f || Mathf.Abs(amount - Mathf.Round(amount)) < 0.05f)
                return $"+{Mathf.RoundToInt(amount)}xp";
            return $"+{amount:F1}xp";
        }
        /// <summary>
        /// Shows the popup through the game's damage-text system as a Bonus entry; without a
        /// DamageText instance nothing is shown, and any exception is swallowed.
        /// </summary>
        private static void ShowFloatingXp(Vector3 pos, float amount)
        {
            try
            {
                if (DamageText.instance == null) return;
                // The offset is random in the horizontal plane only, since the next line restores
                // the original height, so repeated popups at one spot spread out instead of
                // stacking exactly.
                Vector3 jittered = pos + UnityEngine.Random.insideUnitSphere * 0.15f;
                jittered.y = pos.y;
                string text = FormatXpLabel(amount);
                DamageText.instance.ShowText(DamageText.TextType.Bonus, jittered, text, true);
            }
            catch
            {
                // Retry without jitter.
                try
                {
                    // The second attempt drops the random offset and swallows any further failure.
                    if (DamageText.instance != null)
                    {
                        string text = FormatXpLabel(amount);
                        DamageText.instance.ShowText(DamageText.TextType.Bonus, pos, text, true);
                    }
                }
                catch { }
            }
        }

        // ------------------------------------------------------------------
        //  Single central hook: skill-specific factor adjustments.
        // ------------------------------------------------------------------
        [HarmonyPrefix, HarmonyPatch(typeof(Skills), "RaiseSkill")]
        private static void RaiseSkill_Prefix(Skills __instance, Skills.SkillType skillType, ref float factor)
        {
            // Record pre-raise state so the POSTFIX can recover if native balance clamping zeros the gain.
            _accBeforeRaise = ReadSkillAccumulator(__instance, skillType);
            // Both values are taken on every call, internal awards included, so the postfix always
            // has the state from just before this raise.
            _levelBeforeRaise = ReadSkillLevel(__instance, skillType);

            // Internal awards keep their factor so the amount from Award reaches native code
            // unchanged; the factor is still recorded for the postfix.
            if (_internalAward) { _raiseFactorFinal = factor; return; }

            // Jump, Run and any skill type not listed keep the native factor.
            switch (skillType)
            {
                case Skills.SkillType.Jump:      break; // weight bonus in Postfix; native factor is 1
                // Each multiplier applies only while its toggle reports enabled; a disabled toggle
                // leaves the native factor as it is.
                case Skills.SkillType.Ride:      if (LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.ToggleRide)) factor *= RideXpMult; break;
                case Skills.SkillType.Swim:      if (LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.ToggleSwim)) factor *= SwimXpMult; break;
                case Skills.SkillType.Run:       break;
                case Skills.SkillType.Dodge:     if (LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.ToggleDodge)) factor *= DodgeXpMult; break;
                case Skills.SkillType.Crossbows: if (LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.ToggleCrossbow)) factor *= CrossbowXpMult; break;
                // One-shot suppression: Character_Damage_Track sets the flag after a Knives hit on
                // a tamed target, and the next Knives raise from any source is zeroed and clears
                // it.
                case Skills.SkillType.Knives:
                    if (_suppressNextWeaponXp) { factor = 0f; _suppressNextWeaponXp = false; }
                    break;
                case Skills.SkillType.Blocking:  if (LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.ToggleBlock)) factor *= BlockXpMult; break;
                case Skills.SkillType.Cooking:   if (LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.ToggleCooking)) factor *= CookingXpMult; break;
                case Skills.SkillType.Crafting:  if (LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.ToggleCrafting)) factor *= CraftingXpMult; break;
                // Survival blocks and minigames
                case Skills.SkillType.Farming:   if (LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.ToggleFarming)) factor *= FarmingXpMult; break;
                case Skills.SkillType.Fishing:   if (LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.ToggleFishing)) factor *= FishingXpMult; break;
            }

            // The final factor becomes the amount RestoreOverflowAfterRaise replays and the
            // fallback gain shown when the accumulator difference cannot measure it.
            _raiseFactorFinal = factor;
        }

        // ------------------------------------------------------------------
        //  Post-XP: restore overflow, show the gain and grant the Jump weight bonus.
        //  The owning player is resolved from m_player or the Skills component.
        // ------------------------------------------------------------------
        [HarmonyPostfix, HarmonyPatch(typeof(Skills), "RaiseSkill")]
        private static void RaiseSkill_ShowFloat(Skills __instance, Skills.SkillType skillType)
        {
            // Award already restored overflow and posted its own message, so internal raises stop
            // here; this also stops the Jump weight award below from recursing.
            if (_internalAward) return; // Award already produced popup + chat
            // The owner comes from the private m_player field first and from a Player component on
            // the same object second.
            Player player = null;
            if (__instance != null)
            {
                FieldInfo playerField = AccessTools.Field(typeof(Skills), "m_player");
                if (playerField != null)
                    player = playerField.GetValue(__instance) as Player;
                if (player == null)
                    player = __instance.GetComponent<Player>();
            }
            // Raises for remote players are ignored; only the owning client adjusts and reports
            // its own skills.
            if (player == null || !player.IsOwner()) return;

            // Runs before the gain is measured so the reported progress reflects the restored
            // accumulator.
            RestoreOverflowAfterRaise(__instance, skillType, _raiseFactorFinal, _accBeforeRaise);

            // After a level-up the accumulator drops, making the difference zero or negative; for
            // example 18.0 before and 0.5 after gives -17.5, so the factor is shown instead.
            float accAfter = ReadSkillAccumulator(__instance, skillType);
            float gained = accAfter - _accBeforeRaise;
            if (gained <= 0.001f && _raiseFactorFinal > 0.001f) gained = _raiseFactorFinal;
            // A zeroed factor, such as suppressed Knives XP, shows nothing because both the
            // difference and the factor are at or below 0.001.
            if (gained > 0.001f) NotifyXpTopLeft(__instance, player, skillType, gained);

            // Jump XP bonus scales with inventory weight. Can be disabled via the config toggle.
            if (skillType == Skills.SkillType.Jump && _raiseFactorFinal > 0f
                && LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.ToggleJump))
            {
                // If the inventory cannot be read, weight stays 0 and no bonus is paid.
                float weight = 0f;
                try { weight = player.GetInventory().GetTotalWeight(); } catch { }
                // Linear between 0 and JumpWeightMax, capped at JumpWeightBonusMax.
                float ratio = Mathf.Clamp01(weight / JumpWeightMax);
                // At 450 weight: ratio 0.45, bonus 1.35. The bonus is paid only when the native
                // Jump grant had a positive factor.
                float bonus = Mathf.Lerp(0f, JumpWeightBonusMax, ratio);
                // This Award triggers a nested RaiseSkill that overwrites the static pre-raise
                // fields, which is why it comes after the restore and the notification.
                if (bonus > 0.01f)
                    Award(player, Skills.SkillType.Jump, bonus, $"jump weight +{bonus:F2}");
            }
        }

        /// <summary>Recomputes level and accumulator after a native level-up so overflow XP is kept.</summary>
        private static void RestoreOverflowAfterRaise(Skills skills, Skills.SkillType skillType, float amount, float accBefore)
        {
            // A zero or negative replay amount, such as a suppressed Knives grant, leaves the
            // skill untouched; all failures are swallowed.
            if (skills == null || amount <= 0f) return;
            try
            {
                // The same reflection lookups as ApplyXpWithOverflow; if any is missing the native
                // result is kept.
                MethodInfo getSkillMethod = AccessTools.Method(typeof(Skills), "GetSkill", new Type[] { typeof(Skills.SkillType) });
                object skillObj = getSkillMethod != null ? getSkillMethod.Invoke(skills, new object[] { skillType }) : null;
                Skills.Skill skill = skillObj as Skills.Skill;
                FieldInfo accField = AccessTools.Field(typeof(Skills.Skill), "m_accumulator");
                FieldInfo levelField = AccessTools.Field(typeof(Skills.Skill), "m_level");
                if (skill == null || accField == null || levelField == null) return;

                // Despite its name this holds the level after the native raise.
                float oldLevel = (float)levelField.GetValue(skill);
                // Without a level-up there is nothing to recover.
                if (oldLevel <= _levelBeforeRaise) return;

                // Replays the raise with the formula instead of GetNextLevelRequirement. Level 10
                // with 15 before and factor 10 gives 25; one level crossed subtracts 18.74,
                // leaving 6.26.
                float overflow = accBefore + amount;
                for (float lvl = _levelBeforeRaise; lvl < oldLevel; lvl++)
                {
                    float needed = Mathf.Pow(lvl + 1f, LevelRequirementExponent) / 2f + 0.5f;
                    overflow -= needed;
                }

                float newLevel = oldLevel;
                int guard = 0;
                // Keeps levelling while the remainder covers the next requirement, stopping at
                // level 100 or after 100 passes. With 25 left at level 11, the need of 21.28 is
                // met, so the skill reaches 12 with 3.72.
                while (newLevel < 100f && overflow > 0f && guard++ < 100)
                {
                    float need = Mathf.Pow(newLevel + 1f, LevelRequirementExponent) / 2f + 0.5f;
                    if (overflow < need) break;
                    overflow -= need;
                    newLevel++;
                }

                // The level is never set below what native code produced and never above 100.
                levelField.SetValue(skill, Mathf.Min(100f, Mathf.Max(oldLevel, newLevel)));
                // At level 100 the accumulator is cleared; otherwise it takes the remainder,
                // clamped at 0.
                accField.SetValue(skill, newLevel >= 100f ? 0f : Mathf.Max(0f, overflow));
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 on any failure, so callers cannot tell an unreadable skill from an empty
        /// accumulator.
        /// </summary>
        private static float ReadSkillAccumulator(Skills skills, Skills.SkillType skillType)
        {
            if (skills == null) return 0f;
            try
            {
                MethodInfo getSkillMethod = AccessTools.Method(typeof(Skills), "GetSkill", new Type[] { typeof(Skills.SkillType) });
                object skillObj = getSkillMethod != null ? getSkillMethod.Invoke(skills, new object[] { skillType }) : null;
                Skills.Skill skill = skillObj as Skills.Skill;
                FieldInfo accField = AccessTools.Field(typeof(Skills.Skill), "m_accumulator");
                if (skill != null && accField != null) return (float)accField.GetValue(skill);
            }
            catch { }
            return 0f;
        }

        /// <summary>
        /// Same lookup as ReadSkillAccumulator, returning 0 when the level cannot be read.
        /// </summary>
        private static float ReadSkillLevel(Skills skills, Skills.SkillType skillType)
        {
            if (skills == null) return 0f;
            try
            {
                MethodInfo getSkillMethod = AccessTools.Method(typeof(Skills), "GetSkill", new Type[] { typeof(Skills.SkillType) });
                object skillObj = getSkillMethod != null ? getSkillMethod.Invoke(skills, new object[] { skillType }) : null;
                Skills.Skill skill = skillObj as Skills.Skill;
                FieldInfo levelField = AccessTools.Field(typeof(Skills.Skill), "m_level");
                if (skill != null && levelField != null) return (float)levelField.GetValue(skill);
            }
            catch { }
            return 0f;
        }

        /// <summary>
        /// Posts a top-left HUD line such as "Cooking +4  [6.26/21.28]  Lv 11". It does nothing
        /// when the config entry is missing or off, when there is no player, or when the gain is
        /// 0.001 or less.
        /// </summary>
        private static void NotifyXpTopLeft(Skills skills, Player player, Skills.SkillType skillType, float gained)
        {
            if (LogicalExperiencePlugin.ShowXpTopLeft == null || !LogicalExperiencePlugin.ShowXpTopLeft.Value) return;
            if (player == null || gained <= 0.001f) return;

            // If the skill cannot be read the progress part stays empty and the message is still
            // sent.
            string progress = "";
            try
            {
                MethodInfo getSkillMethod = AccessTools.Method(typeof(Skills), "GetSkill", new Type[] { typeof(Skills.SkillType) });
                object skillObj = getSkillMethod != null ? getSkillMethod.Invoke(skills, new object[] { skillType }) : null;
                Skills.Skill skill = skillObj as Skills.Skill;
                if (skill != null)
                {
                    FieldInfo accField = AccessTools.Field(typeof(Skills.Skill), "m_accumulator");
                    FieldInfo levelField = AccessTools.Field(typeof(Skills.Skill), "m_level");
                    MethodInfo nextReq = AccessTools.Method(typeof(Skills.Skill), "GetNextLevelRequirement");
                    float acc = accField != null ? (float)accField.GetValue(skill) : 0f;
                    float level = levelField != null ? (float)levelField.GetValue(skill) : 0f;
                    float req = 0f;
                    if (nextReq != null)
                    {
                        // The requirement is for the stored level, so at level 11 the fallback
                        // shows 21.28.
                        try { req = (float)nextReq.Invoke(skill, null); } catch { req = Mathf.Pow(level + 1f, LevelRequirementExponent) / 2f + 0.5f; }
                    }
                    else req = Mathf.Pow(level + 1f, LevelRequirementExponent) / 2f + 0.5f;
                    // The level is truncated to an integer for display.
                    progress = $"  [{acc:F2}/{req:F2}]  Lv {(int)level}";
                }
            }
            catch { }

            // Rounded the same way as popups, but fractional gains get two decimals: 0.1 shows as
            // "0.10".
            string gainedStr = (gained >= 10f || Mathf.Abs(gained - Mathf.Round(gained)) < 0.05f)
                ? gained.ToString("F0") : gained.ToString("F2");
            try
            {
                // The skill is written by its enum name; a failing Message call is swallowed.
                player.Message(MessageHud.MessageType.TopLeft, $"{skillType} +{gainedStr}{progress}");
            }
            catch { }
        }

        // ------------------------------------------------------------------
        //  Backstab XP (living targets) + kill-bonus XP for player-weapon and minion kills.
        // ------------------------------------------------------------------
        private struct KillInfo
        {
            /// <summary>
            /// The player credited with the hit; OnDeath and the burn poll only act on entries with
            /// a player.
            /// </summary>
            public Player Player;
            public Skills.SkillType Skill;
            /// <summary>
            /// Time.time when recorded; OnDeath accepts entries up to 8 seconds old and ember
            /// entries expire after 12.
            /// </summary>
            public float Time;
        }

        /// <summary>
        /// Latest attributed hit per victim network id, overwritten on each new hit and removed
        /// when a kill bonus is paid for that victim.
        /// </summary>
        private static readonly Dictionary<ZDOID, KillInfo> LastHit = new Dictionary<ZDOID, KillInfo>();
        /// <summary>
        /// Time of the last kill bonus per victim id; a second bonus for the same id within 3
        /// seconds is refused.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> RecentKills = new Dictionary<ZDOID, float>();
        /// <summary>
        /// First ignition per victim id, not refreshed within its 12-second window; read by the
        /// fire-kill check and the per-second burn poll.
        /// </summary>
        private static readonly Dictionary<ZDOID, KillInfo> EmberIgnite = new Dictionary<ZDOID, KillInfo>();
        /// <summary>
        /// Same 3-second dedupe keyed by Unity instance id, which still works for victims whose
        /// ZDOID is None.
        /// </summary>
        private static readonly Dictionary<int, float> RecentKillInstances = new Dictionary<int, float>();

        /// <summary>
        /// True only while Award is running; read by both RaiseSkill patches.
        /// </summary>
        private static bool _internalAward = false;
        // Avoid double-counting vs Destructible (MineRock5::Damage forwards to Destructible::Damage in vanilla).
        private static float _lastMineBonusTime = -999f;

        /// <summary>Backstab against a living mob: only if victim was not alerted before this hit.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Character), "Damage")]
        private static void Character_Damage_Backstab(Character __instance, HitData hit)
        {
            // As a prefix this runs before the damage lands, so IsDead reflects the victim's state
            // before the hit.
            if (hit == null) return;
            Character attacker = hit.GetAttacker();
            Player player = attacker as Player;
            if (player == null || !player.IsOwner()) return;
            if (__instance == null || __instance.IsDead() || __instance.IsPlayer()) return;
            // Only hits whose backstab multiplier is above 1.01 count.
            if (hit.m_backstabBonus <= 1.01f) return;

            // Falls back to a BaseAI component when GetBaseAI throws or returns null; victims
            // without AI give no Sneak XP.
            BaseAI ai = null;
            try { ai = __instance.GetBaseAI(); } catch { }
            if (ai == null) ai = __instance.GetComponent<BaseAI>();
            if (ai == null) return;

            // Starts as alerted, and a throwing IsAlerted returns early, so an unknown alert state
            // never pays.
            bool victimAlerted = true;
            try { victimAlerted = ai.IsAlerted(); } catch { return; }
            // Backstabs while alerted are contested fights, not stealth.
            if (victimAlerted) return;
            if (!LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.ToggleSneak)) return;

            Vector3 popPos = __instance.transform.position + Vector3.up * 1.2f;
            // Every qualifying hit pays the flat amount; the reason does not start with "KILL", so
            // only the top-left message is shown.
            Award(player, Skills.SkillType.Sneak, SneakBackstabXp, "backstab", popPos);
        }

        /// <summary>Victim health before native Character.Damage applies (for kill detection).</summary>
        private static float _preHitHealth;
        /// <summary>Skip the next Knives skill grant after hitting a non-hostile target.</summary>
        private static bool _suppressNextWeaponXp;
        /// <summary>Next time (Time.time) to scan EmberIgnite for burn ticks (throttled).</summary>
        private static float _nextEmberBurnPoll;

        /// <summary>
        /// Stores victim health before native damage. It is reset to 0 first so a null victim or
        /// hit leaves 0, which the postfix reads as not alive before the hit.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Character), "Damage")]
        private static void Character_Damage_TrackPrefix(Character __instance, HitData hit)
        {
            _preHitHealth = 0f;
            if (__instance == null || hit == null) return;
            _preHitHealth = __instance.GetHealth();
        }

        /// <summary>Track last hit per enemy ZDO for kill bonus + skill attribution.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Character), "Damage")]
        private static void Character_Damage_Track(Character __instance, HitData hit)
        {
            // Player victims and null hits are ignored entirely.
            if (hit == null || __instance == null || __instance.IsPlayer()) return;
            Character attacker = hit.GetAttacker();
            Player player = attacker as Player;
            // Hits by non-player characters, or by players this client does not own, only go on to
            // the summon path.
            if (player == null || !player.IsOwner())
            {
                // Tame skeleton / summoned archer etc. — attribute kill to owner (see GetSummonOwner).
                if (attacker != null && !attacker.IsPlayer())
                {
                    // Summon kills pay the kill bonus as Blood Magic to the resolved owner, and
                    // only when both the blood and kill toggles are on.
                    Player owner = GetSummonOwner(attacker);
                    if (owner != null && owner.IsOwner()
                        && LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.ToggleBlood)
                        && LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.ToggleKillXp))
                    {
                        // A kill is this hit taking the victim from positive health to dead or
                        // zero health.
                        bool victimAlive = _preHitHealth > 0f;
                        bool victimDead = __instance.IsDead() || __instance.GetHealth() <= 0f;
                        if (victimAlive && victimDead)
                        {
                            Skills.SkillType bloodKillSkill = GetBloodMagicSkill();
                            // The default enum value marks a Blood Magic skill that could not be
                            // found, and then no bonus is paid.
                            if (bloodKillSkill != default) GiveKillBonus(__instance, owner, bloodKillSkill);
                        }
                    }
                }
                return;
            }

            // The skill comes from the weapon. If that is the enum's default value and the weapon
            // is a Staff of Embers, Elemental Magic is used; otherwise the fallback is Unarmed,
            // which also covers a missing weapon.
            Skills.SkillType skill = default;
            ItemDrop.ItemData weapon = null;
            try { weapon = player.GetCurrentWeapon(); } catch { }
            if (weapon?.m_shared != null) skill = weapon.m_shared.m_skillType;
            if (skill == default && IsStaffOfEmbers(weapon)) skill = GetElementalMagicSkill();
            if (skill == default) skill = Skills.SkillType.Unarmed;
            bool usingStaffOfEmbers = IsStaffOfEmbers(weapon);

            // Friendly / tame hits are not combat — never credit weapon XP.
            if (IsNonHostileTarget(__instance, player))
            {
                // Tamed targets record no hit and pay no kill bonus; only Knives also suppresses
                // its next native grant through the prefix flag.
                if (skill == Skills.SkillType.Knives) _suppressNextWeaponXp = true;
            }
            else
            {
                // Overwrites any earlier entry, including an ember ignition, so the latest hit
                // decides the skill OnDeath credits.
                RecordLastHit(__instance, player, skill);
                if (LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.ToggleEmbers)
                    && (usingStaffOfEmbers
                        || (IsElementalSkill(skill) && IsStaffOfEmbers(weapon))))
                    RecordEmberIgnite(__instance, player);

                // Fireball / Staff of Embers: SE_Burning DOT kills have no weapon HitData — credit
                // elemental magic if we ignited them recently (read this hit before native applies SE).
                bool victimAlive = _preHitHealth > 0f;
                // A kill is switched to Elemental Magic when the killing weapon is the staff, or
                // when the hit carried fire damage and the victim was ignited within 12 seconds.
                bool victimDead = __instance.IsDead() || __instance.GetHealth() <= 0f;
                if (victimAlive && victimDead)
                {
                    if (usingStaffOfEmbers
                        || (hit.m_damage.m_fire > 0f && HasRecentEmberIgnite(__instance)))
                        skill = GetElementalMagicSkill();
                    GiveKillBonus(__instance, player, skill);
                }
            }
        }

        // ------------------------------------------------------------------
        //  Elemental magic / Staff of Embers. Fireball AoE bursts have no attacker — handled via
        //  EmberIgnite fallback after SE_Burning ticks or Projectile::OnHit ownership.
        // ------------------------------------------------------------------

        private static bool IsStaffOfEmbers(ItemDrop.ItemData weapon)
        {
            // Identifies the staff by name: the drop prefab name first, then the shared item name,
            // lowercased with "$item_" and "(Clone)" removed. "StaffFireball(Clone)" becomes
            // "stafffireball" and matches.
            if (weapon == null) return false;
            string pn = "";
            try { if (weapon.m_dropPrefab != null) pn = weapon.m_dropPrefab.name ?? ""; } catch { }
            if (string.IsNullOrEmpty(pn))
            {
                try { pn = weapon.m_shared?.m_name ?? ""; }
                catch { return false; }
            }
            pn = pn
                .Replace("$item_", "")
                .Replace("(Clone)", "")
                .ToLowerInvariant();

            // Torches, campfires and hearths are never Staff of Embers.
            if (pn.Contains("torch") || pn.Contains("campfire") || pn.Contains("hearth"))
                return false;
            // Vanilla Staff of Embers asset is StaffFireball.
            if (pn.Contains("stafffireball") || pn == "stafffireball") return true;
            // Looser matches accept any name with "staff" plus "ember", "fireball" or "fire";
            // names containing "torch", "campfire" or "hearth" were rejected above.
            if (pn.Contains("staff") && (pn.Contains("ember") || pn.Contains("fireball"))) return true;
            if (pn.Contains("staff") && pn.Contains("fire")) return true;
            return false;
        }

        /// <summary>
        /// Looks the skill up by enum name on each call and returns the enum's default value when
        /// neither spelling parses; callers treat that value as "skill unavailable".
        /// </summary>
        private static Skills.SkillType GetElementalMagicSkill()
        {
            try { return (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), "ElementalMagic"); }
            catch
            {
                try { return (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), "Elemental magic"); }
                catch { return default; }
            }
        }

        /// <summary>Summoned skeleton archers / tame allies: resolve the summoning player from ZDO.</summary>
        private static Player GetSummonOwner(Character minion)
        {
            // Finds the player id stored in the minion's ZDO under "owner", "tamer" or
            // "spawn_master", trying them in that order, and returns the first loaded player with
            // that id.
            if (minion == null || minion.IsPlayer()) return null;
            try
            {
                ZDO z = null;
                FieldInfo nv = AccessTools.Field(typeof(Character), "m_nview");
                if (nv != null)
                {
                    // The ZNetView comes from the private m_nview field first, then from a
                    // component on the minion.
                    if (nv.GetValue(minion) is ZNetView n && n != null && n.IsValid()) z = n.GetZDO();
                }
                if (z == null)
                {
                    var n = minion.GetComponent<ZNetView>();
                    if (n != null && n.IsValid()) z = n.GetZDO();
                }
                if (z == null) return null;

                foreach (string key in new[] { "owner", "tamer", "spawn_master" })
                {
                    long pid = 0;
                    // A key that throws or holds 0 is skipped and the next key is tried.
                    try { pid = z.GetLong(key, 0); } catch { continue; }
                    if (pid == 0) continue;
                    try
                    {
                        foreach (Player pl in Player.GetAllPlayers())
                        {
                            if (pl != null && pl.GetPlayerID() == pid) return pl;
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // Tamed summons without an owner id in the ZDO: credit the local player, but not tamed animals.
            try
            {
                // Without a stored id only tamed minions qualify, and they are credited to the
                // local player, whoever summoned them.
                if (!minion.IsTamed() || Player.m_localPlayer == null) return null;
                string mn = (minion.name ?? "").Replace("(Clone)", "").ToLowerInvariant();
                // Names containing these animal or vehicle words never count as summons.
                if (mn.Contains("boar") || mn.Contains("wolf") || mn.Contains("lox") || mn.Contains("asksvin")
                    || mn.Contains("chicken") || mn.Contains("neck") || mn.Contains("hare") || mn.Contains("deer")
                    || mn.Contains("ship") || mn.Contains("cart") || mn.Contains("bjorn")) return null;
                // Only skeleton, spirit, ghost, wraith or summoned-troll names count as ally
                // summons; any other tamed name returns null.
                bool allySummon = mn.Contains("skeleton") || mn.Contains("spirit") || mn.Contains("ghost")
                    || mn.Contains("wraith") || (mn.Contains("troll") && mn.Contains("summon"));
                if (allySummon) return Player.m_localPlayer;
            }
            catch { }
            return null;
        }

        private static void RecordEmberIgnite(Character target, Player player)
        {
            // Does nothing without a target or player, or when Elemental Magic cannot be resolved.
            if (target == null || player == null) return;
            Skills.SkillType emberSkill = GetElementalMagicSkill();
            if (emberSkill == default) return;
            ZDOID id = target.GetZDOID();
            // Do not refresh the window on every burn tick — that keeps old fireballs "recent" forever.
            if (EmberIgnite.TryGetValue(id, out KillInfo prev) && (Time.time - prev.Time) <= 12f) return;
            // A new entry is written only if none exists or the old one is more than 12 seconds
            // old: an ignition at t=0 is kept through a hit at t=5 and replaced by one at t=13.
            EmberIgnite[id] = new KillInfo
            {
                Player = player,
                Skill = emberSkill,
                Time = Time.time,
            };
            // The same entry also goes into LastHit so OnDeath can credit Elemental Magic for a
            // burn death within 8 seconds.
            LastHit[id] = EmberIgnite[id];
        }

        /// <summary>
        /// True within 12 seconds of the recorded first ignition, however many hits came after it.
        /// </summary>
        private static bool HasRecentEmberIgnite(Character target)
        {
            if (target == null) return false;
            ZDOID id = target.GetZDOID();
            if (!EmberIgnite.TryGetValue(id, out KillInfo info)) return false;
            return (Time.time - info.Time) <= 12f;
        }

        /// <summary>
        /// Small Elemental XP per second while an ignited enemy still has SE_Burning.
        /// </summary>
        private static void PollEmberBurnXp(Player player)
        {
            // Called every frame from Player.Update but throttled to once per second through the
            // shared next-poll time.
            if (player == null || !player.IsOwner()) return;
            if (!LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.ToggleEmbers)) return;
            if (EmberIgnite.Count == 0) return;
            if (Time.time < _nextEmberBurnPoll) return;
            _nextEmberBurnPoll = Time.time + 1f;

            Skills.SkillType skill = GetElementalMagicSkill();
            if (skill == default) return;

            // Iterates over a copy of the keys because expired or dead entries are removed during
            // the loop.
            var ids = new List<ZDOID>(EmberIgnite.Keys);
            foreach (ZDOID id in ids)
            {
                if (!EmberIgnite.TryGetValue(id, out KillInfo info)) continue;
                // Entries credited to other players are left for their own poll.
                if (info.Player != player) continue;
                // Entries older than 12 seconds are removed even while the target still burns.
                if (Time.time - info.Time > 12f) { EmberIgnite.Remove(id); continue; }

                Character c = null;
                try
                {
                    if (ZNetScene.instance != null)
                    {
                        // The victim is looked up by its network id in the current scene; missing
                        // or dead victims have their entry removed.
                        GameObject go = ZNetScene.instance.FindInstance(id);
                        if (go != null) c = go.GetComponent<Character>();
                    }
                }
                catch { }
                if (c == null || c.IsDead()) { EmberIgnite.Remove(id); continue; }
                // A live target that has stopped burning keeps its entry until it expires and
                // simply pays nothing on this poll.
                if (!CharacterHasBurning(c)) continue;

                // Pays 0.1 XP per burning entry per poll, so one ignition yields at most about 1.2
                // XP over its 12-second window.
                Award(player, skill, 0.1f, "embers burn");
            }
        }

        private static bool IsElementalSkill(Skills.SkillType skill)
        {
            Skills.SkillType elem = GetElementalMagicSkill();
            return elem != default && skill == elem;
        }

        /// <summary>
        /// Scans the private status-effect list by reflection; an effect counts when its type name
        /// plus its m_name contains "burn" in any case. Any failure returns false.
        /// </summary>
        private static bool CharacterHasBurning(Character c)
        {
            if (c == null) return false;
            try
            {
                SEMan sem = c.GetSEMan();
                if (sem == null) return false;
                FieldInfo field = AccessTools.Field(typeof(SEMan), "m_statusEffects");
                if (field == null) return false;
                // A missing or non-enumerable list is treated as no burning.
                if (!(field.GetValue(sem) is System.Collections.IEnumerable effects)) return false;
                foreach (object raw in effects)
                {
                    if (raw == null) continue;
                    string typeName = raw.GetType().Name;
                    try
                    {
                        FieldInfo nameField = AccessTools.Field(raw.GetType(), "m_name");
                        if (nameField != null)
                        {
                            object nameVal = nameField.GetValue(raw);
                            if (nameVal != null) typeName += " " + nameVal;
                        }
                    }
                    catch { }
                    if (typeName.IndexOf("burn", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>Staff of Embers fireball: burn damage may not carry the attacker,
        /// so record the owner here; credit magic when SE_Burning kills.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Projectile), "OnHit")]
        private static void Projectile_OnHit_Embers(Projectile __instance, Collider collider, Vector3 hitPoint, bool water)
        {
            // Hits without a projectile or collider, and hits on water, are ignored.
            if (__instance == null || collider == null || water) return;
            Player player = null;
            object owner = null;
            try
            {
                // The owner is read from the private m_owner field; only a Player owner is
                // credited directly.
                FieldInfo ownerField = AccessTools.Field(typeof(Projectile), "m_owner");
                if (ownerField != null)
                {
                    owner = ownerField.GetValue(__instance);
                    if (owner is Player pl) player = pl;
                }
            }
            catch { }
            // If the projectile owner cannot be read, the local player is credited, but only while
            // holding a Staff of Embers. A projectile owned by a creature credits nobody.
            if (player == null && owner == null)
            {
                // This fallback runs only when the owner field was unreadable or null, never when
                // a creature owns the projectile.
                try
                {
                    Player local = Player.m_localPlayer;
                    if (local != null && local.IsOwner() && IsStaffOfEmbers(local.GetCurrentWeapon()))
                        player = local;
                }
                catch { }
            }
            if (player == null || !player.IsOwner()) return;

            // The projectile must come from a player holding the staff, or have a fire-like name
            // such as "fireball", "ember", "stafffire" or "fire_ball".
            bool embersWeapon = IsStaffOfEmbers(player.GetCurrentWeapon());
            string projName = "";
            try { projName = __instance.name ?? ""; } catch { }
            projName = projName.Replace("(Clone)", "").ToLowerInvariant();
            bool projFire = projName.Contains("fireball") || projName.Contains("ember")
                          || projName.Contains("stafffire") || projName.Contains("fire_ball");
            // Other projectiles are not Staff of Embers.
            if (!embersWeapon && !projFire) return;

            // The victim is the Character above the hit collider; player victims are skipped.
            Character victimChar = collider.GetComponentInParent<Character>();
            if (victimChar == null || victimChar.IsPlayer()) return;
            if (!LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.ToggleEmbers)) return;
            // Records the ignition and the last hit, so a later burn death inside the OnDeath
            // window is credited to Elemental Magic.
            RecordEmberIgnite(victimChar, player);
            Skills.SkillType ignSkill = GetElementalMagicSkill();
            if (ignSkill != default) RecordLastHit(victimChar, player, ignSkill);
        }

        /// <summary>
        /// Only tamed victims, or a null victim, count as non-hostile; an IsTamed failure counts as
        /// hostile.
        /// </summary>
        private static bool IsNonHostileTarget(Character victim, Player player)
        {
            if (victim == null) return true;
            try { if (victim.IsTamed()) return true; } catch { }
            return false;
        }

        /// <summary>
        /// Each new hit replaces the previous entry, so the latest attacker and skill win.
        /// </summary>
        private static void RecordLastHit(Character target, Player player, Skills.SkillType skill)
        {
            if (target == null || player == null) return;
            LastHit[target.GetZDOID()] = new KillInfo
            {
                Player = player,
                Skill = skill,
                Time = Time.time,
            };
        }

        /// <summary>
        /// Pays the kill bonus once per victim: Damage and OnDeath can both report the same death,
        /// so the network-id and instance-id checks refuse a repeat within 3 seconds.
        /// </summary>
        private static void GiveKillBonus(Character victim, Player player, Skills.SkillType skill)
        {
            if (player == null) return;
            if (!LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.ToggleKillXp)) return;

            ZDOID id = victim != null ? victim.GetZDOID() : ZDOID.None;
            // Avoid double-counting: Damage and OnDeath can both report the same kill.
            if (id != ZDOID.None && RecentKills.TryGetValue(id, out float recent) && Time.time - recent < 3f) return;
            // The instance timestamp is stored before the XP is computed, so even a kill that pays
            // nothing blocks repeats for 3 seconds.
            int victimInst = 0;
            if (victim != null)
            {
                victimInst = victim.GetInstanceID();
                if (RecentKillInstances.TryGetValue(victimInst, out float recentInst) && Time.time - recentInst < 3f)
                    return;
                RecentKillInstances[victimInst] = Time.time;
            }
            if (id != ZDOID.None) RecentKills[id] = Time.time;

            float baseXp = XpData.GetKillBaseXp(victim);
            // GetLevel minus 1 gives the star count: level 1 pays x1, level 2 pays x2, level 3 or
            // higher pays x4.
            int victimLevel = Mathf.Max(0, victim.GetLevel() - 1);
            float levelMult = 1f;
            if (victimLevel >= 1) levelMult *= 2f;
            if (victimLevel >= 2) levelMult *= 2f;
            // The product is also multiplied by KillBonusMultiplier; a base of 5 on a level 3
            // victim pays 5 × 4 × 1 = 20.
            float finalXp = baseXp * levelMult * KillBonusMultiplier;
            if (finalXp <= 0f) return;

            // The popup rises 1.5 above the player unless the victim's position can be read, in
            // which case it sits 1.2 above the victim.
            Vector3 popPos = player.transform.position + Vector3.up * 1.5f;
            string victimName = "enemy";
            if (victim != null)
            {
                try
                {
                    popPos = victim.transform.position + Vector3.up * 1.2f;
                    victimName = victim.name.Replace("(Clone)", "");
                }
                catch { }
            }
            // The "KILL" prefix on the reason is what makes Award show the floating popup.
            Award(player, skill, finalXp, $"KILL {victimName} base={baseXp:F1} x{levelMult}", popPos);

            // The last-hit entry is dropped once paid, so OnDeath finds nothing to credit for this
            // victim.
            if (id != ZDOID.None) LastHit.Remove(id);
        }

        /// <summary>Fallback kill detection when Damage does not detect the kill for this attacker type.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Character), "OnDeath")]
        private static void Character_OnDeath(Character __instance)
        {
            // Covers deaths that the Damage postfix did not see as kills, using the last recorded
            // hit if it is at most 8 seconds old; GiveKillBonus refuses duplicates.
            if (__instance == null || __instance.IsPlayer()) return;
            ZDOID id = __instance.GetZDOID();
            if (LastHit.TryGetValue(id, out KillInfo info) && info.Player != null && Time.time - info.Time <= 8f)
            {
                GiveKillBonus(__instance, info.Player, info.Skill);
            }
        }

        // ------------------------------------------------------------------
        //  Tree / log hit: extra Woodcutting XP.
        // ------------------------------------------------------------------
        [HarmonyPostfix, HarmonyPatch(typeof(TreeBase), "Damage")]
        private static void TreeBase_Damage(TreeBase __instance, HitData hit)
        {
            // Both tree patches pass the hit object's name to the shared helper.
            AwardWoodBonus(__instance != null ? __instance.name : null, hit);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(TreeLog), "Damage")]
        private static void TreeLog_Damage(TreeLog __instance, HitData hit)
        {
            AwardWoodBonus(__instance != null ? __instance.name : null, hit);
        }

        /// <summary>
        /// Pays the per-prefab Woodcutting amount from XpData to the owning player; amounts of 0.01
        /// or less are skipped.
        /// </summary>
        private static void AwardWoodBonus(string prefabName, HitData hit)
        {
            if (hit == null || string.IsNullOrEmpty(prefabName)) return;
            Character attacker = hit.GetAttacker();
            Player player = attacker as Player;
            if (player == null || !player.IsOwner()) return;
            if (!LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.ToggleWood)) return;
            float bonus = XpData.GetTreeXp(prefabName);
            if (bonus > 0.01f)
                Award(player, Skills.SkillType.WoodCutting, bonus, $"tree {prefabName}");
        }

        // ------------------------------------------------------------------
        //  Mining bonus: extra Pickaxe XP on each successful mining strike.
        //  Amount scales with tool tier.
        // ------------------------------------------------------------------
        [HarmonyPostfix, HarmonyPatch(typeof(MineRock5), "Damage")]
        private static void MineRock5_Damage(MineRock5 __instance, HitData hit)
        {
            // MineRock5 and MineRock hits go straight to the shared helper, which checks the
            // weapon itself.
            if (__instance == null) return;
            AwardMineBonus(__instance, hit);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(MineRock), "Damage")]
        private static void MineRock_Damage(MineRock __instance, HitData hit)
        {
            if (__instance == null) return;
            AwardMineBonus(__instance, hit);
        }

        /// <summary>
        /// Destructible hits count only for a player attacker holding a pickaxe, unlike the
        /// MineRock patches, which also accept hits with no attacker.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Destructible), "Damage")]
        private static void Destructible_Damage(Destructible __instance, HitData hit)
        {
            if (__instance == null) return;
            // Only fire when attacker used a pickaxe.
            if (hit == null) return;
            Character attacker = hit.GetAttacker();
            Player player = attacker as Player;
            if (player == null) return;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon?.m_shared == null) return;
            if (weapon.m_shared.m_skillType != Skills.SkillType.Pickaxes) return;
            AwardMineBonus(__instance, hit);
        }

        // ------------------------------------------------------------------
        //  Mining bonus body (called by the MineRock5/MineRock/Destructible Damage patches).
        // ------------------------------------------------------------------
        private static void AwardMineBonus(Component component, HitData hit)
        {
            if (hit == null) return;
            // Dedupe: MineRock5.Damage calls base.Damage (Destructible) which fires again.
            if (Time.time - _lastMineBonusTime < 0.05f) return;
            // Hits by another character credit nobody; only hits with no attacker at all fall back
            // to the local player.
            Character attacker = hit.GetAttacker();
            Player player = attacker as Player;
            // Hits without an attacker fall back to the local player, who still must hold a
            // pickaxe. A creature's hit credits nobody.
            if (player == null && attacker == null)
            {
                // The fallback player still has to be the owner and hold a pickaxe.
                try { player = Player.m_localPlayer; } catch { }
            }
            if (player == null || !player.IsOwner()) return;
            ItemDrop.ItemData weapon = null;
            try { weapon = player.GetCurrentWeapon(); } catch { }
            if (weapon?.m_shared == null) return;
            if (weapon.m_shared.m_skillType != Skills.SkillType.Pickaxes) return;
            if (!LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.TogglePickaxe)) return;
            // Tier 0 pays nothing and leaves the dedupe time unchanged.
            float bonus = GetPickaxeTierBonus(weapon);
            if (bonus <= 0.01f) return;
            // Set only when a bonus is paid, so the 0.05-second dedupe window begins at an actual
            // grant.
            _lastMineBonusTime = Time.time;
            Award(player, Skills.SkillType.Pickaxes, bonus, $"pickaxe tier +{bonus:F0}");
        }

        /// <summary>
        /// Maps tool tier to a bonus: 0 or less pays 0, 1 pays 1, 2 pays 2, and 3 or higher pays 3.
        /// The name-based fallback runs only if reading the tier throws.
        /// </summary>
        private static float GetPickaxeTierBonus(ItemDrop.ItemData weapon)
        {
            if (weapon == null) return 0f;
            try
            {
                int tier = weapon.m_shared.m_toolTier;
                if (tier <= 0) return 0f;
                if (tier == 1) return 1f;
                if (tier == 2) return 2f;
                return 3f;
            }
            catch { }
            string prefab = "";
            try { if (weapon.m_dropPrefab != null) prefab = weapon.m_dropPrefab.name; else if (weapon.m_shared != null) prefab = weapon.m_shared.m_name ?? ""; }
            catch { }
            prefab = prefab.Replace("$item_", "").Replace("(Clone)", "").ToLowerInvariant();
            // In the fallback, "iron" without "black" pays 2, while "black", "flametal" or "blood"
            // pays 3.
            if (prefab.Contains("antler")) return 0f;
            if (prefab.Contains("bronze")) return 1f;
            if (prefab.Contains("iron") && !prefab.Contains("black")) return 2f;
            if (prefab.Contains("black") || prefab.Contains("flametal") || prefab.Contains("blood")) return 3f;
            return 0f;
        }

        // ------------------------------------------------------------------
        //  Crafting / cooking bonus: flat XP on each craft, by station
        //  (workbench 1, forge 2, black forge / galdr table 3).
        // ------------------------------------------------------------------
        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static void InventoryGui_DoCrafting(InventoryGui __instance, Player player)
        {
            // As a postfix this runs after native crafting, whose Cooking or Crafting grant the
            // RaiseSkill prefix has already scaled.
            if (player == null || !player.IsOwner() || __instance == null) return;
            // The recipe comes from the private m_craftRecipe field; no recipe means no bonus.
            Recipe recipe = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe")?.GetValue(__instance) as Recipe;
            if (recipe == null) return;

            // An item counts as food when it is a Consumable or gives any food, stamina or eitr
            // value.
            bool isFood = false;
            if (recipe.m_item != null)
            {
                ItemDrop.ItemData.SharedData sh = recipe.m_item.m_itemData?.m_shared;
                if (sh != null)
                    isFood = sh.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                        || sh.m_food > 0f || sh.m_foodStamina > 0f || sh.m_foodEitr > 0f;
            }

            string stationKey = GetCraftingStationKey(player, recipe);
            bool cookingStation = IsCookingStationName(stationKey);

            // Food, or anything made at a cooking station, pays Cooking; everything else pays
            // Crafting, each gated by its own toggle.
            if (isFood || cookingStation)
            {
                if (!LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.ToggleCooking)) return;
                float bonus = GetCookingStationBonus(stationKey);
                // A mead station pays 5, the other cooking stations pay 1, and food made with no
                // recognised station pays nothing.
                if (bonus > 0.01f) Award(player, Skills.SkillType.Cooking, bonus, $"cook station +{bonus:F0}");
            }
            else
            {
                if (!LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.ToggleCrafting)) return;
                float bonus = GetCraftingStationBonus(stationKey);
                if (bonus > 0.01f) Award(player, Skills.SkillType.Crafting, bonus, $"craft station +{bonus:F0}");
            }
        }

        /// <summary>
        /// Builds a lowercase key from the current station's object name, component name, m_name
        /// and prefab name. Each part sits in its own try so one failure keeps the rest.
        /// </summary>
        private static string GetCraftingStationKey(Player player, Recipe recipe)
        {
            try
            {
                CraftingStation station = player.GetCurrentCraftingStation();
                if (station != null)
                {
                    string key = "";
                    try
                    {
                        key = station.gameObject != null ? station.gameObject.name : "";
                    }
                    catch { }
                    try
                    {
                        key = key + " " + station.name;
                    }
                    catch { }
                    try
                    {
                        if (station.m_name != null) key = key + " " + station.m_name;
                    }
                    catch { }
                    try
                    {
                        string pn = Utils.GetPrefabName(station.gameObject);
                        if (!string.IsNullOrEmpty(pn)) key = key + " " + pn;
                    }
                    catch { }
                    // A blank key falls through to the recipe's station, which adds its names but
                    // not the prefab name.
                    if (!string.IsNullOrEmpty(key.Trim())) return key.ToLowerInvariant();
                }
            }
            catch { }
            try
            {
                if (recipe?.m_craftingStation != null)
                {
                    CraftingStation cs = recipe.m_craftingStation;
                    string key = "";
                    try
                    {
                        key = cs.gameObject != null ? cs.gameObject.name : "";
                    }
                    catch { }
                    try
                    {
                        key = key + " " + cs.name;
                    }
                    catch { }
                    try
                    {
                        if (cs.m_name != null) key = key + " " + cs.m_name;
                    }
                    catch { }
                    return key.ToLowerInvariant();
                }
            }
            catch { }
            // An empty key makes the crafting bonus 1 and the cooking bonus 0.
            return "";
        }

        /// <summary>
        /// The first match wins, so the black-forge names are checked before plain "forge", which
        /// they contain; unmatched or empty keys pay 1.
        /// </summary>
        private static float GetCraftingStationBonus(string key)
        {
            if (string.IsNullOrEmpty(key)) return 1f;
            if (key.Contains("galdr") || key.Contains("blackforge") || key.Contains("black_forge") || key.Contains("magetable") || key.Contains("mage_table")) return 3f;
            if (key.Contains("forge") || key.Contains("artisan")) return 2f;
            if (key.Contains("workbench") || key.Contains("piece_workbench") || key.Contains("craftingstation")) return 1f;
            if (key.Contains("stonecutter")) return 1f;
            if (key.Contains("cauldron") || key.Contains("mead") || key.Contains("foodprep")) return 0f;
            return 1f;
        }

        /// <summary>
        /// Matches station keys that route a craft to Cooking instead of Crafting.
        /// </summary>
        private static bool IsCookingStationName(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            return key.Contains("mead") || key.Contains("cauldron") || key.Contains("foodprep") || key.Contains("food_prep")
                || key.Contains("preparation") || key.Contains("prep_table") || key.Contains("preptable");
        }

        /// <summary>
        /// "mead" is checked first and pays 5; the other cooking stations pay 1.
        /// </summary>
        private static float GetCookingStationBonus(string key)
        {
            if (string.IsNullOrEmpty(key)) return 0f;
            if (key.Contains("mead")) return 5f;
            if (key.Contains("cauldron") || key.Contains("foodprep") || key.Contains("food_prep")
                || key.Contains("preparation") || key.Contains("prep_table") || key.Contains("preptable")) return 1f;
            return 0f;
        }

        // ------------------------------------------------------------------
        //  Fish catch: Fishing grant by rarity when a fish is picked up.
        // ------------------------------------------------------------------
        [HarmonyPostfix, HarmonyPatch(typeof(ItemDrop), "Pickup")]
        private static void ItemDrop_Pickup(ItemDrop __instance, Humanoid character)
        {
            // Grants Fishing XP whenever the owning player picks up an item whose object name
            // contains "fish" in any case.
            Player player = character as Player;
            if (player == null || !player.IsOwner()) return;
            if (__instance?.m_itemData?.m_shared == null) return;
            string itemId = __instance.name;
            bool isFish = itemId.StartsWith("Fish", StringComparison.OrdinalIgnoreCase)
                || itemId.IndexOf("Fish", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!isFish) return;
            if (!LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.ToggleFishing)) return;
            // The XpData rarity is awarded as-is; a rarity of 0 or less grants nothing, because
            // Award drops it.
            float rarity = XpData.GetFishRarity(itemId);
            Award(player, Skills.SkillType.Fishing, rarity, $"fish {itemId} rarity={rarity:F2}");
        }

        // ------------------------------------------------------------------
        //  Crossbow reload: poll Player.Update for WeaponLoaded false->true.
        // ------------------------------------------------------------------
        private static readonly Dictionary<long, bool> CrossbowWasLoaded = new Dictionary<long, bool>();

        /// <summary>
        /// Also drives the once-per-second ember burn poll, since this postfix runs every frame for
        /// the owning player.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
        private static void Player_Update_CrossbowReload(Player __instance)
        {
            if (__instance == null || !__instance.IsOwner()) return;
            PollEmberBurnXp(__instance);
            ItemDrop.ItemData weapon = null;
            try { weapon = __instance.GetCurrentWeapon(); }
            catch { return; }
            if (weapon?.m_shared == null) return;
            // While no crossbow is held the stored loaded state is not updated, so it still holds
            // the last value seen while a crossbow was in hand.
            if (weapon.m_shared.m_skillType != Skills.SkillType.Crossbows) return;

            bool loaded = false;
            // If IsWeaponLoaded throws, the item's private m_loaded field is read instead; if that
            // fails too the frame is skipped.
            try { loaded = __instance.IsWeaponLoaded(); }
            catch
            {
                try
                {
                    FieldInfo fi = AccessTools.Field(typeof(ItemDrop.ItemData), "m_loaded");
                    if (fi != null) loaded = (bool)fi.GetValue(weapon);
                }
                catch { return; }
            }

            // Keyed by player id. A reload pays once on the false-to-true change; a first-seen
            // player counts as previously unloaded.
            long id = __instance.GetPlayerID();
            bool prev = CrossbowWasLoaded.TryGetValue(id, out bool v) && v;
            CrossbowWasLoaded[id] = loaded;
            if (loaded && !prev)
            {
                if (LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.ToggleCrossbow))
                    Award(__instance, Skills.SkillType.Crossbows, CrossbowReloadXp, "crossbow reload");
            }
        }

        /// <summary>
        /// Case-insensitive set; an item counts as a blood staff when its cleaned name equals or
        /// contains any of these entries.
        /// </summary>
        private static readonly HashSet<string> BloodStaffPrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "StaffRedTroll",
            "StaffGreenRoots",
            "StaffShield",
            "StaffSkeleton",
            "StaffSpiritCaller",
            "StaffFrostOrbs",
        };

        /// <summary>
        /// Uses the drop prefab name first and the shared name second; with neither, the item is
        /// not a blood staff.
        /// </summary>
        private static bool IsBloodStaff(ItemDrop.ItemData weapon)
        {
            if (weapon == null) return false;
            string pn = null;
            try { if (weapon.m_dropPrefab != null) pn = weapon.m_dropPrefab.name; } catch { }
            if (string.IsNullOrEmpty(pn))
            {
                try { pn = weapon.m_shared != null ? weapon.m_shared.m_name : null; }
                catch { return false; }
            }
            if (string.IsNullOrEmpty(pn)) return false;
            // "$item_" and "(Clone)" are stripped before matching, then a substring match covers
            // names with extra prefixes or suffixes.
            string clean = pn.Replace("$item_", "").Replace("(Clone)", "").Trim();
            if (BloodStaffPrefabs.Contains(clean)) return true;
            foreach (string known in BloodStaffPrefabs)
            {
                if (clean.IndexOf(known, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Same name lookup as GetElementalMagicSkill; the enum's default value means Blood Magic
        /// is unavailable.
        /// </summary>
        private static Skills.SkillType GetBloodMagicSkill()
        {
            try { return (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), "BloodMagic"); }
            catch
            {
                try { return (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), "Blood magic"); }
                catch { return default; }
            }
        }

        /// <summary>Rate-limited grant — multiple hooks can fire for one cast.</summary>
        private static float _lastBloodStaffXpTime = -999f;
        /// <summary>Track eitr in Player.Update; primary cast-cost detection.</summary>
        private static float _prevEitr = -1f;

        /// <summary>
        /// Shared by the eitr-drop and UseEitr paths; the 1-second limit stops one cast that both
        /// paths see from paying twice.
        /// </summary>
        private static void TryAwardBloodStaffCast(Player player)
        {
            if (player == null || !player.IsOwner()) return;
            if (Time.time - _lastBloodStaffXpTime < 1.0f) return;
            if (!IsBloodStaff(player.GetCurrentWeapon())) return;
            Skills.SkillType spellSkill = GetBloodMagicSkill();
            if (spellSkill == default) return;
            // The time is stored before the toggle check, so even with Blood XP disabled a
            // detected cast starts the 1-second window.
            _lastBloodStaffXpTime = Time.time;
            if (!LogicalExperiencePlugin.IsEnabled(LogicalExperiencePlugin.ToggleBlood)) return;
            Award(player, spellSkill, BloodStaffCastXp, "blood staff cast");
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
        private static void Player_Update_BloodStaffEitr(Player __instance)
        {
            if (__instance == null || !__instance.IsOwner()) return;
            // Holding anything else clears the baseline, so the next frame with a blood staff only
            // records eitr and awards nothing.
            if (!IsBloodStaff(__instance.GetCurrentWeapon()))
            {
                _prevEitr = -1f;
                return;
            }
            float curEitr = 0f;
            // Falls back to the private m_eitr field; if both reads fail the frame is skipped and
            // the baseline kept.
            try { curEitr = __instance.GetEitr(); }
            catch
            {
                try
                {
                    FieldInfo fi = AccessTools.Field(typeof(Player), "m_eitr");
                    if (fi != null) curEitr = (float)fi.GetValue(__instance);
                }
                catch { return; }
            }
            // A negative baseline marks the first frame with the staff, which only stores the
            // current value.
            if (_prevEitr < 0f) { _prevEitr = curEitr; return; }
            float deltaEitr = _prevEitr - curEitr;
            _prevEitr = curEitr;
            // A drop of at least 8 between two frames counts as a cast: 40 to 30 is 10 and pays,
            // while regeneration gives a negative delta.
            if (deltaEitr >= 8f) TryAwardBloodStaffCast(__instance);
        }

        /// <summary>Backup path: some staff casts route through Character.UseEitr.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Character), "UseEitr")]
        private static void Character_UseEitr_BloodStaff(Character __instance, float eitr)
        {
            // Only spends of 8 eitr or more by a Player count; ownership and the weapon are
            // checked in TryAwardBloodStaffCast.
            if (eitr < 8f) return;
            Player player = __instance as Player;
            if (player == null) return;
            TryAwardBloodStaffCast(player);
        }
    }
}

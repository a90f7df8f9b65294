/*
 * Makes an Alchemist holder's Potions permanent and double strength. Each held Potion gets its
 * buff at once, with every modifier doubled; a block no longer triggers Potions for a holder. The
 * Cola poison's burn and damage over time, the hex and the size change follow the doubled
 * strength. Buffs are suspended around ApplyStats, reapplied after it with any new Potion, and
 * cleared on FullReset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using ModdingUtils.MonoBehaviours;
using UnityEngine;

namespace EmoPatchMod
{
    /// <summary>Declared in the order of AlchemistPotionPatch.BuffTypes.</summary>
    internal enum PotionPowers { Cerulean, Citrine, Coral, Cola, Crimson }

    internal static class AlchemistPotionPatch
    {
        internal static Type AlchemistType;
        internal static readonly Dictionary<PotionPowers, Type> CardTypes = new Dictionary<PotionPowers, Type>();
        internal static Type[] BuffTypes;
        internal static Type PoisonType;
        internal static Type HexType;
        internal static FieldInfo HexPlayerField;
        internal static MethodInfo ConfigureSize;
        /// <summary>Set while a hex runs its second update of the frame.</summary>
        [ThreadStatic] private static bool hexAgain;
        /// <summary>The buffs Activate made; a running buff of another origin is replaced.</summary>
        private static readonly HashSet<Component> Permanent = new HashSet<Component>();

        internal static bool IsHolder(Player player) => CardUtils.Owns(player, AlchemistType);

        /// <summary>
        /// Every held Potion without a permanent buff gets one, with its modifiers doubled: a multiplier of
        /// 1.25 becomes 1.5 and an addition of 0.25 becomes 0.5. The buff applies at its Start.
        /// </summary>
        private static void Activate(Player player)
        {
            foreach (KeyValuePair<PotionPowers, Type> potion in CardTypes)
            {
                Type buffType = BuffTypes[(int)potion.Key];
                if (!CardUtils.Owns(player, potion.Value) || player.GetComponents(buffType).Any(Permanent.Contains)) continue;
                // A buff that a block started before Alchemist would run out: a permanent one replaces it.
                foreach (ReversibleEffect running in player.GetComponents(buffType)) running.Destroy();
                var buff = (ReversibleEffect)player.gameObject.AddComponent(buffType);
                Permanent.Add(buff);
                foreach (object modifier in new object[]
                    { buff.gunStatModifier, buff.characterStatModifiersModifier, buff.characterDataModifier })
                {
                    foreach (FieldInfo field in modifier.GetType().GetFields())
                    {
                        if (field.FieldType == typeof(float))
                        {
                            float value = (float)field.GetValue(modifier);
                            field.SetValue(modifier, field.Name.EndsWith("_mult") ? 2f * value - 1f : 2f * value);
                        }
                        else if (field.FieldType == typeof(int)) field.SetValue(modifier, 2 * (int)field.GetValue(modifier));
                    }
                }
            }
        }

        private static IEnumerable<ReversibleEffect> Buffs(Player player) =>
            BuffTypes.SelectMany(type => player.GetComponents(type)).Cast<ReversibleEffect>().ToList();

        /// <summary>A holder's Potions are always on, so a block does not trigger them.</summary>
        internal static bool BlockPrefix(Player ___player) => !IsHolder(___player);

        /// <summary>
        /// Turning Alchemist mode on for a holder makes the Potion duration endless and activates
        /// every held Potion instead of the original mode change.
        /// </summary>
        internal static bool AlchemistModePrefix(Player ___player, ref float ___poduration, bool enabled)
        {
            if (!enabled || !IsHolder(___player)) return true;
            ___poduration = float.PositiveInfinity;
            Activate(___player);
            return false;
        }

        internal static void DescriptionPostfix(ref string __result)
        {
            __result = "Potions are permanent, double strength and active at once.";
        }

        /// <summary>Damage over time dealt by a holder hurts twice as fast.</summary>
        internal static void DotPrefix(ref float damagePerSecond, Player damagingPlayer)
        {
            if (IsHolder(damagingPlayer)) damagePerSecond *= 2f;
        }

        /// <summary>A hex cast by a holder runs its update twice a frame.</summary>
        internal static void HexUpdatePrefix(Component __instance)
        {
            if (hexAgain || !IsHolder((Player)HexPlayerField.GetValue(__instance))) return;
            hexAgain = true;
            try { AccessTools.DeclaredMethod(HexType, "Update").Invoke(__instance, null); }
            finally { hexAgain = false; }
        }

        internal static void ApplyPrefix(Player ___playerToUpgrade, out List<ReversibleEffect> __state)
        {
            __state = new List<ReversibleEffect>();
            if (!IsHolder(___playerToUpgrade)) return;
            foreach (ReversibleEffect buff in Buffs(___playerToUpgrade).Where(buff => buff.modifiersActive))
            {
                buff.ClearModifiers(false);
                __state.Add(buff);
            }
            ConfigureSize.Invoke(___playerToUpgrade.data.stats, null);
        }

        /// <summary>Runs even when ApplyStats throws, and passes the exception on.</summary>
        internal static Exception ApplyFinalizer(Exception __exception, Player ___playerToUpgrade,
            List<ReversibleEffect> __state)
        {
            foreach (ReversibleEffect buff in __state) buff.ApplyModifiers();
            if (IsHolder(___playerToUpgrade)) Activate(___playerToUpgrade);
            if (__state.Count > 0) ConfigureSize.Invoke(___playerToUpgrade.data.stats, null);
            return __exception;
        }

        internal static void ResetPrefix(Player __instance)
        {
            foreach (ReversibleEffect buff in Buffs(__instance)) { buff.Destroy(); Permanent.Remove(buff); }
        }
    }

    /// <summary>
    /// Sends the Cola poison's damage-over-time call through Burn, which doubles a holder's burn
    /// time.
    /// </summary>
    internal static class AlchemistBurnPatch
    {
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo damageOverTime = AccessTools.DeclaredMethod(typeof(DamageOverTime), "TakeDamageOverTime");
            List<CodeInstruction> list = instructions.ToList();
            List<CodeInstruction> calls = list.Where(instruction => instruction.Calls(damageOverTime)).ToList();
            if (calls.Count != 1)
            {
                throw new InvalidOperationException("Expected one Cola poison damage-over-time call; found " +
                    calls.Count + ". No changes applied.");
            }
            calls[0].opcode = OpCodes.Call;
            calls[0].operand = AccessTools.DeclaredMethod(typeof(AlchemistBurnPatch), "Burn");
            return list;
        }

        private static void Burn(DamageOverTime target, float damagePerSecond, float time, float interval,
            Player damagingPlayer)
        {
            target.TakeDamageOverTime(damagePerSecond,
                AlchemistPotionPatch.IsHolder(damagingPlayer) ? time * 2f : time, interval, damagingPlayer);
        }
    }
}

/*
 * Fixes a stored projectile snapshot when a captured stat effect is removed later. Initialize must
 * run first: it resolves every snapshot and modifier field by reflection and throws if any field
 * is missing or has the wrong type. CapturePostfix records which of the player's effects were
 * active when a snapshot was taken. ClearPrefix subtracts a recorded effect's deltas from that
 * snapshot as the effect clears.
 */
using HarmonyLib;
using ModdingUtils.Extensions;
using ModdingUtils.MonoBehaviours;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EmoPatchMod
{
    internal static class MitosisOrionPatch
    {
        internal static Type MitosisType;
        internal static Type OrionType;
        /// <summary>
        /// Weakly keyed by snapshot object; each set holds the effects whose stats went into that
        /// snapshot.
        /// </summary>
        private static readonly ConditionalWeakTable<object, HashSet<ReversibleEffect>> CapturedEffects =
            new ConditionalWeakTable<object, HashSet<ReversibleEffect>>();
        private static FieldInfo snapshotField, countField, spreadField, speedField, objectsField;
        private static FieldInfo countDelta, spreadDelta, speedDelta;

        internal static void Initialize(Type mitosis, Type orion)
        {
            MitosisType = mitosis; OrionType = orion;
            snapshotField = Required(orion, "activeSnapshot");
            Type snapshot = snapshotField.FieldType;
            countField = Required(snapshot, "numberOfProjectiles", typeof(int));
            spreadField = Required(snapshot, "spread", typeof(float));
            speedField = Required(snapshot, "projectileSimulationSpeed", typeof(float));
            objectsField = Required(snapshot, "objectsToSpawn", typeof(ObjectsToSpawn[]));
            countDelta = Required(typeof(GunStatModifier), "numberOfProjectiles_delta", typeof(int));
            spreadDelta = Required(typeof(GunStatModifier), "spread_delta", typeof(float));
            speedDelta = Required(typeof(GunStatModifier), "projectielSimulatonSpeed_delta", typeof(float));
        }

        /// <summary>
        /// Looks at public and non-public instance fields; a field with the wrong type fails the
        /// same way as a missing field.
        /// </summary>
        private static FieldInfo Required(Type type, string name, Type fieldType = null)
        {
            FieldInfo field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            if (field == null || (fieldType != null && field.FieldType != fieldType))
                throw new MissingFieldException(type.FullName, name);
            return field;
        }

        /// <summary>
        /// Acts only on the exact effect type while its modifiers are still active. Removing the
        /// effect from the set makes it correct a snapshot at most once.
        /// </summary>
        internal static void ClearPrefix(ReversibleEffect __instance)
        {
            if (__instance.GetType() != MitosisType || !__instance.modifiersActive || __instance.player == null)
                return;
            var orion = __instance.player.GetComponent(OrionType);
            if (orion == null) return;
            object snapshot = snapshotField.GetValue(orion);
            if (snapshot == null || !CapturedEffects.TryGetValue(snapshot, out HashSet<ReversibleEffect> captured)
                || !captured.Remove(__instance))
            {
                return;
            }
            CorrectSnapshot(snapshot, __instance.gunStatModifier);
        }

        internal static void CapturePostfix(Player ___player, object ___activeSnapshot)
        {
            // The first capture of a snapshot wins; later calls for the same snapshot change
            // nothing.
            if (___player == null || ___activeSnapshot == null
                || CapturedEffects.TryGetValue(___activeSnapshot, out _)) return;
            CapturedEffects.Add(___activeSnapshot, new HashSet<ReversibleEffect>(
                ___player.GetComponents(MitosisType).OfType<ReversibleEffect>().Where(effect => effect.modifiersActive)));
        }

        /// <summary>
        /// Subtracts the effect's deltas: a count of 5 with a delta of 2 becomes 3. A null spawn
        /// array counts as empty, and each added spawn entry removes its first match.
        /// </summary>
        internal static void CorrectSnapshot(object snapshot, GunStatModifier modifier)
        {
            countField.SetValue(snapshot, (int)countField.GetValue(snapshot) - (int)countDelta.GetValue(modifier));
            spreadField.SetValue(snapshot, (float)spreadField.GetValue(snapshot) - (float)spreadDelta.GetValue(modifier));
            speedField.SetValue(snapshot, (float)speedField.GetValue(snapshot) - (float)speedDelta.GetValue(modifier));
            var objects = new List<ObjectsToSpawn>(
                (ObjectsToSpawn[])objectsField.GetValue(snapshot) ?? Array.Empty<ObjectsToSpawn>());
            foreach (ObjectsToSpawn item in modifier.objectsToSpawn_add) objects.Remove(item);
            objectsField.SetValue(snapshot, objects.ToArray());
        }
    }
}

/*
 * Turns extra ammo into damage for holders of the card once a card is applied, leaving one round.
 * The older prefix just skips its original method.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace EmoPatchMod
{
    internal static class SnipersNestPatch
    {
        internal static Type CardType;
        internal static FieldInfo CurrentAmmoField;

        internal static bool OwnsCard(Player player) => CardUtils.Owns(player, CardType);

        internal static bool SuppressLegacyPrefix() => false;

        internal static Exception ApplyFinalizer(Exception __exception, Player ___playerToUpgrade)
        {
            if (__exception != null || !OwnsCard(___playerToUpgrade)) return __exception;
            Gun gun = ___playerToUpgrade.data.weaponHandler?.gun;
            if (gun == null) return __exception;
            GunAmmo ammo = gun.GetComponentInChildren<GunAmmo>();
            if (ammo == null) return __exception;
            // Only runs when the original apply did not throw. Six max ammo adds 0.14 × 5 = 0.7
            // damage; max ammo of 0 or 1 adds nothing.
            gun.damage += 0.14f * Math.Max(0, ammo.maxAmmo - 1);
            ammo.maxAmmo = 1;
            if ((int)CurrentAmmoField.GetValue(ammo) > 1) CurrentAmmoField.SetValue(ammo, 1);
            return __exception;
        }
    }
}

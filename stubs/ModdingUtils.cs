// Stand-in for ModdingUtils: the card table with lookup and replacement, and ReversibleEffect,
// which applies its stat modifiers to a player and takes them back off.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ModdingUtils.Extensions;
using UnityEngine;

namespace ModdingUtils.Utils
{
    public class Cards
    {
        public static readonly Cards instance = new Cards();
        public readonly List<CardInfo> cards = new List<CardInfo>();

        public CardInfo GetCardWithObjectName(string name) => cards.LastOrDefault(card => card.name == name);

        /// <summary>After a frame, puts each replacement at its index in the player's hand.</summary>
        public IEnumerator ReplaceCards(Player player, int[] indices, CardInfo[] newCards,
            string[] twoLetterCodes = null, bool editCardBar = true)
        {
            yield return null;
            // Only overwrites each slot in currentCards and ignores twoLetterCodes and
            // editCardBar; ModdingUtils removes the old cards and adds the new ones to the player,
            // applying their stats and updating the card bar when asked.
            for (int i = 0; i < indices.Length; i++) player.data.currentCards[indices[i]] = newCards[i];
        }
    }
}

namespace ModdingUtils.Extensions
{
    public class GunStatModifier
    {
        public float damage_mult = 1f;
        public float attackSpeed_mult = 1f;
        public int numberOfProjectiles_delta;
        public float spread_delta;
        public float projectielSimulatonSpeed_delta;
        public List<ObjectsToSpawn> objectsToSpawn_add = new List<ObjectsToSpawn>();

        internal void Apply(Gun gun, int sign)
        {
            gun.damage *= sign > 0 ? damage_mult : 1f / damage_mult;
            gun.attackSpeed *= sign > 0 ? attackSpeed_mult : 1f / attackSpeed_mult;
            gun.numberOfProjectiles += sign * numberOfProjectiles_delta;
            gun.spread += sign * spread_delta;
            gun.projectielSimulatonSpeed += sign * projectielSimulatonSpeed_delta;
            var objects = gun.objectsToSpawn.ToList();
            foreach (ObjectsToSpawn item in objectsToSpawn_add) { if (sign > 0) objects.Add(item); else objects.Remove(item); }
            gun.objectsToSpawn = objects.ToArray();
        }
    }

    public class CharacterStatModifiersModifier
    {
        public float lifeSteal_add;
        public float sizeMultiplier_mult = 1f;

        internal void Apply(CharacterStatModifiers stats, int sign)
        {
            stats.lifeSteal += sign * lifeSteal_add;
            stats.sizeMultiplier *= sign > 0 ? sizeMultiplier_mult : 1f / sizeMultiplier_mult;
        }
    }

    public class CharacterDataModifier
    {
        public float maxHealth_mult = 1f;

        internal void Apply(CharacterData data, int sign)
        {
            data.maxHealth *= sign > 0 ? maxHealth_mult : 1f / maxHealth_mult;
        }
    }
}

namespace ModdingUtils.MonoBehaviours
{
    public abstract class ReversibleEffect : MonoBehaviour
    {
        public Player player;
        public Gun gun;
        public CharacterStatModifiers characterStatModifiers;
        public GunStatModifier gunStatModifier = new GunStatModifier();
        public CharacterStatModifiersModifier characterStatModifiersModifier = new CharacterStatModifiersModifier();
        public CharacterDataModifier characterDataModifier = new CharacterDataModifier();
        public bool applyImmediately = true;
        public bool modifiersActive;
        public int livesToEffect = 1;

        private void Awake()
        {
            player = GetComponent<Player>();
            gun = player.data.weaponHandler.gun;
            characterStatModifiers = player.data.stats;
            OnAwake();
        }

        private void Start()
        {
            if (applyImmediately) ApplyModifiers();
            OnStart();
        }

        public virtual void OnAwake() { }

        public virtual void OnStart() { }

        public void SetLivesToEffect(int lives) { livesToEffect = lives; }

        public void ApplyModifiers()
        {
            if (modifiersActive) return;
            gunStatModifier.Apply(gun, 1);
            characterStatModifiersModifier.Apply(characterStatModifiers, 1);
            characterDataModifier.Apply(player.data, 1);
            modifiersActive = true;
        }

        /// <summary>Takes the applied modifiers back off; clear also resets them to no change.</summary>
        public void ClearModifiers(bool clear = true)
        {
            if (modifiersActive)
            {
                gunStatModifier.Apply(gun, -1);
                characterStatModifiersModifier.Apply(characterStatModifiers, -1);
                characterDataModifier.Apply(player.data, -1);
                modifiersActive = false;
            }
            if (clear)
            {
                gunStatModifier = new GunStatModifier();
                characterStatModifiersModifier = new CharacterStatModifiersModifier();
                characterDataModifier = new CharacterDataModifier();
            }
        }

        public void Destroy()
        {
            ClearModifiers();
            UnityEngine.Object.Destroy(this);
        }
    }
}

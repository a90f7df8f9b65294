/*
 * Gives each block by a card holder a permanent, stacking set of stat bonuses for the rest of the
 * match. The owning client counts the block and sends the new total to the other clients. Each
 * client applies the stacks through a reversible effect. Around player resets and card
 * application, the effect is suspended and then reapplied. Game start and game end clear all
 * stacks.
 */
using HarmonyLib;
using ModdingUtils.Extensions;
using ModdingUtils.MonoBehaviours;
using Photon.Pun;
using System;
using System.Collections;
using System.Linq;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace EmoPatchMod
{
    /// <summary>
    /// Count only rises, through AddBlock (stopping at int.MaxValue) or Receive, until Reset. With
    /// 5 stacks: Damage 1.2, AttackInterval 1/1.25 = 0.8, Lifesteal 0.3, Health 1.15.
    /// </summary>
    internal sealed class DemeterStacks
    {
        internal int Count { get; private set; }
        internal int AddBlock()
        {
            if (Count < int.MaxValue) Count++;
            return Count;
        }
        internal bool Receive(int count)
        {
            // Only a larger total is taken, so repeated or late syncs never lower the count; equal
            // totals return false.
            if (count <= Count) return false;
            Count = count; return true;
        }
        internal void Reset() { Count = 0; }
        internal float Damage => 1f + 0.04f * Count;
        internal float AttackInterval => 1f / (1f + 0.05f * Count);
        internal float Lifesteal => 0.06f * Count;
        internal float Health => 1f + 0.03f * Count;
    }

    /// <summary>
    /// suspended counts nested Suspend calls. resumeFrame holds off reapplying until the frame
    /// after a full reset.
    /// </summary>
    public sealed class DemeterPermanentEffect : MonoBehaviour
    {
        internal readonly DemeterStacks Stacks = new DemeterStacks();
        private DemeterStatEffect effect;
        private int suspended;
        private int resumeFrame;

        internal static DemeterPermanentEffect Get(Player player)
        {
            var result = player.GetComponent<DemeterPermanentEffect>();
            return result != null ? result : player.gameObject.AddComponent<DemeterPermanentEffect>();
        }
        /// <summary>
        /// Each Suspend needs a matching Resume; modifiers are removed at once so they are absent
        /// while the player's stats change.
        /// </summary>
        internal void Suspend() { suspended++; if (effect != null) effect.ClearModifiers(true); }
        internal void Resume(bool fullReset)
        {
            suspended = Math.Max(0, suspended - 1);
            // After a full reset, the old effect reference is dropped and reapplying waits one
            // frame: resuming at frame 100 sets 101, so Refresh at 100 does nothing and LateUpdate
            // applies at 101.
            if (fullReset) { effect = null; resumeFrame = Time.frameCount + 1; }
            Refresh();
        }
        internal void ResetStacks() { Stacks.Reset(); if (effect != null) effect.ClearModifiers(true); }
        /// <summary>
        /// Clears before setting values, so each call replaces the modifiers instead of adding to
        /// them; nothing happens with zero stacks.
        /// </summary>
        internal void Refresh()
        {
            if (suspended > 0 || Time.frameCount < resumeFrame || Stacks.Count == 0) return;
            if (effect == null) effect = gameObject.AddComponent<DemeterStatEffect>();
            effect.ClearModifiers(true);
            effect.gunStatModifier.damage_mult = Stacks.Damage;
            effect.gunStatModifier.attackSpeed_mult = Stacks.AttackInterval;
            effect.characterStatModifiersModifier.lifeSteal_add = Stacks.Lifesteal;
            effect.characterDataModifier.maxHealth_mult = Stacks.Health;
            effect.ApplyModifiers();
        }
        private void LateUpdate()
        {
            // Reapplies whenever stacks exist but the effect is missing or its modifiers were
            // dropped, such as after a delayed resume.
            if (Stacks.Count > 0 && (effect == null || !effect.modifiersActive)) Refresh();
        }
        private void OnDestroy() { if (effect != null) effect.Destroy(); }
    }

    /// <summary>
    /// Does not apply on creation, so only Refresh applies it. Lives are set to int.MaxValue.
    /// </summary>
    public sealed class DemeterStatEffect : ReversibleEffect
    {
        public override void OnAwake()
        {
            applyImmediately = false;
            SetLivesToEffect(int.MaxValue);
        }
    }

    internal static class DemeterPatch
    {
        internal static Type CardType;
        private static bool registered;

        internal static void AddCardPostfix(Player player)
        {
            DemeterPermanentEffect.Get(player);
        }

        /// <summary>
        /// Always skips the original block handler. Card ownership is checked on each held card
        /// directly, not through Source, and only the owning client (or an offline game) adds the
        /// stack.
        /// </summary>
        internal static bool BlockPrefix(Player ___player)
        {
            if (___player == null || CardType == null
                || !___player.data.currentCards.Any(card => card != null && card.GetComponent(CardType) != null))
            {
                return false;
            }
            var view = ___player.GetComponent<PhotonView>();
            if (!PhotonNetwork.OfflineMode && (view == null || !view.IsMine)) return false;
            DemeterPermanentEffect effect = DemeterPermanentEffect.Get(___player);
            int total = effect.Stacks.AddBlock();
            effect.Refresh();
            if (!PhotonNetwork.OfflineMode)
            {
                // Sends the running total rather than an increment; Receive ignores totals that
                // are not larger, so a total this client already holds changes nothing.
                NetworkingManager.RPC(typeof(DemeterPatch), "SyncStacks", ___player.playerID, total);
            }
            return false;
        }

        [UnboundRPC]
        private static void SyncStacks(int playerId, int total)
        {
            Player player = PlayerManager.instance?.players.Find(p => p.playerID == playerId);
            // An unknown player ID or a total of zero or less is ignored.
            if (player == null || total <= 0) return;
            DemeterPermanentEffect effect = DemeterPermanentEffect.Get(player);
            if (effect.Stacks.Receive(total)) effect.Refresh();
        }

        /// <summary>
        /// Suspends stacks through the player reset; the finalizer below runs even if the reset
        /// throws, and passes the exception on unchanged.
        /// </summary>
        internal static void ResetPrefix(Player __instance, out DemeterPermanentEffect __state)
        {
            __state = __instance.GetComponent<DemeterPermanentEffect>(); if (__state != null) __state.Suspend();
        }
        internal static Exception ResetFinalizer(Exception __exception, DemeterPermanentEffect __state)
        {
            if (__state != null) __state.Resume(true); return __exception;
        }
        /// <summary>
        /// Same pairing around card application, but Resume(false) keeps the existing effect and
        /// reapplies at once.
        /// </summary>
        internal static void ApplyPrefix(Player ___playerToUpgrade, out DemeterPermanentEffect __state)
        {
            __state = ___playerToUpgrade == null ? null : ___playerToUpgrade.GetComponent<DemeterPermanentEffect>();
            if (__state != null) __state.Suspend();
        }
        internal static Exception ApplyFinalizer(Exception __exception, DemeterPermanentEffect __state)
        {
            if (__state != null) __state.Resume(false); return __exception;
        }

        internal static void DescriptionPostfix(ref string __result)
        {
            __result = "<b><color=#ede624>Treasures</color></b>\nEvery block permanently adds these stacking bonuses for this match:";
        }

        internal static void StatsPostfix(ref CardInfoStat[] __result)
        {
            // Adds the Health line for the 3% per stack that DemeterStacks.Health grants.
            __result = __result.Concat(new[]
            {
                new CardInfoStat { positive = true, stat = "Health", amount = "+3%" }
            }).ToArray();
        }

        /// <summary>
        /// ClearMatch runs on both game start and game end; registered lets Unregister run safely
        /// when Register never ran.
        /// </summary>
        internal static void Register()
        {
            GameModeManager.AddHook(GameModeHooks.HookGameStart, ClearMatch, int.MaxValue);
            GameModeManager.AddHook(GameModeHooks.HookGameEnd, ClearMatch, int.MaxValue);
            registered = true;
        }

        internal static void Unregister()
        {
            if (!registered) return;
            GameModeManager.RemoveHook(GameModeHooks.HookGameStart, ClearMatch);
            GameModeManager.RemoveHook(GameModeHooks.HookGameEnd, ClearMatch);
            registered = false;
        }

        private static IEnumerator ClearMatch(IGameModeHandler handler)
        {
            if (PlayerManager.instance != null)
            {
                foreach (Player player in PlayerManager.instance.players)
                {
                    if (player != null) player.GetComponent<DemeterPermanentEffect>()?.ResetStacks();
                }
            }
            return Array.Empty<object>().GetEnumerator();
        }
    }
}

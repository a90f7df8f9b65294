/*
 * Patch bodies for several card add-ons, sharing card lookups through CardUtils. The zodiac patch
 * swaps each base zodiac card for its "+" card in one throttled coroutine per player, and keeps
 * per-player state so a batch is never started twice. The auto-block patches use
 * ControlFreakBattleGate's BattleActive flag, which the game-mode hooks keep up to date, so blocks
 * fire only during a battle. The snake patches change who may ask for a spawn and cap spawns on
 * the master. The egg and offering patches overwrite stats, stat text or a pick condition after
 * the original method runs.
 */
using BepInEx;
using HarmonyLib;
using ModdingUtils.Extensions;
using ModdingUtils.MonoBehaviours;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace EmoPatchMod
{
    /// <summary>
    /// Card helpers that judge a card by its sourceCard template when one is set, so copies match
    /// the library's card and its components.
    /// </summary>
    internal static class CardUtils
    {
        /// <summary>
        /// Null gives null; a card whose sourceCard is null counts as its own source.
        /// </summary>
        internal static CardInfo Source(CardInfo card)
        {
            if (card == null) return null;
            return card.sourceCard != null ? card.sourceCard : card;
        }

        /// <summary>
        /// True only when the type is given and the card's source object carries a component of
        /// that type; a null card or type gives false.
        /// </summary>
        internal static bool Is(CardInfo card, Type component)
        {
            CardInfo source = Source(card);
            return component != null && source != null
                && source.GetComponent(component) != null;
        }

        /// <summary>
        /// Any null along player, data or currentCards gives false; otherwise true if at least one
        /// held card passes Is.
        /// </summary>
        internal static bool Owns(Player player, Type component)
        {
            return component != null
                && player != null
                && player.data != null
                && player.data.currentCards != null
                && player.data.currentCards.Any(card => Is(card, component));
        }
    }

    /// <summary>
    /// Replaces a per-player update with a batch upgrade: once the player holds "__CR__Zodiac+",
    /// every held base zodiac card is swapped for its "+" card in a single ReplaceCards call.
    /// </summary>
    internal static class ZodiacUpgradePatch
    {
        /// <summary>
        /// Busy covers a running batch. Failed stops all later attempts for the player because
        /// UpdatePrefix returns early while it is set. NextCheck is the earliest Time.time for the
        /// next scan.
        /// </summary>
        internal sealed class UpgradeState
        {
            internal bool Busy;
            internal bool Failed;
            internal float NextCheck;
        }

        internal static Action<Exception> ReportError;
        internal static Action<string> ReportInfo;
        /// <summary>
        /// Keyed weakly by Player, so a player's state goes away with the player object and is
        /// created on first lookup.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, UpgradeState> States =
            new ConditionalWeakTable<Player, UpgradeState>();
        /// <summary>
        /// Object names of the twelve base cards; each upgrade is looked up under the same name
        /// with "+" appended.
        /// </summary>
        private static readonly HashSet<string> BaseNames =
            new HashSet<string>(new[]
            {
                "Aquarius", "Pisces", "Aries", "Taurus", "Gemini", "Cancer",
                "Leo", "Virgo", "Libra", "Scorpio", "Sagittarius", "Capricorn"
            }.Select(name => "__CR__" + name));

        /// <summary>
        /// Always returns false, so the original update never runs. Only the master or an offline
        /// game does work, and scans are spaced 0.4 s apart: a check at Time.time 10.0 sets
        /// NextCheck to 10.4, and calls before then return at once.
        /// </summary>
        internal static bool UpdatePrefix(Player ___player)
        {
            if ((!PhotonNetwork.OfflineMode && !PhotonNetwork.IsMasterClient)
                || ___player == null || ___player.data == null)
            {
                return false;
            }
            UpgradeState state = States.GetValue(___player, _ => new UpgradeState());
            if (state.Busy || state.Failed || Time.time < state.NextCheck) return false;
            state.NextCheck = Time.time + 0.4f;
            try
            {
                var upgrade =
                    ModdingUtils.Utils.Cards.instance.GetCardWithObjectName("__CR__Zodiac+");
                // The Zodiac+ card is compared by source, so a copy of it in hand counts as
                // holding it.
                if (upgrade == null || !___player.data.currentCards.Any(card =>
                    CardUtils.Source(card) == upgrade)) return false;
                var indices = new List<int>();
                var replacements = new List<CardInfo>();
                // The hand is copied to an array first, so the collected indices match card
                // positions at scan time.
                CardInfo[] cards = ___player.data.currentCards.ToArray();
                for (int i = 0; i < cards.Length; i++)
                {
                    CardInfo source = CardUtils.Source(cards[i]);
                    if (source == null || !BaseNames.Contains(source.name)) continue;
                    CardInfo replacement = ModdingUtils.Utils.Cards.instance.GetCardWithObjectName(source.name + "+");
                    // A base card without an upgrade throws; the catch below sets Failed, and this
                    // player is not scanned again.
                    if (replacement == null)
                    {
                        throw new InvalidOperationException("Missing Zodiac upgrade: " + source.name);
                    }
                    indices.Add(i); replacements.Add(replacement);
                }
                // No base cards held: Busy stays false and the next scan happens after the
                // throttle delay.
                if (indices.Count == 0) return false;
                // Set before the coroutine starts, so later scans skip this player until RunBatch
                // clears it.
                state.Busy = true;
                ReportInfo?.Invoke(string.Format("Zodiac+: upgrading {0} card(s) for player {1} in one batch.", indices.Count, ___player.playerID));
                Unbound.Instance.StartCoroutine(RunBatch(
                    ___player, state, indices.ToArray(), replacements.ToArray()));
            }
            catch (Exception e)
            {
                // Any lookup error latches Failed and frees Busy, so the player is not retried
                // every 0.4 s.
                state.Failed = true; state.Busy = false; ReportError?.Invoke(e);
            }
            return false;
        }

        /// <summary>
        /// Steps ReplaceCards by hand so an exception thrown by MoveNext can be reported; C# allows
        /// no yield return inside a try that has a catch. On error it ends early with completed
        /// false, and the finally marks the player Failed.
        /// </summary>
        private static IEnumerator RunBatch(Player player, UpgradeState state,
            int[] indices, CardInfo[] replacements)
        {
            bool completed = false;
            try
            {
                using (var operation = new DisposableEnumerator(
                    ModdingUtils.Utils.Cards.instance.ReplaceCards(
                        player, indices, replacements, null, true)))
                {
                    while (true)
                    {
                        bool moved;
                        try { moved = operation.Iterator.MoveNext(); }
                        catch (Exception e) { ReportError?.Invoke(e); yield break; }
                        if (!moved) break;
                        // Passes each value from ReplaceCards on to the running coroutine, so its
                        // waits still happen.
                        yield return operation.Iterator.Current;
                    }
                }
                completed = true;
            }
            finally
            {
                // A finished batch clears Failed and Busy and restarts the 0.4 s wait from the end
                // of the batch, not from its start.
                state.Failed = !completed;
                state.Busy = false;
                state.NextCheck = Time.time + 0.4f;
            }
        }

        /// <summary>
        /// Lets a non-generic IEnumerator sit in a using block; Dispose is passed on only if the
        /// iterator also implements IDisposable.
        /// </summary>
        private sealed class DisposableEnumerator : IDisposable
        {
            internal readonly IEnumerator Iterator;

            internal DisposableEnumerator(IEnumerator iterator)
            {
                Iterator = iterator;
            }

            public void Dispose()
            {
                (Iterator as IDisposable)?.Dispose();
            }
        }
    }

    internal static class ControlFreakPatch
    {
        /// <summary>
        /// Static field read by reflection that holds the card instance. OwnsCard compares it by
        /// reference against currentCards, not by source.
        /// </summary>
        internal static FieldInfo CardField;

        /// <summary>
        /// Owners of the card get a block cooldown of exactly 1, whatever the original computed.
        /// </summary>
        internal static void CooldownPostfix(Block __instance, ref float __result)
        {
            if (OwnsCard(__instance.GetComponent<Player>())) __result = 1f;
        }

        internal static bool OwnsCard(Player player)
        {
            var card = CardField?.GetValue(null) as CardInfo;
            return card != null && player != null && player.data != null
                && player.data.currentCards != null
                && player.data.currentCards.Contains(card);
        }

        /// <summary>
        /// Always skips the original update. It fires a block only in battle, for a living, playing
        /// owner whose block is off cooldown, and sets counter to 0 first.
        /// </summary>
        internal static bool UpdatePrefix(Player ___player, Block ___block)
        {
            if (ControlFreakBattleGate.BattleActive && ___block != null
                && OwnsCard(___player)
                && ___player.data.isPlaying && !___player.data.dead && !___block.IsOnCD())
            {
                ___block.counter = 0f;
                ___block.RPCA_DoBlock(true, true);
            }
            return false;
        }

        internal static void SetupPostfix(Block block)
        {
            // Zeroes cdAdd on the block passed to the setup method.
            block.cdAdd = 0f;
        }

        /// <summary>
        /// Hands back an empty enumerator and skips the original, so that round-start coroutine
        /// does nothing.
        /// </summary>
        internal static bool RoundStartPrefix(ref IEnumerator __result)
        {
            __result = Array.Empty<object>().GetEnumerator();
            return false;
        }
    }

    /// <summary>
    /// BattleActive is true from the battle-start hook until any of the stop events below fires.
    /// </summary>
    internal static class ControlFreakBattleGate
    {
        private static readonly string[] StopEvents =
            { "GameStart", "GameEnd", "PickStart", "RoundStart", "PointStart", "PointEnd", "RoundEnd" };
        /// <summary>
        /// Records the stop hooks actually added, so Unregister removes exactly those.
        /// </summary>
        private static readonly List<string> RegisteredStops = new List<string>();
        private static bool registeredStart;

        internal static bool BattleActive { get; private set; }

        /// <summary>
        /// Stop hooks use priority int.MaxValue and the start hook int.MinValue.
        /// </summary>
        internal static void Register()
        {
            BattleActive = false;
            foreach (string eventName in StopEvents)
            {
                GameModeManager.AddHook(eventName, StopBattle, int.MaxValue);
                RegisteredStops.Add(eventName);
            }
            GameModeManager.AddHook(GameModeHooks.HookBattleStart, StartBattle, int.MinValue);
            registeredStart = true;
        }

        internal static void Unregister()
        {
            BattleActive = false;
            foreach (string eventName in RegisteredStops)
                GameModeManager.RemoveHook(eventName, StopBattle);
            RegisteredStops.Clear();
            if (registeredStart) GameModeManager.RemoveHook(GameModeHooks.HookBattleStart, StartBattle);
            registeredStart = false;
        }

        /// <summary>
        /// Only lowers the flag; the empty enumerator ends the hook at once.
        /// </summary>
        internal static IEnumerator StopBattle(IGameModeHandler gameMode)
        {
            BattleActive = false;
            return Array.Empty<object>().GetEnumerator();
        }

        /// <summary>
        /// On the change into battle, each owner's block counter is set to 1, the same value
        /// CooldownPostfix returns as the cooldown. If the flag is already set, counters are left
        /// alone.
        /// </summary>
        internal static IEnumerator StartBattle(IGameModeHandler gameMode)
        {
            if (!BattleActive && PlayerManager.instance != null)
            {
                foreach (Player player in PlayerManager.instance.players)
                {
                    if (!ControlFreakPatch.OwnsCard(player)) continue;
                    Block block = player.GetComponent<Block>();
                    if (block != null) block.counter = 1f;
                }
            }
            BattleActive = true;
            return Array.Empty<object>().GetEnumerator();
        }
    }

    /// <summary>
    /// Lets the client that owns a snake attack ask for a spawn, and caps spawns on the master. The
    /// two counts are read through static reflected fields.
    /// </summary>
    internal static class SnakeAttackPatch
    {
        internal static FieldInfo SnakeCountField;
        internal static FieldInfo MaxSnakeCountField;

        /// <summary>
        /// Offline always allows. Online, a null spawner or one without SpawnedAttack gives false;
        /// otherwise the result is whether the local client owns the attack.
        /// </summary>
        internal static bool CanRequestSnake(Component spawner)
        {
            if (PhotonNetwork.OfflineMode) return true;
            if (spawner == null) return false;
            SpawnedAttack attack = spawner.GetComponent<SpawnedAttack>();
            return attack != null && attack.IsMine();
        }

        /// <summary>
        /// Swaps the one call to the PhysicsNetwork IsMasterClient getter for "ldarg.0; call
        /// CanRequestSnake". The stack effect is unchanged: one bool is pushed, but it now means
        /// "this client owns the attack". Argument 0 must be the spawner component.
        /// </summary>
        internal static IEnumerable<CodeInstruction> HitTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            var masterGetter = typeof(PhotonNetwork).GetProperty("IsMasterClient").GetGetMethod();
            var indices = list.Select((instruction, index) => new { instruction, index })
                .Where(x => x.instruction.opcode == OpCodes.Call
                    && object.Equals(x.instruction.operand, masterGetter))
                .Select(x => x.index).ToList();
            // Anything other than exactly one match throws before the list is returned, so no
            // partial rewrite is produced.
            if (indices.Count != 1)
            {
                throw new InvalidOperationException(string.Format(
                    "Expected one SnakeSpawner hit authority check; found {0}. No changes applied.",
                    indices.Count));
            }
            int index = indices[0];
            // The existing instruction object is reused, so labels and branch targets attached to
            // it stay valid.
            list[index].opcode = OpCodes.Ldarg_0;
            list[index].operand = null;
            list.Insert(index + 1, new CodeInstruction(OpCodes.Call,
                typeof(SnakeAttackPatch).GetMethod("CanRequestSnake",
                BindingFlags.NonPublic | BindingFlags.Static)));
            return list;
        }

        /// <summary>
        /// The original spawn RPC runs only on the master or offline, and only while the count is
        /// below the max: count 3 with max 3 gives false. Missing fields also block the spawn.
        /// </summary>
        internal static bool SpawnRpcPrefix()
        {
            if (!PhotonNetwork.IsMasterClient && !PhotonNetwork.OfflineMode) return false;
            if (SnakeCountField == null || MaxSnakeCountField == null) return false;
            return (int)SnakeCountField.GetValue(null) < (int)MaxSnakeCountField.GetValue(null);
        }
    }

    /// <summary>
    /// Overwrites egg card stats after setup and rewrites their stat text to match.
    /// </summary>
    internal static class ScmeEggPatch
    {
        internal static void EggSetupPostfix(CharacterStatModifiers statModifiers) => statModifiers.regen = 500f;

        internal static void FriedEggSetupPostfix(Gun gun, CharacterStatModifiers statModifiers)
        {
            // A damage factor of 251 is 1 + 250, which the text below shows as "+25000%".
            statModifiers.regen = 0f; gun.damage = 251f;
        }

        internal static void EggStatsPostfix(ref CardInfoStat[] __result)
        {
            // Changes the CardInfoStat objects in place; only entries labeled "Regen" get the new
            // amount.
            foreach (var stat in __result.Where(stat => stat.stat == "Regen")) stat.amount = "+500";
        }

        internal static void FriedEggStatsPostfix(ref CardInfoStat[] __result)
        {
            // Drops the Regen line, since regen is set to 0, then rewrites the Damage line.
            __result = __result.Where(stat => stat.stat != "Regen").ToArray();
            foreach (var stat in __result.Where(stat => stat.stat == "Damage")) stat.amount = "+25000%";
        }
    }

    internal static class BloodPactSingletonPatch
    {
        internal static Type OfferingCardType;

        /// <summary>
        /// Only ever turns false into true. An offering card is allowed when the player already
        /// holds an offering: with no offering held, or with a non-offering card, the original
        /// answer stands.
        /// </summary>
        internal static void ConditionPostfix(Player player, CardInfo card, ref bool __result)
        {
            if (__result || player == null || player.data == null || card == null) return;
            if (IsOffering(card) && player.data.currentCards != null
                && player.data.currentCards.Any(IsOffering))
            {
                __result = true;
            }
        }

        private static bool IsOffering(CardInfo card)
        {
            return CardUtils.Is(card, OfferingCardType);
        }
    }
}

/*
 * Harmony patch bodies and helpers that change several cards' behaviour, recognisable by Harmony's
 * injected parameters (__result, __state, ___field), plus one MonoBehaviour pair that holds a
 * permanent stat bonus. Static reflection fields such as CardField, OfferingCardType, CardType and
 * the snake counters must be assigned before the patches run; most methods return early or do
 * nothing while they are null. MitosisOrionPatch.Initialize must run before its patches, and the
 * Register/Unregister pairs add and remove UnboundLib game-mode hooks. Networked paths act only on
 * the host or the owning client, and offline mode counts as both.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

using BepInEx;

using Photon.Pun;

using UnityEngine;

using HarmonyLib;

using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnboundLib.Networking;

using ModdingUtils.Extensions;

namespace EmoPatchMod
{
    /// <summary>
    /// For a player who holds the "__CR__Zodiac+" card, swaps each base zodiac card for its "+"
    /// version in one ModdingUtils batch that a coroutine drives.
    /// </summary>
    internal static class ZodiacUpgradePatch
    {
        /// <summary>
        /// Both callbacks may be null; every call site uses ?.Invoke.
        /// </summary>
        internal static Action<Exception> ReportError;
        internal static Action<string> ReportInfo;

        /// <summary>
        /// Per-player state in a weak table, so an entry disappears when its Player is collected;
        /// GetValue creates it on first use.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, UpgradeState> States = new ConditionalWeakTable<Player, UpgradeState>();
        /// <summary>
        /// Object names carry the "__CR__" prefix, and each upgrade's name is the base name plus
        /// "+", e.g. "__CR__Leo" becomes "__CR__Leo+".
        /// </summary>
        private static readonly HashSet<string> BaseNames = new HashSet<string>(new[] { "Aquarius", "Pisces", "Aries", "Taurus", "Gemini", "Cancer", "Leo", "Virgo", "Libra", "Scorpio", "Sagittarius", "Capricorn" }.Select(name => "__CR__" + name));

        /// <summary>
        /// Returns false on every path, so the patched update body never runs. It scans at most
        /// once every 0.4 seconds of game time per player, and only on the master client or
        /// offline.
        /// </summary>
        internal static bool UpdatePrefix(Player ___player)
        {
            if ((!PhotonNetwork.OfflineMode && !PhotonNetwork.IsMasterClient) || ___player == null || ___player.data == null) return false;
            var state = States.GetValue(___player, _ => new UpgradeState());
            // Busy blocks a second batch while one runs. Failed stays set, because only a started
            // batch clears it and none starts while it is set.
            if (state.Busy || state.Failed || Time.time < state.NextCheck) return false;
            // E.g. a check at Time.time 10.0 allows the next one at 10.4 or later.
            state.NextCheck = Time.time + 0.4f;
            try
            {
                var upgrade = ModdingUtils.Utils.Cards.instance.GetCardWithObjectName("__CR__Zodiac+");
                // Compares template cards, so any card instance made from the upgrade template
                // counts.
                if (upgrade == null || !___player.data.currentCards.Any(card => SourceCard(card) == upgrade)) return false;
                var indices = new List<int>();
                var replacements = new List<CardInfo>();
                // Snapshot the list so the collected indices point at stable positions for
                // ReplaceCards.
                var cards = ___player.data.currentCards.ToArray();
                for (int i = 0; i < cards.Length; i++)
                {
                    var card = SourceCard(cards[i]);
                    if (card == null || !BaseNames.Contains(card.name)) continue;
                    var replacement = ModdingUtils.Utils.Cards.instance.GetCardWithObjectName(card.name + "+");
                    // A missing "+" card throws into the catch below, which marks this player
                    // Failed.
                    if (replacement == null) throw new InvalidOperationException("Missing Zodiac upgrade: " + card.name);
                    indices.Add(i);
                    replacements.Add(replacement);
                }
                if (indices.Count == 0) return false;
                // Set before the coroutine starts, so update calls during the batch return at the
                // Busy check.
                state.Busy = true;
                ReportInfo?.Invoke("Zodiac+: upgrading " + indices.Count + " card(s) for player " + ___player.playerID + " in one batch.");
                Unbound.Instance.StartCoroutine(RunBatch(___player, state, indices.ToArray(), replacements.ToArray()));
            }
            catch (Exception error)
            {
                // Busy is cleared so that only Failed blocks further scans.
                state.Failed = true;
                state.Busy = false;
                ReportError?.Invoke(error);
            }
            return false;
        }

        /// <summary>
        /// Returns the template a card was made from, or the card itself when it has none; null
        /// stays null.
        /// </summary>
        private static CardInfo SourceCard(CardInfo card)
        {
            if (card == null) return null;
            return card.sourceCard != null ? card.sourceCard : card;
        }

        /// <summary>
        /// Steps ReplaceCards by hand. C# forbids yield inside a try that has a catch, so only
        /// MoveNext is wrapped in try/catch, and the outer try has just a finally.
        /// </summary>
        private static IEnumerator RunBatch(Player player, UpgradeState state, int[] indices, CardInfo[] replacements)
        {
            bool completed = false;
            try
            {
                using (var operation = new DisposableEnumerator(ModdingUtils.Utils.Cards.instance.ReplaceCards(player, indices, replacements, null, true)))
                {
                    while (true)
                    {
                        bool next;
                        try { next = operation.Iterator.MoveNext(); }
                        catch (Exception error) { ReportError?.Invoke(error); yield break; }
                        if (!next) break;
                        // Passes each yielded value up, so Unity waits exactly as the inner
                        // routine asks.
                        yield return operation.Iterator.Current;
                    }
                }
                completed = true;
            }
            finally
            {
                // Runs on normal completion and on the error exit alike: success clears Failed, an
                // error sets it.
                state.Failed = !completed;
                state.Busy = false;
                // Delays the next scan by 0.4 seconds after the batch ends.
                state.NextCheck = Time.time + 0.4f;
            }
        }

        internal sealed class UpgradeState { internal bool Busy, Failed; internal float NextCheck; }
        /// <summary>
        /// Lets a using block dispose a non-generic IEnumerator. Dispose forwards only when the
        /// iterator implements IDisposable, which runs its pending finally blocks.
        /// </summary>
        private sealed class DisposableEnumerator : IDisposable
        {
            internal readonly IEnumerator Iterator;
            internal DisposableEnumerator(IEnumerator iterator) { Iterator = iterator; }
            public void Dispose() { (Iterator as IDisposable)?.Dispose(); }
        }
    }

    /// <summary>
    /// For holders of the card in CardField, sets the block cooldown to 1 and triggers a block
    /// automatically during battle.
    /// </summary>
    internal static class ControlFreakPatch
    {
        /// <summary>
        /// Static field read with GetValue(null); its value must be a CardInfo or the card is
        /// treated as absent.
        /// </summary>
        internal static FieldInfo CardField;

        /// <summary>
        /// Replaces the computed cooldown with 1 for owners only; other players keep the original
        /// result.
        /// </summary>
        internal static void CooldownPostfix(Block __instance, ref float __result)
        {
            if (OwnsCard(__instance.GetComponent<Player>())) __result = 1f;
        }

        internal static bool OwnsCard(Player player)
        {
            var card = CardField?.GetValue(null) as CardInfo;
            // Contains compares against the exact CardInfo stored in CardField, and every link in
            // the chain is null-checked first.
            return card != null && player != null && player.data != null && player.data.currentCards != null && player.data.currentCards.Contains(card);
        }

        /// <summary>
        /// Returns false in every case, so the patched update body is skipped for all players.
        /// Owners get an automatic block only while the gate reports a battle, they are playing and
        /// alive, and the block is off cooldown.
        /// </summary>
        internal static bool UpdatePrefix(Player ___player, Block ___block)
        {
            if (ControlFreakBattleGate.BattleActive && ___block != null && OwnsCard(___player) && ___player.data.isPlaying && !___player.data.dead && !___block.IsOnCD())
            {
                ___block.counter = 0f;
                ___block.RPCA_DoBlock(true, true, BlockTrigger.BlockTriggerType.Default, default(Vector3), false);
            }
            return false;
        }

        /// <summary>
        /// Zeroes cdAdd on every block this setup runs for.
        /// </summary>
        internal static void SetupPostfix(Block block)
        {
            block.cdAdd = 0f;
        }

        /// <summary>
        /// Replaces the coroutine with an empty enumerator and skips the original, so that
        /// round-start routine ends at once.
        /// </summary>
        internal static bool RoundStartPrefix(ref IEnumerator __result)
        {
            __result = Array.Empty<object>().GetEnumerator();
            return false;
        }
    }

    /// <summary>
    /// Tracks whether a battle is in progress, using UnboundLib game-mode hooks.
    /// </summary>
    internal static class ControlFreakBattleGate
    {
        /// <summary>
        /// Any of these events clears BattleActive.
        /// </summary>
        private static readonly string[] StopEvents = new[] { "GameStart", "GameEnd", "PickStart", "RoundStart", "PointStart", "PointEnd", "RoundEnd" };
        private static readonly List<string> RegisteredStops = new List<string>();
        private static bool registeredStart;
        internal static bool BattleActive { get; private set; }
        internal static void Register()
        {
            BattleActive = false;
            foreach (var eventName in StopEvents)
            {
                GameModeManager.AddHook(eventName, StopBattle, int.MaxValue);
                // Records each stop hook so Unregister removes exactly the hooks added.
                RegisteredStops.Add(eventName);
            }
            GameModeManager.AddHook("BattleStart", StartBattle, int.MinValue);
            registeredStart = true;
        }

        /// <summary>
        /// Without a prior Register this removes nothing, since the list is empty and
        /// registeredStart is false.
        /// </summary>
        internal static void Unregister()
        {
            BattleActive = false;
            foreach (var eventName in RegisteredStops) GameModeManager.RemoveHook(eventName, StopBattle);
            RegisteredStops.Clear();
            if (registeredStart) GameModeManager.RemoveHook("BattleStart", StartBattle);
            registeredStart = false;
        }

        /// <summary>
        /// The empty enumerator lets the hook finish immediately.
        /// </summary>
        internal static IEnumerator StopBattle(IGameModeHandler gameMode) { BattleActive = false; return Array.Empty<object>().GetEnumerator(); }
        /// <summary>
        /// Only on the change from inactive to active does it set each owner's block counter to 1.
        /// A repeated BattleStart while active leaves the counters alone.
        /// </summary>
        internal static IEnumerator StartBattle(IGameModeHandler gameMode)
        {
            if (!BattleActive && PlayerManager.instance != null)
            {
                foreach (var player in PlayerManager.instance.players)
                {
                    if (ControlFreakPatch.OwnsCard(player))
                    {
                        var block = player.GetComponent<Block>();
                        if (block != null) block.counter = 1f;
                    }
                }
            }
            BattleActive = true;
            return Array.Empty<object>().GetEnumerator();
        }
    }

    /// <summary>
    /// Lets the client that owns a snake spawner make the hit request instead of only the master,
    /// and caps spawns by a counter.
    /// </summary>
    internal static class SnakeAttackPatch
    {
        internal static FieldInfo SnakeCountField;
        internal static FieldInfo MaxSnakeCountField;

        /// <summary>
        /// Offline always allows. Online, it returns what IsMine reports for the spawner's
        /// SpawnedAttack, or false if there is none.
        /// </summary>
        internal static bool CanRequestSnake(Component spawner)
        {
            if (PhotonNetwork.OfflineMode) return true;
            if (spawner == null) return false;
            var view = spawner.GetComponent<SpawnedAttack>();
            return view != null && view.IsMine();
        }

        /// <summary>
        /// Replaces the single call to the PhotonNetwork.IsMasterClient getter with "ldarg.0; call
        /// CanRequestSnake", so the bool on the stack comes from the patched instance. This assumes
        /// the patched method is an instance method whose this is a Component.
        /// </summary>
        internal static IEnumerable<CodeInstruction> HitTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            var masterGetter = typeof(PhotonNetwork).GetProperty("IsMasterClient").GetGetMethod();
            var matches = list.Select((instruction, index) => new { instruction, index })
                .Where(x => x.instruction.opcode == System.Reflection.Emit.OpCodes.Call && Equals(x.instruction.operand, masterGetter))
                .Select(x => x.index).ToList();
            // Zero or several matches throw, and no edited list is returned.
            if (matches.Count != 1) throw new InvalidOperationException("Expected one SnakeSpawner hit authority check; found " + matches.Count + ". No changes applied.");
            int actorIndex = matches[0];
            // Editing the instruction in place keeps any labels attached to it, so jumps that
            // targeted the check still land on the replacement.
            list[actorIndex].opcode = System.Reflection.Emit.OpCodes.Ldarg_0;
            list[actorIndex].operand = null;
            list.Insert(actorIndex + 1, new CodeInstruction(System.Reflection.Emit.OpCodes.Call, typeof(SnakeAttackPatch).GetMethod("CanRequestSnake", BindingFlags.NonPublic | BindingFlags.Static)));
            return list;
        }

        /// <summary>
        /// Allows the spawn RPC only on the master or offline, and only below the cap. E.g. count 3
        /// with max 3 returns false, and Harmony skips the spawn.
        /// </summary>
        internal static bool SpawnRpcPrefix()
        {
            if (!PhotonNetwork.IsMasterClient && !PhotonNetwork.OfflineMode) return false;
            if (SnakeCountField == null || MaxSnakeCountField == null) return false;
            // Both counters are static fields read with GetValue(null) and must hold ints.
            return (int)SnakeCountField.GetValue(null) < (int)MaxSnakeCountField.GetValue(null);
        }
    }

    /// <summary>
    /// Overrides the egg card's regen and the fried egg card's damage, and edits the displayed stat
    /// lines to match.
    /// </summary>
    internal static class ScmeEggPatch
    {
        internal static void EggSetupPostfix(CharacterStatModifiers statModifiers) => statModifiers.regen = 500f;
        internal static void FriedEggSetupPostfix(Gun gun, CharacterStatModifiers statModifiers)
        {
            statModifiers.regen = 0f;
            gun.damage = 251f;
        }
        /// <summary>
        /// Changes the matching stat entries in place; the array itself is not replaced.
        /// </summary>
        internal static void EggStatsPostfix(ref CardInfoStat[] __result) { foreach (var stat in __result.Where(stat => stat.stat == "Regen")) stat.amount = "+500"; }
        internal static void FriedEggStatsPostfix(ref CardInfoStat[] __result)
        {
            // Drops every Regen line, then relabels the remaining Damage lines.
            __result = __result.Where(stat => stat.stat != "Regen").ToArray();
            foreach (var stat in __result.Where(stat => stat.stat == "Damage")) stat.amount = "+25000%";
        }
    }

    /// <summary>
    /// Changes a false condition result to true only when the candidate card and at least one held
    /// card both carry the OfferingCardType component. A true result is never changed.
    /// </summary>
    internal static class BloodPactSingletonPatch
    {
        internal static Type OfferingCardType;
        internal static void ConditionPostfix(Player player, CardInfo card, ref bool __result)
        {
            if (__result || player == null || player.data == null || card == null) return;
            if (IsOffering(card) && player.data.currentCards != null && player.data.currentCards.Any(IsOffering)) __result = true;
        }
        private static bool IsOffering(CardInfo card)
        {
            if (card == null || OfferingCardType == null) return false;
            // Checks the template card, so instances made from an offering template also match.
            return (card.sourceCard != null ? card.sourceCard : card).GetComponent(OfferingCardType) != null;
        }
    }

    /// <summary>
    /// Turns each block by a holder of CardType into a permanent stack of bonuses for the match and
    /// syncs the stack count over the network.
    /// </summary>
    internal static class DemeterPatch
    {
        internal static Type CardType;
        private static bool registered;

        /// <summary>
        /// Makes sure the player has the effect component as soon as a card is added.
        /// </summary>
        internal static void AddCardPostfix(Player player) { DemeterPermanentEffect.Get(player); }

        /// <summary>
        /// Always returns false, so the original block handler is skipped. Holders add one stack
        /// only on the owning client, or offline.
        /// </summary>
        internal static bool BlockPrefix(Player ___player)
        {
            // Unlike IsOffering, this looks for the component on the held card instances
            // themselves, not their templates.
            if (___player == null || CardType == null || !___player.data.currentCards.Any(card => card != null && card.GetComponent(CardType) != null)) return false;
            var actor = ___player.GetComponent<PhotonView>();
            if (!PhotonNetwork.OfflineMode && (actor == null || !actor.IsMine)) return false;
            var effect = DemeterPermanentEffect.Get(___player);
            var total = effect.Stacks.AddBlock();
            effect.Refresh();
            // Sends the new total, not an increment, so repeated or late messages cannot lower
            // another client's count.
            if (!PhotonNetwork.OfflineMode) NetworkingManager.RPC(typeof(DemeterPatch), nameof(SyncStacks), ___player.playerID, total);
            return false;
        }

        [UnboundRPC]
        private static void SyncStacks(int playerId, int total)
        {
            // A missing PlayerManager leaves player null, and the method returns.
            var player = PlayerManager.instance?.players.Find(p => p.playerID == playerId);
            if (player == null || total <= 0) return;
            var effect = DemeterPermanentEffect.Get(player);
            // E.g. a receiver at 5 ignores a total of 4, and on 6 it adopts 6 and refreshes.
            if (effect.Stacks.Receive(total)) effect.Refresh();
        }

        /// <summary>
        /// Suspends the effect for the duration of the reset. __state carries it to the finalizer,
        /// which runs even when the original throws.
        /// </summary>
        internal static void ResetPrefix(Player __instance, out DemeterPermanentEffect __state)
        {
            __state = __instance.GetComponent<DemeterPermanentEffect>();
            if (__state != null) __state.Suspend();
        }
        /// <summary>
        /// Returning __exception rethrows any original error after resuming. fullReset drops the
        /// old effect and delays reapplying until a later frame.
        /// </summary>
        internal static Exception ResetFinalizer(Exception __exception, DemeterPermanentEffect __state) { if (__state != null) __state.Resume(true); return __exception; }
        internal static void ApplyPrefix(Player ___playerToUpgrade, out DemeterPermanentEffect __state)
        {
            __state = ___playerToUpgrade == null ? null : ___playerToUpgrade.GetComponent<DemeterPermanentEffect>();
            if (__state != null) __state.Suspend();
        }
        /// <summary>
        /// fullReset is false here, so the existing effect is reapplied at once.
        /// </summary>
        internal static Exception ApplyFinalizer(Exception __exception, DemeterPermanentEffect __state) { if (__state != null) __state.Resume(false); return __exception; }
        internal static void DescriptionPostfix(ref string __result) { __result = "<b><color=#ede624>Treasures</color></b>\nEvery block permanently adds these stacking bonuses for this match:"; }
        /// <summary>
        /// Appends a Health line to whatever stats the card already lists.
        /// </summary>
        internal static void StatsPostfix(ref CardInfoStat[] __result) { __result = __result.Concat(new[] { new CardInfoStat { positive = true, stat = "Health", amount = "+3%" } }).ToArray(); }

        internal static void Register()
        {
            GameModeManager.AddHook("GameStart", ClearMatch, int.MaxValue);
            GameModeManager.AddHook("GameEnd", ClearMatch, int.MaxValue);
            registered = true;
        }
        internal static void Unregister()
        {
            if (!registered) return;
            GameModeManager.RemoveHook("GameStart", ClearMatch);
            GameModeManager.RemoveHook("GameEnd", ClearMatch);
            registered = false;
        }
        /// <summary>
        /// Clears stacks for every player that has the effect, at both game start and game end.
        /// </summary>
        private static IEnumerator ClearMatch(IGameModeHandler handler)
        {
            if (PlayerManager.instance != null)
                foreach (var player in PlayerManager.instance.players)
                    if (player != null)
                        player.GetComponent<DemeterPermanentEffect>()?.ResetStacks();
            return Array.Empty<object>().GetEnumerator();
        }
    }

    /// <summary>
    /// Stack count and the bonuses it yields. E.g. Count 10 gives Damage 1.4, AttackInterval 1/1.5
    /// ≈ 0.667, Lifesteal 0.6 and Health 1.3.
    /// </summary>
    internal sealed class DemeterStacks
    {
        internal int Count { get; private set; }
        /// <summary>
        /// The count stops at int.MaxValue, so it cannot overflow.
        /// </summary>
        internal int AddBlock() { if (Count < int.MaxValue) Count++; return Count; }
        /// <summary>
        /// Accepts only larger totals and reports whether anything changed.
        /// </summary>
        internal bool Receive(int count) { if (count <= Count) return false; Count = count; return true; }
        internal void Reset() { Count = 0; }
        internal float Damage => 1f + 0.04f * Count;
        internal float AttackInterval => 1f / (1f + 0.05f * Count);
        internal float Lifesteal => 0.06f * Count;
        internal float Health => 1f + 0.03f * Count;
    }

    /// <summary>
    /// Owns a player's stacks and the reversible effect that applies them. Suspend and Resume nest,
    /// and LateUpdate reapplies the effect whenever it is missing or inactive.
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
        /// Each Suspend needs a matching Resume before Refresh applies anything again.
        /// </summary>
        internal void Suspend()
        {
            suspended++;
            if (effect != null) effect.ClearModifiers(true);
        }
        internal void Resume(bool fullReset)
        {
            // Clamped at zero, so an extra Resume cannot leave the counter negative.
            suspended = Math.Max(0, suspended - 1);
            if (fullReset)
            {
                effect = null;
                // E.g. resuming at frame 100 sets resumeFrame 101. Refresh is skipped in frame
                // 100, and LateUpdate applies a new effect from frame 101.
                resumeFrame = Time.frameCount + 1;
            }
            Refresh();
        }
        internal void ResetStacks()
        {
            Stacks.Reset();
            if (effect != null) effect.ClearModifiers(true);
        }
        internal void Refresh()
        {
            // With zero stacks no effect component is created.
            if (suspended > 0 || Time.frameCount < resumeFrame || Stacks.Count == 0) return;
            if (effect == null) effect = gameObject.AddComponent<DemeterStatEffect>();
            // Clears before setting, so the multipliers replace the earlier values instead of
            // adding to them.
            effect.ClearModifiers(true);
            effect.gunStatModifier.damage_mult = Stacks.Damage;
            effect.gunStatModifier.attackSpeed_mult = Stacks.AttackInterval;
            effect.characterStatModifiersModifier.lifeSteal_add = Stacks.Lifesteal;
            effect.characterDataModifier.maxHealth_mult = Stacks.Health;
            effect.ApplyModifiers();
        }
        private void LateUpdate()
        {
            if (Stacks.Count > 0 && (effect == null || !effect.modifiersActive)) Refresh();
        }
        private void OnDestroy() { if (effect != null) effect.Destroy(); }
    }

    /// <summary>
    /// applyImmediately is false, so modifiers take effect only when Refresh calls ApplyModifiers.
    /// </summary>
    public sealed class DemeterStatEffect : ModdingUtils.MonoBehaviours.ReversibleEffect
    {
        public override void OnAwake()
        {
            applyImmediately = false;
            SetLivesToEffect(int.MaxValue);
        }
    }

    /// <summary>
    /// When a Mitosis effect is cleared after an Orion snapshot captured it, subtracts that
    /// effect's gun deltas from the snapshot.
    /// </summary>
    internal static class MitosisOrionPatch
    {
        internal static Type MitosisType, OrionType;
        /// <summary>
        /// Weakly maps each snapshot object to the Mitosis effects active when it was captured.
        /// </summary>
        private static readonly ConditionalWeakTable<object, HashSet<ModdingUtils.MonoBehaviours.ReversibleEffect>> CapturedEffects = new ConditionalWeakTable<object, HashSet<ModdingUtils.MonoBehaviours.ReversibleEffect>>();
        private static FieldInfo snapshotField, countField, spreadField, speedField, objectsField, countDelta, spreadDelta, speedDelta;

        /// <summary>
        /// Must run before the patches. Each lookup throws MissingFieldException if the field is
        /// absent or has another type.
        /// </summary>
        internal static void Initialize(Type mitosis, Type orion)
        {
            MitosisType = mitosis; OrionType = orion;
            snapshotField = Required(orion, "activeSnapshot");
            var snapshotType = snapshotField.FieldType;
            countField = Required(snapshotType, "numberOfProjectiles", typeof(int));
            spreadField = Required(snapshotType, "spread", typeof(float));
            speedField = Required(snapshotType, "projectileSimulationSpeed", typeof(float));
            objectsField = Required(snapshotType, "objectsToSpawn", typeof(ObjectsToSpawn[]));
            countDelta = Required(typeof(ModdingUtils.Extensions.GunStatModifier), "numberOfProjectiles_delta", typeof(int));
            spreadDelta = Required(typeof(ModdingUtils.Extensions.GunStatModifier), "spread_delta", typeof(float));
            speedDelta = Required(typeof(ModdingUtils.Extensions.GunStatModifier), "projectielSimulatonSpeed_delta", typeof(float));
        }
        private static FieldInfo Required(Type type, string name, Type fieldType = null)
        {
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // && binds tighter than ||, so the type is checked only when fieldType is given.
            if (field == null || fieldType != null && field.FieldType != fieldType) throw new MissingFieldException(type.FullName, name);
            return field;
        }

        internal static void ClearPrefix(ModdingUtils.MonoBehaviours.ReversibleEffect __instance)
        {
            // Matches the exact MitosisType only, not subclasses, and only while its modifiers are
            // active.
            if (__instance.GetType() != MitosisType || !__instance.modifiersActive || __instance.player == null) return;
            var source = __instance.player.GetComponent(OrionType);
            if (source == null) return;
            var snapshot = snapshotField.GetValue(source); HashSet<ModdingUtils.MonoBehaviours.ReversibleEffect> owners;
            // Remove succeeds once per effect, so each effect corrects a given snapshot at most
            // once.
            if (snapshot == null || !CapturedEffects.TryGetValue(snapshot, out owners) || !owners.Remove(__instance)) return;
            CorrectSnapshot(snapshot, __instance.gunStatModifier);
        }
        internal static void CapturePostfix(Player ___player, object ___activeSnapshot)
        {
            // Only the first capture of a given snapshot object records owners; later calls for it
            // are ignored.
            if (___player == null || ___activeSnapshot == null || CapturedEffects.TryGetValue(___activeSnapshot, out _)) return;
            var owners = ___player.GetComponents(MitosisType).OfType<ModdingUtils.MonoBehaviours.ReversibleEffect>().Where(effect => effect.modifiersActive);
            CapturedEffects.Add(___activeSnapshot, new HashSet<ModdingUtils.MonoBehaviours.ReversibleEffect>(owners));
        }
        /// <summary>
        /// Subtracts the modifier's deltas, e.g. 5 projectiles with a delta of 2 leave 3. A null
        /// objects array counts as empty, and each added spawn object removes one matching entry.
        /// </summary>
        internal static void CorrectSnapshot(object snapshot, ModdingUtils.Extensions.GunStatModifier modifier)
        {
            countField.SetValue(snapshot, (int)countField.GetValue(snapshot) - (int)countDelta.GetValue(modifier));
            spreadField.SetValue(snapshot, (float)spreadField.GetValue(snapshot) - (float)spreadDelta.GetValue(modifier));
            speedField.SetValue(snapshot, (float)speedField.GetValue(snapshot) - (float)speedDelta.GetValue(modifier));
            var objects = new List<ObjectsToSpawn>((ObjectsToSpawn[])objectsField.GetValue(snapshot) ?? Array.Empty<ObjectsToSpawn>());
            foreach (var added in modifier.objectsToSpawn_add) objects.Remove(added);
            objectsField.SetValue(snapshot, objects.ToArray());
        }
    }
}

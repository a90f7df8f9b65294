/*
 * Applies a set of Harmony patches to dependency plugins when the plugin loads, each guarded by a
 * dependency lookup and an exact version check. Awake applies the first patch inline and then
 * calls one Apply method per patch group. Each Apply method finds its target types by name in the
 * dependency's assembly, checks method and field signatures by reflection, hands the members it
 * found to a static patch class, and only then patches. Every group owns its own Harmony instance,
 * so a failure in one group is logged and undoes only that group. OnDestroy unpatches every group
 * and undoes the two static registrations.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using ModdingUtils.MonoBehaviours;
using Photon.Pun;
using UnboundLib.Cards;
using UnityEngine;

namespace EmoPatchMod
{
    /// <summary>
    /// Only this dependency is hard: BepInEx will not load the plugin without it at this minimum
    /// version. The soft dependencies below only order loading after those plugins when they are
    /// present, so each Apply method must still check for them.
    /// </summary>
    [BepInDependency(CosmicRoundsId, "2.7.0")]
    [BepInDependency(FlairsCardsId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(CardsPlusId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ScmeId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(MfmId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(WwgmId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(KeysId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(ModId, ModName, Version)]
    [BepInProcess("Rounds.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony id of the first patch group, created in Awake.
        /// </summary>
        public const string ModId = "emo.rounds.emopatchmod";
        public const string ModName = "EmoPatchMod";
        public const string Version = "1.6.0";

        /// <summary>
        /// Each Harmony field holds a separately named instance, so that group's UnpatchSelf
        /// removes only its own patches. A field stays null when its group was skipped or failed
        /// before the instance was created.
        /// </summary>
        private Harmony alchemistHarmony;
        private Harmony snipersNestHarmony;
        private Harmony mitosisOrionHarmony;
        /// <summary>
        /// These ids must match the keys in Chainloader.PluginInfos and the strings passed to the
        /// BepInDependency attributes.
        /// </summary>
        internal const string KeysId = "com.keys.rounds.KeysCards";
        private Harmony demeterHarmony;
        internal const string ScmeId = "com.Sfinford.Rounds.SCME";
        internal const string MfmId = "com.MrseFuntik.Rounds.MFM";
        internal const string WwgmId = "com.willuwontu.rounds.gamemodes";
        private Harmony bloodPactHarmony;

        internal const string CosmicRoundsId = "com.XAngelMoonX.rounds.CosmicRounds";
        internal const string FlairsCardsId = "com.Flair.Mod.FlairsCards";
        internal const string CardsPlusId = "com.willis.rounds.cardsplus";

        private Harmony harmony;
        private Harmony controlFreakHarmony;
        private Harmony snakeHarmony;
        private Harmony scmeHarmony;

        /// <summary>
        /// Unity calls this once when the plugin loads. The first group is patched inline. Its
        /// catch swallows the exception, so the Apply calls after it run even when that group
        /// fails.
        /// </summary>
        private void Awake()
        {
            try
            {
                // The indexer would throw on a missing key, but the hard dependency attribute
                // keeps this plugin from loading without that entry. Any exception here still
                // lands in the catch.
                var dependency = Chainloader.PluginInfos[CosmicRoundsId];
                // The version must match exactly, which is stricter than the attribute's minimum.
                // For example, 2.7.1 passes the attribute but throws here.
                if (dependency.Metadata.Version != new System.Version("2.7.0"))
                    throw new NotSupportedException("Zodiac patch targets Cosmic Rounds 2.7.0.");
                var assembly = dependency.Instance.GetType().Assembly;
                // This non-throwing GetType overload returns null for an unknown type, which is
                // why the lookup below is guarded and the null check follows.
                var mono = assembly.GetType("CR.MonoBehaviors.ZodiacMono");
                var target = mono == null ? null
                    : AccessTools.DeclaredMethod(mono, "Update");
                if (target == null)
                    throw new MissingMethodException("Cosmic Rounds ZodiacMono.Update was not found.");
                // When the field is absent, the null-conditional yields null, and null is never
                // equal to typeof(Player), so a missing field and a wrongly typed one both throw.
                if (AccessTools.DeclaredField(mono, "player")?.FieldType != typeof(Player))
                    throw new MissingMemberException("Zodiac patch targets do not match the supported build.");

                // Both callbacks are assigned before Patch, so they are already set when the
                // prefix can first run.
                ZodiacUpgradePatch.ReportError = error =>
                    Logger.LogError(
                        "Zodiac upgrade stopped for this player to prevent repeated deck resets. Restart the match/session before retrying.\n" + error);
                ZodiacUpgradePatch.ReportInfo = message => Logger.LogInfo(message);
                harmony = new Harmony(ModId);
                harmony.Patch(
                    target,
                    prefix: new HarmonyMethod(typeof(ZodiacUpgradePatch), "UpdatePrefix"));
                Logger.LogInfo("Zodiac+ registered-card batch upgrade patch applied (Cosmic Rounds "
                    + dependency.Metadata.Version + ").");
            }
            catch (Exception error)
            {
                harmony?.UnpatchSelf();
                Logger.LogError(
                    "Zodiac+ patch could not be applied. Report this error with your Cosmic Rounds version.\n" + error);
            }

            // Each call has its own try/catch, so the order here affects only log order and the
            // order of patch registration.
            ApplyControlFreakPatch();
            ApplySnakeAttackPatch();
            ApplyScmePatch();
            ApplyBloodPactPatch();
            ApplyDemeterPatch();
            ApplyMitosisOrionPatch();
            ApplySnipersNestPatch();
            ApplyAlchemistPatch();
        }

        private void ApplyControlFreakPatch()
        {
            // TryGetValue lets an absent soft dependency skip this group with an info log instead
            // of an error.
            if (!Chainloader.PluginInfos.TryGetValue(FlairsCardsId, out var dependency))
            {
                Logger.LogInfo("FlairsCards not installed; Control Freak patch skipped.");
                return;
            }
            try
            {
                if (dependency.Metadata.Version != new System.Version("0.2.0"))
                    throw new NotSupportedException($"Control Freak patch targets FlairsCards 0.2.0; found {dependency.Metadata.Version}.");
                var assembly = dependency.Instance.GetType().Assembly;
                // The throwing GetType overload turns a renamed type into a TypeLoadException,
                // which the catch below logs.
                var card = assembly.GetType("FlairsCards.Cards.ControlFreak", true);
                var mono = assembly.GetType("FlairsCards.MonoBehaviours.ControlFreakMono", true);
                var setup = AccessTools.DeclaredMethod(card, "SetupCard");
                var roundStart = AccessTools.DeclaredMethod(mono, "RoundStart");
                var update = AccessTools.DeclaredMethod(mono, "Update");
                // Type.EmptyTypes selects the parameterless overload of Block.Cooldown. This is a
                // game method, so the postfix applies to every Block, not only to Control Freak
                // owners.
                var cooldown = AccessTools.DeclaredMethod(typeof(Block), nameof(Block.Cooldown), Type.EmptyTypes);
                // Is stored on the patch class before validation. The check below requires a
                // static CardInfo field.
                ControlFreakPatch.CardField = AccessTools.DeclaredField(card, "Card");
                if (setup == null || roundStart == null || update == null || cooldown == null
                    || AccessTools.DeclaredField(mono, "player")?.FieldType != typeof(Player)
                    || AccessTools.DeclaredField(mono, "block")?.FieldType != typeof(Block)
                    || ControlFreakPatch.CardField == null || !ControlFreakPatch.CardField.IsStatic || ControlFreakPatch.CardField.FieldType != typeof(CardInfo))
                    throw new MissingMemberException("Control Freak patch targets do not match the supported build.");
                controlFreakHarmony = new Harmony("emo.rounds.emopatchmod.controlfreak");
                // Priority.Last sorts this postfix after postfixes with higher priority on
                // Block.Cooldown, so it sees their results.
                controlFreakHarmony.Patch(cooldown,
                        postfix: new HarmonyMethod(
                            typeof(ControlFreakPatch),
                            "CooldownPostfix")
                        { priority = Priority.Last });
                controlFreakHarmony.Patch(setup, postfix: new HarmonyMethod(typeof(ControlFreakPatch), "SetupPostfix"));
                controlFreakHarmony.Patch(roundStart,
                    prefix: new HarmonyMethod(typeof(ControlFreakPatch), "RoundStartPrefix"));
                controlFreakHarmony.Patch(update,
                    prefix: new HarmonyMethod(typeof(ControlFreakPatch), "UpdatePrefix"));
                // Paired with the Unregister calls in the catch and in OnDestroy, so a failed or
                // destroyed group leaves no registration behind.
                ControlFreakBattleGate.Register();
                Logger.LogInfo("Control Freak fixed 1-second cooldown patch applied (FlairsCards 0.2.0); automatic blocks wait for BattleStart.");
            }
            catch (Exception error)
            {
                controlFreakHarmony?.UnpatchSelf();
                ControlFreakBattleGate.Unregister();
                Logger.LogError("Control Freak patch could not be applied; Zodiac+ patch is independent.\n" + error);
            }
        }

        private void ApplySnakeAttackPatch()
        {
            if (!Chainloader.PluginInfos.TryGetValue(CardsPlusId, out var dependency))
            {
                Logger.LogInfo("Cards+ not installed; Snake Attack patch skipped.");
                return;
            }
            try
            {
                if (dependency.Metadata.Version != new System.Version("1.8.12"))
                    throw new NotSupportedException($"Snake Attack patch targets Cards+ 1.8.12; found {dependency.Metadata.Version}.");
                var assembly = dependency.Instance.GetType().Assembly;
                var spawner = assembly.GetType("CardsPlusPlugin.Cards.SnakeSpawner", true);
                var follow = assembly.GetType("CardsPlusPlugin.Cards.SnakeFollow", true);
                // The hit method must be an instance method and the RPC a static one. The
                // signature check below enforces both, along with the exact parameter lists given
                // here.
                var hit = AccessTools.DeclaredMethod(spawner, "DoHitEffect", new[] { typeof(HitInfo) });
                var rpc = AccessTools.DeclaredMethod(spawner, "RPC_SpawnSnake", new[] { typeof(Vector3), typeof(float) });
                // Both fields are stored for the patch class and must be static ints, or the group
                // throws before anything is patched.
                SnakeAttackPatch.SnakeCountField = AccessTools.DeclaredField(follow, "snakeCount");
                SnakeAttackPatch.MaxSnakeCountField = AccessTools.DeclaredField(follow, "maxSnakeCount");
                if (hit == null || hit.IsStatic || rpc == null || !rpc.IsStatic
                    || SnakeAttackPatch.SnakeCountField?.FieldType != typeof(int)
                    || SnakeAttackPatch.MaxSnakeCountField?.FieldType != typeof(int)
                    || !SnakeAttackPatch.SnakeCountField.IsStatic || !SnakeAttackPatch.MaxSnakeCountField.IsStatic)
                    throw new MissingMemberException("Snake Attack targets do not match the supported build.");
                snakeHarmony = new Harmony("emo.rounds.emopatchmod.snakeattack");
                // A transpiler rewrites the IL of DoHitEffect, while the prefix runs ahead of the
                // RPC method on every client that receives it.
                snakeHarmony.Patch(hit, transpiler: new HarmonyMethod(typeof(SnakeAttackPatch), "HitTranspiler"));
                snakeHarmony.Patch(rpc, prefix: new HarmonyMethod(typeof(SnakeAttackPatch), "SpawnRpcPrefix"));
                Logger.LogInfo("Snake Attack owner-to-host spawn patch applied (Cards+ 1.8.12).");
            }
            catch (Exception error)
            {
                snakeHarmony?.UnpatchSelf();
                Logger.LogError("Snake Attack patch could not be applied; other patches are independent.\n" + error);
            }
        }

        private void ApplyScmePatch()
        {
            if (!Chainloader.PluginInfos.TryGetValue(ScmeId, out var dependency))
            {
                Logger.LogInfo("SCME not installed; Egg modifications skipped.");
                return;
            }
            try
            {
                if (dependency.Metadata.Version != new System.Version("3.1.1"))
                    throw new NotSupportedException($"Egg modifications target SCME 3.1.1; found {dependency.Metadata.Version}.");
                var assembly = dependency.Instance.GetType().Assembly;
                scmeHarmony = new Harmony("emo.rounds.emopatchmod.scme");
                // One iteration per card type. The patch method names are built from the type
                // name, so "Egg" binds EggSetupPostfix and EggStatsPostfix, and "FriedEgg" binds
                // FriedEggSetupPostfix and FriedEggStatsPostfix.
                foreach (var name in new[] { "Egg", "FriedEgg" })
                {
                    var type = assembly.GetType("SCME.Cards." + name, true);
                    var setup = AccessTools.DeclaredMethod(type, "SetupCard",
                        new[] { typeof(CardInfo), typeof(Gun), typeof(ApplyCardStats),
                            typeof(CharacterStatModifiers), typeof(Block) });
                    var stats = AccessTools.DeclaredMethod(type, "GetStats", Type.EmptyTypes);
                    if (setup == null || stats == null || stats.ReturnType != typeof(CardInfoStat[]))
                        throw new MissingMemberException("SCME Egg targets do not match the supported build.");
                    scmeHarmony.Patch(setup, postfix: new HarmonyMethod(typeof(ScmeEggPatch), name + "SetupPostfix"));
                    scmeHarmony.Patch(stats, postfix: new HarmonyMethod(typeof(ScmeEggPatch), name + "StatsPostfix"));
                }
                Logger.LogInfo("SCME Egg modifications applied: Egg +500 Regen; Fried Egg no Regen and +25000% Damage.");
            }
            catch (Exception error)
            {
                scmeHarmony?.UnpatchSelf();
                Logger.LogError("SCME Egg modifications could not be applied; other patches are independent.\n" + error);
            }
        }

        private void ApplyBloodPactPatch()
        {
            // Both plugins are required. Because of short-circuiting, the second lookup runs only
            // when the first succeeds.
            if (!Chainloader.PluginInfos.TryGetValue(MfmId, out var mfm)
                || !Chainloader.PluginInfos.TryGetValue(WwgmId, out var wwgm))
            {
                Logger.LogInfo("MFM or WillsWackyGameModes not installed; Blood Pact Singleton patch skipped.");
                return;
            }
            try
            {
                // Only the second plugin's version is checked. The first plugin's version is only
                // written to the log.
                if (wwgm.Metadata.Version != new System.Version("0.0.6"))
                    throw new NotSupportedException($"Blood Pact Singleton targets WWGM 0.0.6; found {wwgm.Metadata.Version}.");
                var cardType = mfm.Instance.GetType().Assembly.GetType("MrFuntikMod.Cards.BloodPactOfferingCard", true);
                BloodPactSingletonPatch.OfferingCardType = cardType;
                var modifier = wwgm.Instance.GetType().Assembly.GetType("WWGM.GameModeModifiers.SingletonModifier", true);
                var condition = AccessTools.DeclaredMethod(modifier, "Condition", new[] { typeof(Player), typeof(CardInfo) });
                // The card type must derive from CustomCard, and Condition must be a static method
                // returning bool, before the postfix is attached.
                if (!typeof(CustomCard).IsAssignableFrom(cardType) || condition == null || !condition.IsStatic || condition.ReturnType != typeof(bool))
                    throw new MissingMemberException("Blood Pact Singleton targets do not match the supported builds.");
                bloodPactHarmony = new Harmony("emo.rounds.emopatchmod.bloodpactsingleton");
                bloodPactHarmony.Patch(condition,
                    postfix: new HarmonyMethod(typeof(BloodPactSingletonPatch), "ConditionPostfix"));
                Logger.LogInfo("Blood Pact Offering Singleton repeat-pick patch applied (MFM " + mfm.Metadata.Version + " / WWGM " + wwgm.Metadata.Version + "); card identity uses its component type.");
            }
            catch (Exception error)
            {
                bloodPactHarmony?.UnpatchSelf();
                Logger.LogError("Blood Pact Singleton patch could not be applied; other patches are independent.\n" + error);
            }
        }

        private void ApplyDemeterPatch()
        {
            if (!Chainloader.PluginInfos.TryGetValue(KeysId, out var dependency))
            {
                Logger.LogInfo("KEYS not installed; Demeter's Bounty patch skipped.");
                return;
            }
            try
            {
                if (dependency.Metadata.Version != new System.Version("2.2.0"))
                    throw new NotSupportedException($"Demeter's Bounty targets KEYS 2.2.0; found {dependency.Metadata.Version}.");
                var assembly = dependency.Instance.GetType().Assembly;
                var card = assembly.GetType("KeysCards.Cards.DemetersBounty", true);
                DemeterPatch.CardType = card;
                var mono = assembly.GetType("KeysCards.Cards.DemetersMono", true);
                var add = AccessTools.DeclaredMethod(card, "OnAddCard");
                // Selects the OnBlock overload that takes a BlockTriggerType, and throws below if
                // that overload is absent.
                var block = AccessTools.DeclaredMethod(mono, "OnBlock", new[] { typeof(BlockTrigger.BlockTriggerType) });
                var description = AccessTools.DeclaredMethod(card, "GetDescription");
                var stats = AccessTools.DeclaredMethod(card, "GetStats");
                // FullReset and ApplyStats are game methods, so these patches run for every
                // player, not only for holders of this card.
                var reset = AccessTools.DeclaredMethod(typeof(Player), "FullReset");
                var apply = AccessTools.DeclaredMethod(typeof(ApplyCardStats), "ApplyStats");
                // A null description or stats method yields a null ReturnType, which fails the
                // type comparison, so one check covers both absence and a wrong signature.
                if (add == null || block == null || reset == null || apply == null || description?.ReturnType != typeof(string)
                    || stats?.ReturnType != typeof(CardInfoStat[])
                    || AccessTools.DeclaredField(mono, "player")?.FieldType != typeof(Player)
                    || AccessTools.DeclaredField(typeof(ApplyCardStats), "playerToUpgrade")?.FieldType != typeof(Player))
                    throw new MissingMemberException("Demeter patch targets do not match the supported build.");
                demeterHarmony = new Harmony("emo.rounds.emopatchmod.demeter");
                demeterHarmony.Patch(add, postfix: new HarmonyMethod(typeof(DemeterPatch), "AddCardPostfix"));
                demeterHarmony.Patch(block, prefix: new HarmonyMethod(typeof(DemeterPatch), "BlockPrefix"));
                demeterHarmony.Patch(description, postfix: new HarmonyMethod(typeof(DemeterPatch), "DescriptionPostfix"));
                demeterHarmony.Patch(stats, postfix: new HarmonyMethod(typeof(DemeterPatch), "StatsPostfix"));
                // Priority.First + 1 sorts this prefix ahead of prefixes at lower priority,
                // including the default. The finalizer runs even when FullReset or another patch
                // throws.
                demeterHarmony.Patch(reset,
                    prefix: new HarmonyMethod(typeof(DemeterPatch), "ResetPrefix") { priority = Priority.First + 1 },
                    finalizer: new HarmonyMethod(typeof(DemeterPatch), "ResetFinalizer"));
                demeterHarmony.Patch(apply,
                    prefix: new HarmonyMethod(typeof(DemeterPatch), "ApplyPrefix") { priority = Priority.First + 1 },
                    finalizer: new HarmonyMethod(typeof(DemeterPatch), "ApplyFinalizer"));
                // Paired with the Unregister calls in the catch and in OnDestroy.
                DemeterPatch.Register();
                Logger.LogInfo("Demeter's Bounty permanent match stacks applied (KEYS 2.2.0), including +3% health per block.");
            }
            catch (Exception error)
            {
                demeterHarmony?.UnpatchSelf();
                DemeterPatch.Unregister();
                Logger.LogError("Demeter's Bounty patch could not be applied; other patches are independent.\n" + error);
            }
        }

        private void ApplyMitosisOrionPatch()
        {
            // Returns without logging when the plugin is absent, unlike the groups above, and no
            // version of this plugin is checked.
            if (!Chainloader.PluginInfos.TryGetValue(MfmId, out var mfm)) return;
            try
            {
                // The indexer is safe because this key is the hard dependency. Only the version of
                // that plugin is checked here.
                var cosmic = Chainloader.PluginInfos[CosmicRoundsId];
                if (cosmic.Metadata.Version != new System.Version("2.7.0"))
                    throw new NotSupportedException("Mitosis compatibility targets Cosmic Rounds 2.7.0.");
                var mitosis = cosmic.Instance.GetType().Assembly.GetType(
                    "CR.MonoBehaviors.MitosisBlockMono", true);
                var orion = mfm.Instance.GetType().Assembly.GetType(
                    "MrFuntikMod.Cards.OrionStarsBlockMono", true);
                var capture = AccessTools.DeclaredMethod(orion, "ApplyTemporaryGunStats", Type.EmptyTypes);
                if (capture == null || AccessTools.DeclaredField(orion, "player")?.FieldType != typeof(Player))
                    throw new MissingMemberException("Orion Stars snapshot targets do not match.");
                // The two types are handed to the patch class before any patch is attached.
                MitosisOrionPatch.Initialize(mitosis, orion);
                mitosisOrionHarmony = new Harmony("emo.rounds.emopatchmod.mitosisorion");
                mitosisOrionHarmony.Patch(capture,
                    postfix: new HarmonyMethod(typeof(MitosisOrionPatch), "CapturePostfix"));
                // This patches a library method shared by all ReversibleEffect subclasses, so the
                // prefix runs on every ClearModifiers call in the game.
                mitosisOrionHarmony.Patch(
                    AccessTools.DeclaredMethod(typeof(ReversibleEffect), nameof(ReversibleEffect.ClearModifiers)),
                    prefix: new HarmonyMethod(typeof(MitosisOrionPatch), nameof(MitosisOrionPatch.ClearPrefix)));
                Logger.LogInfo("Orion Stars snapshot cleanup patch applied: expired Mitosis bonuses cannot be restored by pending shots.");
            }
            catch (Exception exception)
            {
                mitosisOrionHarmony?.UnpatchSelf();
                Logger.LogError("Mitosis/Orion Stars compatibility patch could not be applied.\n" + exception);
            }
        }

        private void ApplySnipersNestPatch()
        {
            if (!Chainloader.PluginInfos.TryGetValue(KeysId, out var dependency)) return;
            try
            {
                if (dependency.Metadata.Version != new System.Version("2.2.0"))
                    throw new NotSupportedException($"Sniper's Nest targets KEYS 2.2.0; found {dependency.Metadata.Version}.");
                var assembly = dependency.Instance.GetType().Assembly;
                // Is stored on the patch class directly from the throwing lookup, so the type is
                // known to exist before the methods are searched.
                SnipersNestPatch.CardType = assembly.GetType("KeysCards.Cards.SnipersNest", true);
                var mono = assembly.GetType("KeysCards.Cards.SnipersNestMono", true);
                var add = AccessTools.DeclaredMethod(SnipersNestPatch.CardType, "OnAddCard");
                var charge = AccessTools.DeclaredMethod(mono, "Update");
                // UpdateBuff must be static and take one int, or the group throws.
                var buff = AccessTools.DeclaredMethod(mono, "UpdateBuff", new[] { typeof(int) });
                var apply = AccessTools.DeclaredMethod(typeof(ApplyCardStats), "ApplyStats");
                SnipersNestPatch.CurrentAmmoField = AccessTools.DeclaredField(typeof(GunAmmo), "currentAmmo");
                if (add == null || charge == null || buff == null || !buff.IsStatic || apply == null
                    || SnipersNestPatch.CurrentAmmoField?.FieldType != typeof(int)
                    || AccessTools.DeclaredField(typeof(ApplyCardStats), "playerToUpgrade")?.FieldType != typeof(Player))
                    throw new MissingMemberException("Sniper's Nest targets do not match the supported build.");
                snipersNestHarmony = new Harmony("emo.rounds.emopatchmod.snipersnest");
                // The same prefix is attached to all three methods.
                foreach (var method in new[] { add, charge, buff })
                    snipersNestHarmony.Patch(method,
                        prefix: new HarmonyMethod(typeof(SnipersNestPatch), nameof(SnipersNestPatch.SuppressLegacyPrefix)));
                // "before" asks Harmony to sort this finalizer ahead of the finalizers from the
                // two named Harmony ids on ApplyStats. Harmony sorts when it rebuilds the method,
                // so the order holds even though the Demeter group was patched earlier.
                snipersNestHarmony.Patch(apply,
                    finalizer: new HarmonyMethod(typeof(SnipersNestPatch), nameof(SnipersNestPatch.ApplyFinalizer))
                    {
                        before = new[] {
                            "emo.rounds.emopatchmod.alchemist",
                            "emo.rounds.emopatchmod.demeter"
                        }
                    });
                Logger.LogInfo("Sniper's Nest instant ammo conversion applied (KEYS 2.2.0): conversion becomes normal damage; later damage cards multiply it.");
            }
            catch (Exception exception)
            {
                snipersNestHarmony?.UnpatchSelf();
                Logger.LogError("Sniper's Nest patch could not be applied; other patches are independent.\n" + exception);
            }
        }

        private void ApplyAlchemistPatch()
        {
            if (!Chainloader.PluginInfos.TryGetValue(KeysId, out var dependency)) return;
            try
            {
                if (dependency.Metadata.Version != new System.Version("2.2.0"))
                    throw new NotSupportedException($"Alchemist targets KEYS 2.2.0; found {dependency.Metadata.Version}.");
                var assembly = dependency.Instance.GetType().Assembly;
                AlchemistPotionPatch.AlchemistType = assembly.GetType("KeysCards.Cards.Alchemist", true);
                // Cleared first, so a repeated call starts from an empty table instead of adding
                // to earlier entries.
                AlchemistPotionPatch.CardTypes.Clear();
                var buffs = new List<Type>();
                // For example, "Cerulean" yields the key PotionPowers.Cerulean, the card type
                // KeysCards.Cards.CeruleanPotion and the buff type
                // KeysCards.Cards.CeruleanPotionBuffMono.
                foreach (var color in new[] { "Cerulean", "Citrine", "Coral", "Cola", "Crimson" })
                {
                    // Enum.Parse throws ArgumentException if a color has no PotionPowers member,
                    // and the catch below logs it.
                    AlchemistPotionPatch.CardTypes.Add((PotionPowers)Enum.Parse(typeof(PotionPowers), color),
                        assembly.GetType("KeysCards.Cards." + color + "Potion", true));
                    var buff = assembly.GetType("KeysCards.Cards." + color + "PotionBuffMono", true);
                    // Every buff type must derive from ReversibleEffect. The first one that does
                    // not aborts the whole group.
                    if (!typeof(ReversibleEffect).IsAssignableFrom(buff)) throw new MissingMemberException("Unexpected Potion buff base type.");
                    buffs.Add(buff);
                }
                AlchemistPotionPatch.BuffTypes = buffs.ToArray();
                // This name has no namespace prefix, so it is looked up as a top-level type in the
                // assembly.
                AlchemistPotionPatch.PoisonType = assembly.GetType("ColaPotionHitPoison", true);
                AlchemistPotionPatch.HexType = assembly.GetType("KeysCards.Cards.HexDebuffMono", true);
                AlchemistPotionPatch.HexPlayerField = AccessTools.DeclaredField(AlchemistPotionPatch.HexType, "player");
                AlchemistPotionPatch.ConfigureSize = AccessTools.DeclaredMethod(typeof(CharacterStatModifiers), "ConfigureMassAndSize");
                var potionType = assembly.GetType("KeysCards.Cards.PotionMono", true);
                var block = AccessTools.DeclaredMethod(potionType, "OnBlock");
                var mode = AccessTools.DeclaredMethod(potionType, "Alchemist", new[] { typeof(bool) });
                var description = AccessTools.DeclaredMethod(AlchemistPotionPatch.AlchemistType, "GetDescription");
                var poison = AccessTools.DeclaredMethod(AlchemistPotionPatch.PoisonType, "DoHitEffect", new[] { typeof(HitInfo) });
                var hex = AccessTools.DeclaredMethod(AlchemistPotionPatch.HexType, "Update");
                var dot = AccessTools.DeclaredMethod(typeof(DamageOverTime), "TakeDamageOverTime");
                // Checks every member looked up so far, and the field types on the potion type,
                // before any patch is attached.
                if (block == null || mode == null || description == null || poison == null || hex == null || dot == null || AlchemistPotionPatch.ConfigureSize == null
                    || AlchemistPotionPatch.HexPlayerField?.FieldType != typeof(Player)
                    || AccessTools.DeclaredField(potionType, "player")?.FieldType != typeof(Player)
                    || AccessTools.DeclaredField(potionType, "cooldown")?.FieldType != typeof(float)
                    || AccessTools.DeclaredField(potionType, "poduration")?.FieldType != typeof(float))
                    throw new MissingMemberException("Alchemist/Potion targets do not match the supported build.");
                alchemistHarmony = new Harmony("emo.rounds.emopatchmod.alchemist");
                // The transpiler comes from a separate class but shares this group's Harmony
                // instance, so a failure below also removes it.
                alchemistHarmony.Patch(poison, transpiler: new HarmonyMethod(typeof(AlchemistBurnPatch), "Transpiler"));
                alchemistHarmony.Patch(block, prefix: new HarmonyMethod(typeof(AlchemistPotionPatch), "BlockPrefix"));
                alchemistHarmony.Patch(mode, prefix: new HarmonyMethod(typeof(AlchemistPotionPatch), "AlchemistModePrefix"));
                alchemistHarmony.Patch(description, postfix: new HarmonyMethod(typeof(AlchemistPotionPatch), "DescriptionPostfix"));
                alchemistHarmony.Patch(dot, prefix: new HarmonyMethod(typeof(AlchemistPotionPatch), "DotPrefix"));
                alchemistHarmony.Patch(hex, prefix: new HarmonyMethod(typeof(AlchemistPotionPatch), "HexUpdatePrefix"));
                var apply = AccessTools.DeclaredMethod(typeof(ApplyCardStats), "ApplyStats");
                var reset = AccessTools.DeclaredMethod(typeof(Player), "FullReset");
                // Priority.First + 3 is higher than the Demeter group's First + 1, so on
                // ApplyStats and FullReset this group's prefixes run before Demeter's. Its
                // finalizer is also sorted before Demeter's finalizer.
                alchemistHarmony.Patch(apply,
                    prefix: new HarmonyMethod(typeof(AlchemistPotionPatch), "ApplyPrefix") { priority = Priority.First + 3 },
                    finalizer: new HarmonyMethod(typeof(AlchemistPotionPatch), "ApplyFinalizer") { before = new[] { "emo.rounds.emopatchmod.demeter" } });
                alchemistHarmony.Patch(reset,
                    prefix: new HarmonyMethod(typeof(AlchemistPotionPatch), "ResetPrefix") { priority = Priority.First + 3 });
                Logger.LogInfo("Alchemist permanent double-strength Potions applied (KEYS 2.2.0); existing and future Potions activate immediately.");
            }
            catch (Exception error)
            {
                alchemistHarmony?.UnpatchSelf();
                Logger.LogError("Alchemist patch could not be applied; other patches are independent.\n" + error);
            }
        }

        /// <summary>
        /// Unity calls this when the plugin's object is destroyed. Null-conditional calls skip
        /// groups that were never created, and each UnpatchSelf removes only the patches under its
        /// own Harmony id.
        /// </summary>
        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
            controlFreakHarmony?.UnpatchSelf();
            // The two Unregister calls are made unconditionally, whether or not their groups were
            // applied.
            ControlFreakBattleGate.Unregister();
            snakeHarmony?.UnpatchSelf();
            scmeHarmony?.UnpatchSelf();
            bloodPactHarmony?.UnpatchSelf();
            demeterHarmony?.UnpatchSelf();
            DemeterPatch.Unregister();
            mitosisOrionHarmony?.UnpatchSelf();
            snipersNestHarmony?.UnpatchSelf();
            alchemistHarmony?.UnpatchSelf();
        }
    }
}

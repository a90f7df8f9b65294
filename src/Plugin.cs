/*
 * Installs runtime patches on other card plugins and on base game classes when the plugin wakes,
 * and removes them when it is destroyed. Each group goes through Install, which gives it a fresh
 * Harmony instance with its own id. The group's install delegate pins the target plugin to an
 * exact version, resolves and shape-checks members by reflection, and fills static fields on a
 * patch class before it attaches any patch. A group that throws is unpatched, rolled back and
 * logged while the rest continue. Several groups hook ApplyCardStats.ApplyStats and
 * Player.FullReset, so their priorities and before lists fix the order of those hooks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using ModdingUtils.MonoBehaviours;
using UnityEngine;

namespace EmoPatchMod
{
    /// <summary>
    /// Cosmic Rounds is the only hard dependency, with 2.7.0 as its minimum, which lets the Zodiac
    /// and Mitosis installs index PluginInfos by its id directly. Every other entry is soft: it
    /// orders loading when that plugin is present but does not require it, so each related install
    /// checks for the plugin itself.
    /// </summary>
    [BepInPlugin(ModId, ModName, Version)]
    [BepInProcess("Rounds.exe")]
    [BepInDependency(CosmicRoundsId, "2.7.0")]
    [BepInDependency(FlairsCardsId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(CardsPlusId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ScmeId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(MfmId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(WwgmId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(KeysId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.willuwontu.rounds.MapObjects", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.willis.rounds.damageindicators", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// ModId is the Harmony id of the Zodiac group and the prefix of every other group id. The
        /// Sniper's Nest and Alchemist installs name the Alchemist and Demeter ids as literal
        /// strings in their before lists, so changing ModId without changing those strings drops
        /// that ordering.
        /// </summary>
        public const string ModId = "emo.rounds.emopatchmod";
        public const string ModName = "EmoPatchMod";
        public const string Version = "1.7.0";
        /// <summary>
        /// These GUIDs are looked up as keys in Chainloader.PluginInfos, so each must equal the
        /// other plugin's declared id exactly.
        /// </summary>
        internal const string CosmicRoundsId = "com.XAngelMoonX.rounds.CosmicRounds";
        internal const string FlairsCardsId = "com.Flair.Mod.FlairsCards";
        internal const string CardsPlusId = "com.willis.rounds.cardsplus";
        internal const string ScmeId = "com.Sfinford.Rounds.SCME";
        internal const string MfmId = "com.MrseFuntik.Rounds.MFM";
        internal const string WwgmId = "com.willuwontu.rounds.gamemodes";
        internal const string KeysId = "com.keys.rounds.KeysCards";
        /// <summary>
        /// Holds only the Harmony instances whose install delegate finished without throwing;
        /// failed groups are unpatched inside Install and never added.
        /// </summary>
        private readonly List<Harmony> patches = new List<Harmony>();

        /// <summary>
        /// Each Apply call is independent, because Install catches and logs any failure, so one
        /// broken group does not stop the groups after it. On the shared ApplyStats and FullReset
        /// hooks, the order comes from priorities and before lists, not from this call order.
        /// </summary>
        private void Awake()
        {
            ApplyZodiacPatch();
            ApplyControlFreakPatch();
            ApplySnakeAttackPatch();
            ApplyScmePatch();
            ApplyBloodPactPatch();
            ApplyDemeterPatch();
            ApplyMitosisOrionPatch();
            ApplySnipersNestPatch();
            ApplyAlchemistPatch();
            // Called directly rather than through Install, so any patches it makes are not held in
            // patches; LogErrorFixes.Remove in OnDestroy is its counterpart.
            LogErrorFixes.Apply(Logger);
        }

        /// <summary>
        /// The Unregister calls run whether their groups were installed, skipped or failed,
        /// matching the rollbacks passed to Install for Control Freak and Demeter.
        /// </summary>
        private void OnDestroy()
        {
            // UnpatchSelf removes only the patches made under that instance's id, so other mods'
            // patches on the same methods stay.
            foreach (Harmony harmony in patches) { harmony.UnpatchSelf(); }
            patches.Clear();
            ControlFreakBattleGate.Unregister();
            DemeterPatch.Unregister();
            LogErrorFixes.Remove();
        }

        /// <summary>
        /// Runs one patch group under its own Harmony id. install receives the instance and signals
        /// failure by throwing, as the version and shape checks in each Apply method do. rollback,
        /// when given, undoes work Harmony cannot track, such as static registrations.
        /// </summary>
        private void Install(string harmonyId, string failure, Action<Harmony> install,
                             Action rollback = null)
        {
            // A new instance is created for each call, so UnpatchSelf on failure touches only this
            // group.
            Harmony harmony = new Harmony(harmonyId);
            try
            {
                install(harmony);
                // The instance is added only after install returns, so a group that threw midway
                // never reaches the unpatch loop in OnDestroy.
                patches.Add(harmony);
            }
            catch (Exception exception)
            {
                // Removes the patches the delegate attached before throwing. For example, if
                // Control Freak's third Patch call fails, the Cooldown and SetupCard patches from
                // the first two calls are undone, which keeps each group all-or-nothing.
                harmony.UnpatchSelf();
                // Harmony cannot undo side effects that are not patches, so this hook lets Control
                // Freak and Demeter unregister their gates after a failure.
                rollback?.Invoke();
                Logger.LogError(failure + "\n" + exception);
            }
        }

        /// <summary>
        /// Requires the exact version, not a minimum. Cosmic Rounds 2.7.1 would satisfy the
        /// BepInDependency minimum of 2.7.0 but make this throw, so Zodiac and Mitosis would be
        /// skipped with a logged error. Install catches the NotSupportedException and logs it after
        /// the group's failure text.
        /// </summary>
        private static void RequireVersion(PluginInfo plugin, string version, string feature)
        {
            if (plugin.Metadata.Version != new System.Version(version))
            {
                throw new NotSupportedException(feature + " targets " + plugin.Metadata.Name + " " +
                    version + "; found " + plugin.Metadata.Version + ".");
            }
        }

        private void ApplyZodiacPatch()
        {
            // Uses the bare ModId as its Harmony id, so unpatching it in OnDestroy removes only
            // the Zodiac patch.
            Install(ModId, "Zodiac+ patch could not be applied. Report this error with your Cosmic Rounds version.",
                delegate(Harmony harmony)
                {
                    // The indexer is used without TryGetValue, which relies on Cosmic Rounds being
                    // the hard dependency.
                    PluginInfo cosmicRounds = Chainloader.PluginInfos[CosmicRoundsId];
                    RequireVersion(cosmicRounds, "2.7.0", "Zodiac patch");
                    // GetType without throwOnError returns null for a missing type, hence the null
                    // test before Update is looked up.
                    Type zodiac = cosmicRounds.Instance.GetType().Assembly.GetType("CR.MonoBehaviors.ZodiacMono");
                    MethodInfo target = zodiac == null ? null : AccessTools.DeclaredMethod(zodiac, "Update");
                    if (target == null) { throw new MissingMethodException("Cosmic Rounds ZodiacMono.Update was not found."); }
                    // Checking the field's type ties the patch to a build whose ZodiacMono keeps a
                    // Player in player; any other layout aborts before anything is patched.
                    if (AccessTools.DeclaredField(zodiac, "player")?.FieldType != typeof(Player))
                    {
                        throw new MissingMemberException("Zodiac patch targets do not match the supported build.");
                    }
                    // Both callbacks capture this plugin's Logger. They are assigned before the
                    // prefix is attached, so they are in place by its first call.
                    ZodiacUpgradePatch.ReportError = delegate(Exception error)
                    {
                        Logger.LogError("Zodiac upgrade stopped for this player to prevent repeated deck resets. " +
                            "Restart the match/session before retrying.\n" + error);
                    };
                    ZodiacUpgradePatch.ReportInfo = delegate(string message) { Logger.LogInfo(message); };
                    harmony.Patch(target, prefix: new HarmonyMethod(typeof(ZodiacUpgradePatch), "UpdatePrefix"));
                    Logger.LogInfo("Zodiac+ registered-card batch upgrade patch applied (Cosmic Rounds " +
                        cosmicRounds.Metadata.Version + ").");
                });
        }

        private void ApplyControlFreakPatch()
        {
            // When FlairsCards is absent the method only logs and returns, and no Harmony instance
            // is created.
            if (!Chainloader.PluginInfos.TryGetValue(FlairsCardsId, out PluginInfo flairs))
            {
                Logger.LogInfo("FlairsCards not installed; Control Freak patch skipped.");
                return;
            }

            // Unregister is passed as the rollback so that a throw after
            // ControlFreakBattleGate.Register does not leave the gate registered with no patches
            // behind it.
            Install(ModId + ".controlfreak",
                "Control Freak patch could not be applied; Zodiac+ patch is independent.",
                delegate(Harmony harmony)
                {
                    RequireVersion(flairs, "0.2.0", "Control Freak patch");
                    Assembly assembly = flairs.Instance.GetType().Assembly;
                    // GetType with true throws TypeLoadException for a missing type, which Install
                    // turns into the logged failure.
                    Type card = assembly.GetType("FlairsCards.Cards.ControlFreak", true);
                    Type mono = assembly.GetType("FlairsCards.MonoBehaviours.ControlFreakMono", true);
                    MethodInfo setup = AccessTools.DeclaredMethod(card, "SetupCard");
                    MethodInfo roundStart = AccessTools.DeclaredMethod(mono, "RoundStart");
                    MethodInfo update = AccessTools.DeclaredMethod(mono, "Update");
                    // Block.Cooldown is base game code, so this patch runs for every block, not
                    // only Control Freak's; Type.EmptyTypes selects the parameterless overload.
                    MethodInfo cooldown = AccessTools.DeclaredMethod(typeof(Block), "Cooldown", Type.EmptyTypes);
                    // Assigned before validation; the check below also requires it to be a static
                    // field of type CardInfo.
                    ControlFreakPatch.CardField = AccessTools.DeclaredField(card, "Card");
                    if (setup == null || roundStart == null || update == null || cooldown == null ||
                        AccessTools.DeclaredField(mono, "player")?.FieldType != typeof(Player) ||
                        AccessTools.DeclaredField(mono, "block")?.FieldType != typeof(Block) ||
                        ControlFreakPatch.CardField == null || !ControlFreakPatch.CardField.IsStatic ||
                        ControlFreakPatch.CardField.FieldType != typeof(CardInfo))
                    {
                        throw new MissingMemberException("Control Freak patch targets do not match the supported build.");
                    }
                    // Priority.Last places this postfix after any Cooldown postfixes with a higher
                    // priority.
                    harmony.Patch(cooldown, postfix: new HarmonyMethod(typeof(ControlFreakPatch), "CooldownPostfix")
                        { priority = Priority.Last });
                    harmony.Patch(setup,
                        postfix: new HarmonyMethod(typeof(ControlFreakPatch), "SetupPostfix"));
                    harmony.Patch(roundStart,
                        prefix: new HarmonyMethod(typeof(ControlFreakPatch), "RoundStartPrefix"));
                    harmony.Patch(update,
                        prefix: new HarmonyMethod(typeof(ControlFreakPatch), "UpdatePrefix"));
                    // Registration happens only after all four patches succeed, and it is the step
                    // the rollback undoes.
                    ControlFreakBattleGate.Register();
                    Logger.LogInfo("Control Freak fixed 1-second cooldown patch applied (FlairsCards 0.2.0); automatic blocks wait for BattleStart.");
                }, ControlFreakBattleGate.Unregister);
        }

        private void ApplySnakeAttackPatch()
        {
            if (!Chainloader.PluginInfos.TryGetValue(CardsPlusId, out PluginInfo cardsPlus))
            {
                Logger.LogInfo("Cards+ not installed; Snake Attack patch skipped.");
                return;
            }

            Install(ModId + ".snakeattack",
                "Snake Attack patch could not be applied; other patches are independent.",
                delegate(Harmony harmony)
                {
                    // The version is pinned to 1.8.12; any other Cards+ build fails here and
                    // leaves Snake Attack untouched.
                    RequireVersion(cardsPlus, "1.8.12", "Snake Attack patch");
                    Assembly assembly = cardsPlus.Instance.GetType().Assembly;
                    Type spawner = assembly.GetType("CardsPlusPlugin.Cards.SnakeSpawner", true);
                    Type follow = assembly.GetType("CardsPlusPlugin.Cards.SnakeFollow", true);
                    // DoHitEffect is resolved by its HitInfo overload and must be an instance
                    // method. RPC_SpawnSnake must be static and take a Vector3 and a float. The
                    // check below enforces both.
                    MethodInfo hit = AccessTools.DeclaredMethod(spawner, "DoHitEffect", new[] { typeof(HitInfo) });
                    MethodInfo spawn = AccessTools.DeclaredMethod(spawner, "RPC_SpawnSnake",
                        new[] { typeof(Vector3), typeof(float) });
                    // Stored on SnakeAttackPatch before validation; both fields must be static
                    // ints, or the group throws.
                    SnakeAttackPatch.SnakeCountField = AccessTools.DeclaredField(follow, "snakeCount");
                    SnakeAttackPatch.MaxSnakeCountField = AccessTools.DeclaredField(follow, "maxSnakeCount");
                    if (hit == null || hit.IsStatic || spawn == null || !spawn.IsStatic ||
                        SnakeAttackPatch.SnakeCountField?.FieldType != typeof(int) ||
                        SnakeAttackPatch.MaxSnakeCountField?.FieldType != typeof(int) ||
                        !SnakeAttackPatch.SnakeCountField.IsStatic ||
                        !SnakeAttackPatch.MaxSnakeCountField.IsStatic)
                    {
                        throw new MissingMemberException("Snake Attack targets do not match the supported build.");
                    }
                    // A transpiler rewrites the method's IL instead of wrapping it, so this patch
                    // depends on the exact build pinned above.
                    harmony.Patch(hit,
                        transpiler: new HarmonyMethod(typeof(SnakeAttackPatch), "HitTranspiler"));
                    harmony.Patch(spawn,
                        prefix: new HarmonyMethod(typeof(SnakeAttackPatch), "SpawnRpcPrefix"));
                    Logger.LogInfo("Snake Attack owner-to-host spawn patch applied (Cards+ 1.8.12).");
                });
        }

        private void ApplyScmePatch()
        {
            if (!Chainloader.PluginInfos.TryGetValue(ScmeId, out PluginInfo scme))
            {
                Logger.LogInfo("SCME not installed; Egg modifications skipped.");
                return;
            }

            Install(ModId + ".scme", "SCME Egg modifications could not be applied; other patches are independent.",
                delegate(Harmony harmony)
                {
                    // Both card types are checked and patched inside one delegate. If FriedEgg
                    // fails after Egg has been patched, Install's UnpatchSelf also removes the Egg
                    // patches.
                    RequireVersion(scme, "3.1.1", "Egg modifications");
                    Assembly assembly = scme.Instance.GetType().Assembly;
                    // Patch method names are built from each card name: "Egg" maps to
                    // EggSetupPostfix and EggStatsPostfix, and "FriedEgg" maps to
                    // FriedEggSetupPostfix and FriedEggStatsPostfix.
                    foreach (string eggName in new[] { "Egg", "FriedEgg" })
                    {
                        Type card = assembly.GetType("SCME.Cards." + eggName, true);
                        // Selects the SetupCard overload that takes the five standard card
                        // parameters in this order.
                        MethodInfo setup = AccessTools.DeclaredMethod(card, "SetupCard",
                            new[] { typeof(CardInfo), typeof(Gun), typeof(ApplyCardStats),
                                    typeof(CharacterStatModifiers), typeof(Block) });
                        MethodInfo stats = AccessTools.DeclaredMethod(card, "GetStats", Type.EmptyTypes);
                        // GetStats must be parameterless and return CardInfoStat[]. Any other
                        // shape throws, and Install then removes whatever was already patched.
                        if (setup == null || stats == null || stats.ReturnType != typeof(CardInfoStat[]))
                        {
                            throw new MissingMemberException("SCME Egg targets do not match the supported build.");
                        }
                        harmony.Patch(setup,
                            postfix: new HarmonyMethod(typeof(ScmeEggPatch), eggName + "SetupPostfix"));
                        harmony.Patch(stats,
                            postfix: new HarmonyMethod(typeof(ScmeEggPatch), eggName + "StatsPostfix"));
                    }
                    Logger.LogInfo("SCME Egg modifications applied: Egg +500 Regen; Fried Egg no Regen and +25000% Damage.");
                });
        }

        private void ApplyBloodPactPatch()
        {
            // Needs both MFM and WillsWackyGameModes; if either is missing, the group is skipped
            // with one log line.
            if (!Chainloader.PluginInfos.TryGetValue(MfmId, out PluginInfo mfm) ||
                !Chainloader.PluginInfos.TryGetValue(WwgmId, out PluginInfo wwgm))
            {
                Logger.LogInfo("MFM or WillsWackyGameModes not installed; Blood Pact Singleton patch skipped.");
                return;
            }

            Install(ModId + ".bloodpactsingleton",
                "Blood Pact Singleton patch could not be applied; other patches are independent.",
                delegate(Harmony harmony)
                {
                    // Only the WWGM version is pinned; MFM's version is only reported in the log
                    // line below.
                    RequireVersion(wwgm, "0.0.6", "Blood Pact Singleton");
                    Type card = mfm.Instance.GetType().Assembly.GetType("MrFuntikMod.Cards.BloodPactOfferingCard", true);
                    // Stored before validation, so the field is set even when the checks below
                    // fail.
                    BloodPactSingletonPatch.OfferingCardType = card;
                    MethodInfo condition = AccessTools.DeclaredMethod(
                        wwgm.Instance.GetType().Assembly.GetType("WWGM.GameModeModifiers.SingletonModifier", true),
                        "Condition", new[] { typeof(Player), typeof(CardInfo) });
                    // The MFM card must derive from UnboundLib's CustomCard. Condition must be a
                    // static bool method taking a Player and a CardInfo. The postfix attaches to
                    // WWGM's modifier, not to the MFM card.
                    if (!typeof(UnboundLib.Cards.CustomCard).IsAssignableFrom(card) ||
                        condition == null || !condition.IsStatic || condition.ReturnType != typeof(bool))
                    {
                        throw new MissingMemberException("Blood Pact Singleton targets do not match the supported builds.");
                    }
                    harmony.Patch(condition,
                        postfix: new HarmonyMethod(typeof(BloodPactSingletonPatch), "ConditionPostfix"));
                    Logger.LogInfo("Blood Pact Offering Singleton repeat-pick patch applied (MFM " +
                        mfm.Metadata.Version + " / WWGM " + wwgm.Metadata.Version +
                        "); card identity uses its component type.");
                });
        }

        private void ApplyDemeterPatch()
        {
            if (!Chainloader.PluginInfos.TryGetValue(KeysId, out PluginInfo keys))
            {
                Logger.LogInfo("KEYS not installed; Demeter's Bounty patch skipped.");
                return;
            }

            Install(ModId + ".demeter", "Demeter's Bounty patch could not be applied; other patches are independent.",
                delegate(Harmony harmony)
                {
                    RequireVersion(keys, "2.2.0", "Demeter's Bounty");
                    Assembly assembly = keys.Instance.GetType().Assembly;
                    // Stored on DemeterPatch before validation, like the CardType fields in the
                    // other groups.
                    Type demeter = assembly.GetType("KeysCards.Cards.DemetersBounty", true);
                    DemeterPatch.CardType = demeter;
                    Type mono = assembly.GetType("KeysCards.Cards.DemetersMono", true);
                    MethodInfo addCard = AccessTools.DeclaredMethod(demeter, "OnAddCard");
                    MethodInfo block = AccessTools.DeclaredMethod(mono, "OnBlock",
                        new[] { typeof(BlockTrigger.BlockTriggerType) });
                    MethodInfo description = AccessTools.DeclaredMethod(demeter, "GetDescription");
                    MethodInfo stats = AccessTools.DeclaredMethod(demeter, "GetStats");
                    // FullReset and ApplyStats belong to base game classes, so the patches on them
                    // run for every player and every card, not only Demeter's Bounty.
                    MethodInfo reset = AccessTools.DeclaredMethod(typeof(Player), "FullReset");
                    MethodInfo apply = AccessTools.DeclaredMethod(typeof(ApplyCardStats), "ApplyStats");
                    // Description and stats are checked only through ?.ReturnType. This also
                    // rejects a missing method, because the null result never equals the expected
                    // type.
                    if (addCard == null || block == null || reset == null || apply == null ||
                        description?.ReturnType != typeof(string) || stats?.ReturnType != typeof(CardInfoStat[]) ||
                        AccessTools.DeclaredField(mono, "player")?.FieldType != typeof(Player) ||
                        AccessTools.DeclaredField(typeof(ApplyCardStats), "playerToUpgrade")?.FieldType != typeof(Player))
                    {
                        throw new MissingMemberException("Demeter patch targets do not match the supported build.");
                    }
                    harmony.Patch(addCard,
                        postfix: new HarmonyMethod(typeof(DemeterPatch), "AddCardPostfix"));
                    harmony.Patch(block,
                        prefix: new HarmonyMethod(typeof(DemeterPatch), "BlockPrefix"));
                    harmony.Patch(description,
                        postfix: new HarmonyMethod(typeof(DemeterPatch), "DescriptionPostfix"));
                    harmony.Patch(stats,
                        postfix: new HarmonyMethod(typeof(DemeterPatch), "StatsPostfix"));
                    // Harmony's Priority.VeryHigh is 700, so this prefix runs at 701. The
                    // Alchemist prefix on FullReset uses 703 and therefore runs first. The
                    // finalizer runs even when FullReset throws.
                    harmony.Patch(reset,
                        prefix: new HarmonyMethod(typeof(DemeterPatch), "ResetPrefix")
                        { priority = Priority.VeryHigh + 1 },
                        finalizer: new HarmonyMethod(typeof(DemeterPatch), "ResetFinalizer"));
                    // On ApplyStats, the Sniper's Nest and Alchemist finalizers name this group's
                    // id in before, so this Demeter finalizer runs after both of them.
                    harmony.Patch(apply,
                        prefix: new HarmonyMethod(typeof(DemeterPatch), "ApplyPrefix")
                        { priority = Priority.VeryHigh + 1 },
                        finalizer: new HarmonyMethod(typeof(DemeterPatch), "ApplyFinalizer"));
                    // Registered after every patch is in place; the Unregister rollback undoes it
                    // if anything after this point throws.
                    DemeterPatch.Register();
                    Logger.LogInfo("Demeter's Bounty permanent match stacks applied (KEYS 2.2.0), including +3% health per block.");
                }, DemeterPatch.Unregister);
        }

        private void ApplyMitosisOrionPatch()
        {
            // Returns without a log line when MFM is absent, unlike the other optional groups.
            if (!Chainloader.PluginInfos.TryGetValue(MfmId, out PluginInfo mfm)) { return; }
            Install(ModId + ".mitosisorion", "Mitosis/Orion Stars compatibility patch could not be applied.",
                delegate(Harmony harmony)
                {
                    // Needs both plugins: the Mitosis type comes from Cosmic Rounds and the Orion
                    // Stars type from MFM. Only the Cosmic Rounds version is pinned.
                    PluginInfo cosmicRounds = Chainloader.PluginInfos[CosmicRoundsId];
                    RequireVersion(cosmicRounds, "2.7.0", "Mitosis compatibility");
                    Type mitosis = cosmicRounds.Instance.GetType().Assembly.GetType("CR.MonoBehaviors.MitosisBlockMono", true);
                    Type stars = mfm.Instance.GetType().Assembly.GetType("MrFuntikMod.Cards.OrionStarsBlockMono", true);
                    MethodInfo capture = AccessTools.DeclaredMethod(stars, "ApplyTemporaryGunStats", Type.EmptyTypes);
                    if (capture == null || AccessTools.DeclaredField(stars, "player")?.FieldType != typeof(Player))
                    {
                        throw new MissingMemberException("Orion Stars snapshot targets do not match.");
                    }
                    // Initialize receives both types before either patch is attached.
                    MitosisOrionPatch.Initialize(mitosis, stars);
                    harmony.Patch(capture,
                        postfix: new HarmonyMethod(typeof(MitosisOrionPatch), "CapturePostfix"));
                    // ClearModifiers is defined on ModdingUtils' ReversibleEffect, so this prefix
                    // runs for every effect derived from it, not only Mitosis.
                    harmony.Patch(AccessTools.DeclaredMethod(typeof(ReversibleEffect), "ClearModifiers"),
                        prefix: new HarmonyMethod(typeof(MitosisOrionPatch), "ClearPrefix"));
                    Logger.LogInfo("Orion Stars snapshot cleanup patch applied: expired Mitosis bonuses cannot be restored by pending shots.");
                });
        }

        private void ApplySnipersNestPatch()
        {
            // Returns silently when KEYS is absent. Demeter, Sniper's Nest and Alchemist each
            // check KEYS on their own and install under separate ids, so each can succeed or fail
            // alone.
            if (!Chainloader.PluginInfos.TryGetValue(KeysId, out PluginInfo keys)) { return; }
            Install(ModId + ".snipersnest", "Sniper's Nest patch could not be applied; other patches are independent.",
                delegate(Harmony harmony)
                {
                    RequireVersion(keys, "2.2.0", "Sniper's Nest");
                    Assembly assembly = keys.Instance.GetType().Assembly;
                    Type nest = assembly.GetType("KeysCards.Cards.SnipersNest", true);
                    // CardType is set before validation, as in the Demeter group.
                    SnipersNestPatch.CardType = nest;
                    Type mono = assembly.GetType("KeysCards.Cards.SnipersNestMono", true);
                    MethodInfo onAdd = AccessTools.DeclaredMethod(nest, "OnAddCard");
                    MethodInfo update = AccessTools.DeclaredMethod(mono, "Update");
                    // UpdateBuff is resolved by its int overload, and the check below rejects it
                    // unless it is static.
                    MethodInfo updateBuff = AccessTools.DeclaredMethod(mono, "UpdateBuff", new[] { typeof(int) });
                    MethodInfo apply = AccessTools.DeclaredMethod(typeof(ApplyCardStats), "ApplyStats");
                    // currentAmmo is a field of the base game GunAmmo class and must be an int.
                    SnipersNestPatch.CurrentAmmoField = AccessTools.DeclaredField(typeof(GunAmmo), "currentAmmo");
                    if (onAdd == null || update == null || updateBuff == null || !updateBuff.IsStatic || apply == null ||
                        SnipersNestPatch.CurrentAmmoField?.FieldType != typeof(int) ||
                        AccessTools.DeclaredField(typeof(ApplyCardStats), "playerToUpgrade")?.FieldType != typeof(Player))
                    {
                        throw new MissingMemberException("Sniper's Nest targets do not match the supported build.");
                    }
                    // The one SuppressLegacyPrefix covers the card's add hook, the mono's Update
                    // and its static UpdateBuff.
                    foreach (MethodInfo method in new[] { onAdd, update, updateBuff })
                    {
                        harmony.Patch(method,
                            prefix: new HarmonyMethod(typeof(SnipersNestPatch), "SuppressLegacyPrefix"));
                    }
                    // before lists the Alchemist and Demeter ids, so among these three ApplyStats
                    // finalizers this one runs first, then Alchemist's, which names Demeter in its
                    // own before list. Harmony applies before whatever the patch order, which
                    // matters because Alchemist is patched after this group.
                    harmony.Patch(apply, finalizer: new HarmonyMethod(typeof(SnipersNestPatch), "ApplyFinalizer")
                    {
                        before = new[] { "emo.rounds.emopatchmod.alchemist", "emo.rounds.emopatchmod.demeter" }
                    });
                    Logger.LogInfo("Sniper's Nest instant ammo conversion applied (KEYS 2.2.0): conversion becomes normal damage; later damage cards multiply it.");
                });
        }

        private void ApplyAlchemistPatch()
        {
            if (!Chainloader.PluginInfos.TryGetValue(KeysId, out PluginInfo keys)) { return; }
            Install(ModId + ".alchemist", "Alchemist patch could not be applied; other patches are independent.",
                delegate(Harmony harmony)
                {
                    RequireVersion(keys, "2.2.0", "Alchemist");
                    Assembly assembly = keys.Instance.GetType().Assembly;
                    AlchemistPotionPatch.AlchemistType = assembly.GetType("KeysCards.Cards.Alchemist", true);
                    // CardTypes is emptied first so that it holds only the five entries added
                    // below.
                    AlchemistPotionPatch.CardTypes.Clear();
                    List<Type> buffTypes = new List<Type>();
                    // Each name drives three lookups. For "Cola" these are the enum value
                    // PotionPowers.Cola, the card type KeysCards.Cards.ColaPotion and the buff
                    // type KeysCards.Cards.ColaPotionBuffMono.
                    foreach (string name in new[] { "Cerulean", "Citrine", "Coral", "Cola", "Crimson" })
                    {
                        // Enum.Parse throws ArgumentException if PotionPowers has no member with
                        // this name, and Install catches it like any other mismatch.
                        PotionPowers power = (PotionPowers)Enum.Parse(typeof(PotionPowers), name);
                        AlchemistPotionPatch.CardTypes.Add(power,
                            assembly.GetType("KeysCards.Cards." + name + "Potion", true));
                        Type buff = assembly.GetType("KeysCards.Cards." + name + "PotionBuffMono", true);
                        // Every buff type must derive from ModdingUtils' ReversibleEffect, or the
                        // group aborts.
                        if (!typeof(ReversibleEffect).IsAssignableFrom(buff))
                        {
                            throw new MissingMemberException("Unexpected Potion buff base type.");
                        }
                        buffTypes.Add(buff);
                    }
                    AlchemistPotionPatch.BuffTypes = buffTypes.ToArray();
                    // This type is looked up without a namespace, unlike the other KEYS types.
                    AlchemistPotionPatch.PoisonType = assembly.GetType("ColaPotionHitPoison", true);
                    AlchemistPotionPatch.HexType = assembly.GetType("KeysCards.Cards.HexDebuffMono", true);
                    // HexPlayerField and ConfigureSize are stored before validation. The check
                    // below tests them along with the PotionMono fields player, cooldown and
                    // poduration.
                    AlchemistPotionPatch.HexPlayerField = AccessTools.DeclaredField(AlchemistPotionPatch.HexType, "player");
                    AlchemistPotionPatch.ConfigureSize = AccessTools.DeclaredMethod(typeof(CharacterStatModifiers),
                        "ConfigureMassAndSize");
                    Type potion = assembly.GetType("KeysCards.Cards.PotionMono", true);
                    MethodInfo block = AccessTools.DeclaredMethod(potion, "OnBlock");
                    MethodInfo mode = AccessTools.DeclaredMethod(potion, "Alchemist", new[] { typeof(bool) });
                    MethodInfo description = AccessTools.DeclaredMethod(AlchemistPotionPatch.AlchemistType, "GetDescription");
                    MethodInfo poison = AccessTools.DeclaredMethod(AlchemistPotionPatch.PoisonType,
                        "DoHitEffect", new[] { typeof(HitInfo) });
                    MethodInfo hexUpdate = AccessTools.DeclaredMethod(AlchemistPotionPatch.HexType, "Update");
                    // TakeDamageOverTime is base game code, so this prefix runs on every
                    // damage-over-time call, not only on potion poison.
                    MethodInfo dot = AccessTools.DeclaredMethod(typeof(DamageOverTime), "TakeDamageOverTime");
                    if (block == null || mode == null || description == null || poison == null || hexUpdate == null ||
                        dot == null || AlchemistPotionPatch.ConfigureSize == null ||
                        AlchemistPotionPatch.HexPlayerField?.FieldType != typeof(Player) ||
                        AccessTools.DeclaredField(potion, "player")?.FieldType != typeof(Player) ||
                        AccessTools.DeclaredField(potion, "cooldown")?.FieldType != typeof(float) ||
                        AccessTools.DeclaredField(potion, "poduration")?.FieldType != typeof(float))
                    {
                        throw new MissingMemberException("Alchemist/Potion targets do not match the supported build.");
                    }
                    // The Cola poison hit is rewritten by a transpiler from AlchemistBurnPatch, a
                    // separate patch class from AlchemistPotionPatch.
                    harmony.Patch(poison, transpiler: new HarmonyMethod(typeof(AlchemistBurnPatch), "Transpiler"));
                    harmony.Patch(block, prefix: new HarmonyMethod(typeof(AlchemistPotionPatch), "BlockPrefix"));
                    harmony.Patch(mode, prefix: new HarmonyMethod(typeof(AlchemistPotionPatch), "AlchemistModePrefix"));
                    harmony.Patch(description, postfix: new HarmonyMethod(typeof(AlchemistPotionPatch), "DescriptionPostfix"));
                    harmony.Patch(dot, prefix: new HarmonyMethod(typeof(AlchemistPotionPatch), "DotPrefix"));
                    harmony.Patch(hexUpdate, prefix: new HarmonyMethod(typeof(AlchemistPotionPatch), "HexUpdatePrefix"));
                    MethodInfo apply = AccessTools.DeclaredMethod(typeof(ApplyCardStats), "ApplyStats");
                    // Priority.VeryHigh + 3 is 703, above Demeter's 701, so this prefix runs
                    // before Demeter's on ApplyStats. This finalizer names Demeter in before, and
                    // Sniper's Nest names Alchemist, so the finalizers run in the order Sniper's
                    // Nest, Alchemist, Demeter.
                    harmony.Patch(apply,
                        prefix: new HarmonyMethod(typeof(AlchemistPotionPatch), "ApplyPrefix") { priority = Priority.VeryHigh + 3 },
                        finalizer: new HarmonyMethod(typeof(AlchemistPotionPatch), "ApplyFinalizer")
                        { before = new[] { "emo.rounds.emopatchmod.demeter" } });
                    // Uses the same priority of 703 as on ApplyStats, so this FullReset prefix
                    // also runs ahead of Demeter's prefix at 701.
                    harmony.Patch(AccessTools.DeclaredMethod(typeof(Player), "FullReset"),
                        prefix: new HarmonyMethod(typeof(AlchemistPotionPatch), "ResetPrefix") { priority = Priority.VeryHigh + 3 });
                    Logger.LogInfo("Alchemist permanent double-strength Potions applied (KEYS 2.2.0); existing and future Potions activate immediately.");
                });
        }
    }
}

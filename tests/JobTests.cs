/*
 * Checks the plugin's rules against the loaded plug-ins, one rule per test, after the constructor
 * has started the host. Tests drive the game by hand: cards through ApplyCardStats.Pick, blocks
 * through RPCA_DoBlock, frames through Tick at 0.02 s each, and hooks through Run over
 * TriggerHook. Results are read from stats, card objects, a static counter and the captured log.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using UnboundLib.GameModes;
using UnityEngine;
using Xunit;

public class JobTests : HostTest
{
    public JobTests() { Start(); }

    /// <summary>
    /// Runs a coroutine to its end at once, entering each yielded IEnumerator; other yielded values
    /// are passed over, so waits cost no frames.
    /// </summary>
    private static void Run(IEnumerator routine) { while (routine.MoveNext()) if (routine.Current is IEnumerator inner) Run(inner); }

    private static int Snakes => (int)typeof(CardsPlusPlugin.Cards.SnakeFollow).GetField("snakeCount", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    [Fact]
    public void ZodiacUpgradesAllBaseCardsInOneBatch()
    {
        Player player = NewPlayer();
        foreach (string name in new[] { "Zodiac+", "Aries", "Leo" }) Card("__CR__" + name).GetComponent<ApplyCardStats>().Pick(player);
        // After three frames both base cards are upgraded, and the single log line shows they went
        // in one batch of 2, not one at a time.
        Tick(3);
        Assert.Equal(new[] { "__CR__Zodiac+", "__CR__Aries+", "__CR__Leo+" }, player.data.currentCards.Select(card => card.name));
        Assert.Single(Log.Split('\n'), line => line.Contains("upgrading 2 card(s)"));
    }

    [Fact]
    public void ZodiacFailureIsReportedOnceAndStopsThatPlayer()
    {
        Player player = NewPlayer();
        foreach (string name in new[] { "Zodiac+", "Aries" }) Card("__CR__" + name).GetComponent<ApplyCardStats>().Pick(player);
        CardInfo upgrade = Card("__CR__Aries+");
        // Without Aries+ in the card list, the upgrade fails for this player.
        ModdingUtils.Utils.Cards.instance.cards.Remove(upgrade);
        Tick(40);
        // With the card back, 40 more frames bring no retry and no second failure line.
        ModdingUtils.Utils.Cards.instance.cards.Add(upgrade);
        Tick(40);
        Assert.Single(Log.Split('\n'), line => line.Contains("Zodiac upgrade stopped"));
        Assert.Equal("__CR__Aries", player.data.currentCards.Last().name);
    }

    [Fact]
    public void ControlFreakFixesOwnersCooldownAndBlocksOnlyInBattle()
    {
        Player owner = NewPlayer(0), other = NewPlayer(1);
        FlairsCards.Cards.ControlFreak.Card.GetComponent<ApplyCardStats>().Pick(owner);
        Assert.Equal(1f, owner.data.block.Cooldown());
        Assert.Equal(4f, other.data.block.Cooldown());
        int blocks = 0;
        owner.data.block.BlockAction += _ => blocks++;
        Tick(5);
        // No block comes before a battle has started; after BattleStart, one block comes within
        // five frames.
        Assert.Equal(0, blocks);
        Run(GameModeManager.TriggerHook(GameModeHooks.HookBattleStart));
        Tick(5);
        Assert.Equal(1, blocks);
        // PointEnd has no constant in the hooks class. The 100 frames after it are 2 s, twice the
        // owner's 1 s cooldown, yet the count stays 1.
        Run(GameModeManager.TriggerHook("PointEnd"));
        Tick(100);
        Assert.Equal(1, blocks);
    }

    [Fact]
    public void SnakeSpawnsOnlyForTheOwnerAndStopsAtTheCap()
    {
        PhotonNetwork.OfflineMode = false;
        Player owner = NewPlayer(0), other = NewPlayer(1);
        other.GetComponent<PhotonView>().IsMine = false;
        var spawner = new GameObject("Bullet").AddComponent<CardsPlusPlugin.Cards.SnakeSpawner>();
        SpawnedAttack attack = spawner.gameObject.AddComponent<SpawnedAttack>();
        int before = Snakes;
        attack.spawner = other;
        spawner.DoHitEffect(new HitInfo());
        Assert.Equal(before, Snakes);
        attack.spawner = owner;
        // The other player's hit added nothing; five hits from the owner stop at the cap of 3.
        for (int i = 0; i < 5; i++) spawner.DoHitEffect(new HitInfo());
        Assert.Equal(3, Snakes);
    }

    [Fact]
    public void EggsGetTheirNewStatsAndText()
    {
        Player player = NewPlayer();
        Card("__SCME__Egg").GetComponent<ApplyCardStats>().Pick(player);
        // The Egg's SetupCard writes regen 5, but the picked card gives 500 and its text reads
        // +500.
        Assert.Equal(500f, player.data.stats.regen);
        Assert.Equal("+500", Card("__SCME__Egg").GetComponent<SCME.Cards.Egg>().GetStats().Single(s => s.stat == "Regen").amount);
        CardInfo fried = Card("__SCME__FriedEgg");
        // Fried Egg loses its regen. Its damage of 251 reads +25000% by the rule that makes
        // SetupCard's 2 read +100%: (251 − 1) × 100%.
        Assert.Equal(0f, fried.GetComponent<CharacterStatModifiers>().regen);
        Assert.Equal(251f, fried.GetComponent<Gun>().damage);
        Assert.Equal(new[] { "Damage +25000%" }, fried.GetComponent<SCME.Cards.FriedEgg>().GetStats().Select(s => s.stat + " " + s.amount));
    }

    [Fact]
    public void SingletonAllowsAnotherOfferingOnly()
    {
        Player player = NewPlayer();
        CardInfo offering = Card("__MFM__Offering"), egg = Card("__SCME__Egg");
        offering.GetComponent<ApplyCardStats>().Pick(player);
        egg.GetComponent<ApplyCardStats>().Pick(player);
        CardInfo copy = new GameObject("Copy").AddComponent<CardInfo>();
        copy.sourceCard = offering;
        // The copy's sourceCard is the held Offering, so the Condition's own comparison finds a
        // match. True is expected anyway, so only the Offering may be taken twice, and the Egg is
        // refused.
        Assert.True(WWGM.GameModeModifiers.SingletonModifier.Condition(player, copy));
        Assert.False(WWGM.GameModeModifiers.SingletonModifier.Condition(player, egg));
    }

    [Fact]
    public void SnipersNestTurnsAmmoIntoDamageThatLaterCardsMultiply()
    {
        Player holder = NewPlayer(0), other = NewPlayer(1);
        Card("__KEYS__Sniper's Nest").GetComponent<ApplyCardStats>().Pick(holder);
        GunAmmo ammo = holder.GetComponent<GunAmmo>();
        // The Nest's bonus goes straight into gun damage, 1.7, leaving 1 max and 1 current ammo
        // and no per-frame component, though OnAddCard adds one.
        Assert.Equal(1.7f, holder.data.weaponHandler.gun.damage, 4);
        Assert.Equal(1, ammo.maxAmmo);
        Assert.Equal(1, typeof(GunAmmo).GetField("currentAmmo", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ammo));
        Assert.Null(holder.GetComponent<KeysCards.Cards.SnipersNestMono>());
        Card("__SCME__FriedEgg").GetComponent<ApplyCardStats>().Pick(holder);
        // Later cards multiply the bonus in: 1.7 × 251 = 426.7.
        Assert.Equal(1.7f * 251f, holder.data.weaponHandler.gun.damage, 2);
        Card("__SCME__Egg").GetComponent<ApplyCardStats>().Pick(other);
        Assert.Equal(1f, other.data.weaponHandler.gun.damage);
        Assert.Equal(3, other.GetComponent<GunAmmo>().maxAmmo);
        var broken = new GameObject("Broken").AddComponent<ApplyCardStats>();
        Assert.Throws<NullReferenceException>(() => broken.Pick(holder));
    }

    private static Gun GunOf(Player player) => player.data.weaponHandler.gun;

    [Fact]
    public void DemeterStacksEachBlockAndKeepsThemAroundResetsAndThrows()
    {
        Player holder = NewPlayer(0), other = NewPlayer(1);
        CardInfo demeter = Card("__KEYS__Demeter's Bounty");
        demeter.GetComponent<ApplyCardStats>().Pick(holder);
        for (int i = 0; i < 5; i++) holder.data.block.RPCA_DoBlock(true);
        // Blocks add rather than compound: damage is 1 + 5 × 0.04 = 1.2, not 1.04 to the fifth
        // (about 1.217). Lifesteal is 5 × 0.06 = 0.3, and max health gains five +3% steps.
        Assert.Equal(1.2f, GunOf(holder).damage, 4);
        Assert.Equal(0.3f, holder.data.stats.lifeSteal, 4);
        Assert.Equal(115f, holder.data.maxHealth, 3);
        Card("__SCME__Egg").GetComponent<ApplyCardStats>().Pick(holder);
        Assert.Equal(1.2f, GunOf(holder).damage, 4);
        holder.FullReset();
        // FullReset drops the bonus at once, and the next frame restores 1.2, so the stacks
        // outlive both the Egg just picked and the reset.
        Assert.Equal(1f, GunOf(holder).damage);
        Tick();
        Assert.Equal(1.2f, GunOf(holder).damage, 4);
        Assert.Throws<NullReferenceException>(() => new GameObject("Broken").AddComponent<ApplyCardStats>().Pick(holder));
        // The failed pick above loses nothing: a sixth block gives 1 + 6 × 0.04 = 1.24.
        holder.data.block.RPCA_DoBlock(true);
        Assert.Equal(1.24f, GunOf(holder).damage, 4);
        Assert.StartsWith("<b><color=#ede624>Treasures", demeter.GetComponent<KeysCards.Cards.DemetersBounty>().GetDescription());
        Assert.Contains(demeter.GetComponent<KeysCards.Cards.DemetersBounty>().GetStats(), s => s.stat == "Health" && s.amount == "+3%");
        other.data.block.RPCA_DoBlock(true);
        Assert.Equal(1f, GunOf(other).damage);
        Run(GameModeManager.TriggerHook(GameModeHooks.HookGameStart));
        Assert.Equal(1f, GunOf(holder).damage, 4);
    }

    [Fact]
    public void DemeterTotalsReachOtherClientsAndStaleOnesAreIgnored()
    {
        Player remote = NewPlayer(7);
        remote.GetComponent<PhotonView>().IsMine = false;
        // Online, the remote player's own block must not count on this client; only totals
        // received through SyncStacks may.
        PhotonNetwork.OfflineMode = false;
        Card("__KEYS__Demeter's Bounty").GetComponent<ApplyCardStats>().Pick(remote);
        remote.data.block.RPCA_DoBlock(true);
        Assert.Equal(1f, GunOf(remote).damage);
        // RPC runs only methods marked UnboundRPC. Totals are per player ID: 5 gives 1 + 5 × 0.04
        // = 1.2, and the later, lower 2, which would give 1.08, is ignored.
        UnboundLib.Networking.NetworkingManager.RPC(typeof(EmoPatchMod.DemeterPatch), "SyncStacks", 7, 5);
        UnboundLib.Networking.NetworkingManager.RPC(typeof(EmoPatchMod.DemeterPatch), "SyncStacks", 7, 2);
        Assert.Equal(1.2f, GunOf(remote).damage, 4);
    }

    [Fact]
    public void ExpiredMitosisBonusIsNotRestoredByOrionStars()
    {
        Player player = NewPlayer();
        var orion = player.gameObject.AddComponent<MrFuntikMod.Cards.OrionStarsBlockMono>();
        player.gameObject.AddComponent<CR.MonoBehaviors.MitosisBlockMono>();
        Tick();
        Assert.Equal(3, GunOf(player).numberOfProjectiles);
        orion.ApplyTemporaryGunStats();
        // Mitosis's 3 projectiles were in the snapshot, and 160 frames (3.2 s) let that bonus run
        // out while the stars are on. The restore must then give 1 projectile, not the snapshot's
        // 3.
        Tick(160);
        orion.RestoreGunStats();
        Assert.Equal(1, GunOf(player).numberOfProjectiles);
        Assert.Equal(0f, GunOf(player).spread, 4);
        Assert.Equal(1f, GunOf(player).projectielSimulatonSpeed, 4);
        Assert.Empty(GunOf(player).objectsToSpawn);
    }

    [Fact]
    public void AlchemistPotionsArePermanentDoubleAndResetClearsThem()
    {
        Player holder = NewPlayer(0), other = NewPlayer(1);
        Card("__KEYS__Citrine Potion").GetComponent<ApplyCardStats>().Pick(holder);
        holder.data.block.RPCA_DoBlock(true);
        Card("__KEYS__Alchemist").GetComponent<ApplyCardStats>().Pick(holder);
        Tick();
        // The block before the Alchemist started Citrine. Doubled, its 1.25 becomes 1 + 2 × 0.25 =
        // 1.5.
        Assert.Equal(1.5f, GunOf(holder).damage, 4);
        holder.data.block.RPCA_DoBlock(true);
        // 500 frames are 10 s, far past the 3 s duration; the second block neither ends nor stacks
        // the buff.
        Tick(500);
        Assert.Equal(1.5f, GunOf(holder).damage, 4);
        Card("__KEYS__Coral Potion").GetComponent<ApplyCardStats>().Pick(holder);
        Tick();
        // Coral works at once, without a block: size is 1 + 2 × 0.25 = 1.5, and damage is
        // unchanged.
        Assert.Equal(1.5f, GunOf(holder).damage, 4);
        Assert.Equal(1.5f, holder.data.stats.size, 4);
        Assert.Equal("Potions are permanent, double strength and active at once.",
            Card("__KEYS__Alchemist").GetComponent<KeysCards.Cards.Alchemist>().GetDescription());
        holder.FullReset();
        Tick(200);
        Assert.Equal(1f, GunOf(holder).damage);
        Assert.Equal(1f, holder.data.stats.size);
        // Without the Alchemist, Citrine gives the plain 1.25 and is gone within the 200 frames (4
        // s), past its 3 s.
        Card("__KEYS__Citrine Potion").GetComponent<ApplyCardStats>().Pick(other);
        other.data.block.RPCA_DoBlock(true);
        Tick();
        Assert.Equal(1.25f, GunOf(other).damage, 4);
        Tick(200);
        Assert.Equal(1f, GunOf(other).damage, 4);
    }

    [Fact]
    public void AlchemistColaPoisonAndHexFollowDoubleStrength()
    {
        Player holder = NewPlayer(0), plain = NewPlayer(1), victim = NewPlayer(2), other = NewPlayer(3);
        foreach (Player player in new[] { holder, plain }) Card("__KEYS__Cola Potion").GetComponent<ApplyCardStats>().Pick(player);
        Card("__KEYS__Alchemist").GetComponent<ApplyCardStats>().Pick(holder);
        plain.data.block.RPCA_DoBlock(true);
        Tick();
        // The holder never blocked, yet already carries the poison component.
        holder.GetComponent<ColaPotionHitPoison>().DoHitEffect(new HitInfo { target = victim.gameObject });
        plain.GetComponent<ColaPotionHitPoison>().DoHitEffect(new HitInfo { target = other.gameObject });
        // 250 frames are 5 s, so both poisons have run out. The plain player's poison costs 20 (10
        // a second for 2 s), and the holder's costs 80, four times that.
        Tick(250);
        Assert.Equal(20f, victim.data.health, 2);
        Assert.Equal(80f, other.data.health, 2);
        victim.data.health = 100f;
        Card("__KEYS__Crimson Potion").GetComponent<ApplyCardStats>().Pick(holder);
        // 51 frames are just over 1 s; the 8 lost is twice the hex's plain 4 a second.
        Tick(51);
        Assert.Equal(92f, victim.data.health, 1);
    }

    [Fact]
    public void LogErrorFixesSwallowDestroyedTargetErrorsUntilRemoved()
    {
        var target = new GameObject("Target");
        var follower = new GameObject("Follower").AddComponent<MapObjects.MonoBehaviours.ObjectFollower>();
        follower.target = target;
        var number = new GameObject("Number").AddComponent<DamageIndicators.DamageNumberMono>();
        number.player = target;
        // Any GetComponent on the destroyed target now throws MissingReferenceException, which the
        // follower's LateUpdate runs into.
        UnityEngine.Object.Destroy(target);
        Tick(3);
        // Over three frames, each error is still logged only once, as Type.Method: message.
        Assert.Single(Log.Split('\n'), line => line.Contains("ObjectFollower.LateUpdate: The object"));
        Assert.Single(Log.Split('\n'), line => line.Contains("DamageNumberMono.Update: The object"));
        UnityEngine.Object.Destroy(plugin);
        plugin = null;
        // With the plugin gone, the errors are no longer caught, so the next frame throws.
        Assert.ThrowsAny<Exception>(() => Tick());
        // These are destroyed so they don't run in later tests, because the list of live
        // behaviours is static.
        UnityEngine.Object.Destroy(follower.gameObject);
        UnityEngine.Object.Destroy(number.gameObject);
    }
}

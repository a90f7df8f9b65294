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

    private static void Run(IEnumerator routine) { while (routine.MoveNext()) if (routine.Current is IEnumerator inner) Run(inner); }

    private static int Snakes => (int)typeof(CardsPlusPlugin.Cards.SnakeFollow).GetField("snakeCount", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    [Fact]
    public void ZodiacUpgradesAllBaseCardsInOneBatch()
    {
        Player player = NewPlayer();
        foreach (string name in new[] { "Zodiac+", "Aries", "Leo" }) Card("__CR__" + name).GetComponent<ApplyCardStats>().Pick(player);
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
        ModdingUtils.Utils.Cards.instance.cards.Remove(upgrade);
        Tick(40);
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
        Assert.Equal(0, blocks);
        Run(GameModeManager.TriggerHook(GameModeHooks.HookBattleStart));
        Tick(5);
        Assert.Equal(1, blocks);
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
        for (int i = 0; i < 5; i++) spawner.DoHitEffect(new HitInfo());
        Assert.Equal(3, Snakes);
    }

    [Fact]
    public void EggsGetTheirNewStatsAndText()
    {
        Player player = NewPlayer();
        Card("__SCME__Egg").GetComponent<ApplyCardStats>().Pick(player);
        Assert.Equal(500f, player.data.stats.regen);
        Assert.Equal("+500", Card("__SCME__Egg").GetComponent<SCME.Cards.Egg>().GetStats().Single(s => s.stat == "Regen").amount);
        CardInfo fried = Card("__SCME__FriedEgg");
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
        Assert.True(WWGM.GameModeModifiers.SingletonModifier.Condition(player, copy));
        Assert.False(WWGM.GameModeModifiers.SingletonModifier.Condition(player, egg));
    }

    [Fact]
    public void SnipersNestTurnsAmmoIntoDamageThatLaterCardsMultiply()
    {
        Player holder = NewPlayer(0), other = NewPlayer(1);
        Card("__KEYS__Sniper's Nest").GetComponent<ApplyCardStats>().Pick(holder);
        GunAmmo ammo = holder.GetComponent<GunAmmo>();
        Assert.Equal(1.7f, holder.data.weaponHandler.gun.damage, 4);
        Assert.Equal(1, ammo.maxAmmo);
        Assert.Equal(1, typeof(GunAmmo).GetField("currentAmmo", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ammo));
        Assert.Null(holder.GetComponent<KeysCards.Cards.SnipersNestMono>());
        Card("__SCME__FriedEgg").GetComponent<ApplyCardStats>().Pick(holder);
        Assert.Equal(1.7f * 251f, holder.data.weaponHandler.gun.damage, 2);
        Card("__SCME__Egg").GetComponent<ApplyCardStats>().Pick(other);
        Assert.Equal(1f, other.data.weaponHandler.gun.damage);
        Assert.Equal(3, other.GetComponent<GunAmmo>().maxAmmo);
        var broken = new GameObject("Broken").AddComponent<ApplyCardStats>();
        Assert.Throws<NullReferenceException>(() => broken.Pick(holder));
    }
}

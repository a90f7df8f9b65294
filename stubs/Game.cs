// Stand-in for the card game's own classes: a player built as its prefab holds it, cards that apply
// their stats to a player, blocks, guns, ammo and damage over time.
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnboundLib.Cards;
using UnityEngine;

public class Player : MonoBehaviour
{
    public int playerID;
    public CharacterData data;

    /// <summary>Adds the parts the game's player prefab carries, and joins PlayerManager.</summary>
    private void Awake()
    {
        data = gameObject.AddComponent<CharacterData>();
        data.player = this;
        data.weaponHandler = gameObject.AddComponent<WeaponHandler>();
        data.weaponHandler.gun = gameObject.AddComponent<Gun>();
        gameObject.AddComponent<GunAmmo>();
        data.block = gameObject.AddComponent<Block>();
        data.stats = gameObject.AddComponent<CharacterStatModifiers>();
        gameObject.AddComponent<DamageOverTime>();
        gameObject.AddComponent<PhotonView>();
        PlayerManager.instance.players.Add(this);
    }

    private void OnDestroy() { PlayerManager.instance.players.Remove(this); }

    /// <summary>Puts every stat back to its start value, as at the start of a round.</summary>
    public void FullReset()
    {
        // Resets only the stats listed here; the game's FullReset puts back many more.
        Gun gun = data.weaponHandler.gun;
        gun.damage = 1f; gun.attackSpeed = 0.3f; gun.numberOfProjectiles = 1; gun.spread = 0f;
        gun.projectielSimulatonSpeed = 1f; gun.objectsToSpawn = Array.Empty<ObjectsToSpawn>();
        GetComponent<GunAmmo>().maxAmmo = 3;
        data.maxHealth = 100f; data.health = 100f; data.dead = false;
        data.stats.regen = 0f; data.stats.lifeSteal = 0f; data.stats.sizeMultiplier = 1f;
        data.stats.ConfigureMassAndSize();
        data.block.cdAdd = 0f;
    }
}

public class CharacterData : MonoBehaviour
{
    public Player player;
    public WeaponHandler weaponHandler;
    public Block block;
    public CharacterStatModifiers stats;
    public List<CardInfo> currentCards = new List<CardInfo>();
    public bool isPlaying = true;
    public bool dead;
    public float maxHealth = 100f;
    public float health = 100f;
}

public class WeaponHandler : MonoBehaviour
{
    public Gun gun;
}

public class ObjectsToSpawn { }

public class Gun : MonoBehaviour
{
    public float damage = 1f;
    public float attackSpeed = 0.3f;
    public int numberOfProjectiles = 1;
    public float spread;
    public float projectielSimulatonSpeed = 1f;
    public ObjectsToSpawn[] objectsToSpawn = Array.Empty<ObjectsToSpawn>();
    /// <summary>On a card: the rounds the card adds.</summary>
    public int ammo;
}

public class GunAmmo : MonoBehaviour
{
    public int maxAmmo = 3;
    private int currentAmmo = 3;

    public void ReloadAmmo() { currentAmmo = maxAmmo; }
}

public class CharacterStatModifiers : MonoBehaviour
{
    public float regen;
    public float lifeSteal;
    public float sizeMultiplier = 1f;
    /// <summary>The body scale the last ConfigureMassAndSize set.</summary>
    public float size = 1f;

    /// <summary>
    /// Only copies sizeMultiplier into size; the game's method also scales the body by health and
    /// sets its mass.
    /// </summary>
    public void ConfigureMassAndSize() { size = sizeMultiplier; }
}

public class BlockTrigger : MonoBehaviour
{
    public enum BlockTriggerType { Default }
}

public class Block : MonoBehaviour
{
    public float cooldown = 4f;
    public float cdAdd;
    public float counter = 1000f;
    public Action<BlockTrigger.BlockTriggerType> BlockAction;

    private void Update() { counter += Time.deltaTime; }

    public float Cooldown() => cooldown + cdAdd;

    public bool IsOnCD() => counter < Cooldown();

    public void RPCA_DoBlock(bool firstBlock, bool dontSetCD = false,
        BlockTrigger.BlockTriggerType triggerType = BlockTrigger.BlockTriggerType.Default,
        Vector3 useBlockPos = default, bool onlyBlockEffects = false)
    {
        if (!dontSetCD) counter = 0f;
        BlockAction?.Invoke(triggerType);
    }
}

public class HitInfo
{
    public Vector3 point;
    public GameObject target;
}

public class SpawnedAttack : MonoBehaviour
{
    public Player spawner;

    public bool IsMine() => spawner != null && spawner.GetComponent<PhotonView>().IsMine;
}

public class DamageOverTime : MonoBehaviour
{
    /// <summary>Takes damagePerSecond from health every interval until time has passed.</summary>
    public void TakeDamageOverTime(float damagePerSecond, float time, float interval, Player damagingPlayer)
    {
        // Ignores damagingPlayer and lowers health directly, unlike the game, which deals each
        // tick through the player's health code with that player as the source.
        StartCoroutine(Hurt(damagePerSecond, time, interval));
    }

    private IEnumerator Hurt(float damagePerSecond, float time, float interval)
    {
        CharacterData data = GetComponent<CharacterData>();
        for (float done = interval; done <= time + 0.0001f; done += interval)
        {
            float next = Time.time + interval;
            while (Time.time < next - 0.0001f) yield return null;
            data.health -= damagePerSecond * interval;
        }
    }
}

public class CardInfoStat
{
    public bool positive;
    public string stat;
    public string amount;
}

public class CardInfo : MonoBehaviour
{
    public CardInfo sourceCard;
}

public class ApplyCardStats : MonoBehaviour
{
    private Player playerToUpgrade;

    /// <summary>The pick: this card's stats go to the player, who then holds it.</summary>
    public void Pick(Player player)
    {
        playerToUpgrade = player;
        ApplyStats();
    }

    private void ApplyStats()
    {
        // Copies only damage, ammo, regen and block cooldown, where the game's ApplyStats applies
        // many more card stats.
        Gun gun = playerToUpgrade.data.weaponHandler.gun;
        Gun cardGun = GetComponent<Gun>();
        gun.damage *= cardGun.damage;
        GunAmmo ammo = gun.GetComponentInChildren<GunAmmo>();
        ammo.maxAmmo += cardGun.ammo;
        ammo.ReloadAmmo();
        CharacterStatModifiers cardStats = GetComponent<CharacterStatModifiers>();
        playerToUpgrade.data.stats.regen += cardStats.regen;
        playerToUpgrade.data.block.cdAdd += GetComponent<Block>().cdAdd;
        playerToUpgrade.data.currentCards.Add(GetComponent<CardInfo>());
        GetComponent<CustomCard>()?.OnAddCard(playerToUpgrade, gun, ammo, playerToUpgrade.data,
            playerToUpgrade.data.block, playerToUpgrade.data.stats);
    }
}

public class PlayerManager
{
    public static readonly PlayerManager instance = new PlayerManager();
    public List<Player> players = new List<Player>();
}

// Stand-in for the KEYS plug-in 2.2.0: Demeter's Bounty, Sniper's Nest, the Alchemist and its five
// Potions, which a block activates for a while, with the Cola poison and the Crimson hex.
using System;
using System.Linq;
using BepInEx;
using ModdingUtils.MonoBehaviours;
using UnboundLib.Cards;
using UnityEngine;

namespace KeysCards
{
    [BepInPlugin("com.keys.rounds.KeysCards", "KEYS", "2.2.0")]
    public class KeysCards : BaseUnityPlugin
    {
        private void Start()
        {
            CustomCard.BuildCard<Cards.DemetersBounty>("KEYS", "Demeter's Bounty");
            CustomCard.BuildCard<Cards.SnipersNest>("KEYS", "Sniper's Nest");
            CustomCard.BuildCard<Cards.Alchemist>("KEYS", "Alchemist");
            CustomCard.BuildCard<Cards.CitrinePotion>("KEYS", "Citrine Potion");
            CustomCard.BuildCard<Cards.CoralPotion>("KEYS", "Coral Potion");
            CustomCard.BuildCard<Cards.ColaPotion>("KEYS", "Cola Potion");
            CustomCard.BuildCard<Cards.CrimsonPotion>("KEYS", "Crimson Potion");
            CustomCard.BuildCard<Cards.CeruleanPotion>("KEYS", "Cerulean Potion");
        }
    }
}

/// <summary>Poisons the player hit: 10 damage a second for two seconds.</summary>
public class ColaPotionHitPoison : MonoBehaviour
{
    public void DoHitEffect(HitInfo hit)
    {
        hit.target.GetComponent<DamageOverTime>().TakeDamageOverTime(10f, 2f, 0.5f, GetComponent<Player>());
    }
}

namespace KeysCards.Cards
{
    public class DemetersBounty : CustomCard
    {
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            Block block, CharacterStatModifiers characterStats)
        {
            player.gameObject.AddComponent<DemetersMono>();
        }

        public override string GetDescription() => "Every block adds damage.";

        public override CardInfoStat[] GetStats() => new[]
        {
            new CardInfoStat { positive = true, stat = "Damage", amount = "+4%" },
            new CardInfoStat { positive = true, stat = "Attack Speed", amount = "+5%" },
            new CardInfoStat { positive = true, stat = "Lifesteal", amount = "+6%" }
        };
    }

    public class DemetersMono : MonoBehaviour
    {
        private Player player;

        private void Awake()
        {
            player = GetComponent<Player>();
            player.data.block.BlockAction += OnBlock;
        }

        public void OnBlock(BlockTrigger.BlockTriggerType trigger) { player.data.weaponHandler.gun.damage *= 1.04f; }
    }

    public class SnipersNest : CustomCard
    {
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers, Block block)
        {
            gun.ammo = 3;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            Block block, CharacterStatModifiers characterStats)
        {
            player.gameObject.AddComponent<SnipersNestMono>();
        }
    }

    /// <summary>Keeps a damage bonus of 0.14 for each round, recomputed every frame.</summary>
    public class SnipersNestMono : MonoBehaviour
    {
        public static float bonus;

        private void Update() { UpdateBuff(GetComponent<GunAmmo>().maxAmmo); }

        public static void UpdateBuff(int ammo) { bonus = 0.14f * ammo; }
    }

    public class Alchemist : CustomCard
    {
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            Block block, CharacterStatModifiers characterStats)
        {
            (player.GetComponent<PotionMono>() ?? player.gameObject.AddComponent<PotionMono>()).Alchemist(true);
        }

        public override string GetDescription() => "Potions recharge twice as fast.";
    }

    /// <summary>A Potion card: holding one lets a block activate its buff.</summary>
    public abstract class Potion : CustomCard
    {
        public abstract Type Buff { get; }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            Block block, CharacterStatModifiers characterStats)
        {
            if (player.GetComponent<PotionMono>() == null) player.gameObject.AddComponent<PotionMono>();
        }
    }

    public class CeruleanPotion : Potion { public override Type Buff => typeof(CeruleanPotionBuffMono); }
    public class CitrinePotion : Potion { public override Type Buff => typeof(CitrinePotionBuffMono); }
    public class CoralPotion : Potion { public override Type Buff => typeof(CoralPotionBuffMono); }
    public class ColaPotion : Potion { public override Type Buff => typeof(ColaPotionBuffMono); }
    public class CrimsonPotion : Potion { public override Type Buff => typeof(CrimsonPotionBuffMono); }

    /// <summary>On a block off cooldown, each held Potion's buff starts for poduration seconds.</summary>
    public class PotionMono : MonoBehaviour
    {
        private Player player;
        private float cooldown = 8f;
        private float poduration = 3f;
        private float ready;

        private void Awake()
        {
            player = GetComponent<Player>();
            player.data.block.BlockAction += OnBlock;
        }

        public float Duration => poduration;

        public void OnBlock(BlockTrigger.BlockTriggerType trigger)
        {
            if (Time.time < ready) return;
            ready = Time.time + cooldown;
            foreach (Potion potion in player.data.currentCards.Select(card => card.GetComponent<Potion>()).Where(potion => potion != null))
                gameObject.AddComponent(potion.Buff);
        }

        public void Alchemist(bool enabled) { cooldown = enabled ? 4f : 8f; }
    }

    /// <summary>Applies its modifiers at Start and takes them off when the Potion's duration ends.</summary>
    public abstract class PotionBuffMono : ReversibleEffect
    {
        private float ends;

        public override void OnAwake() { ends = Time.time + GetComponent<PotionMono>().Duration; }

        public override void OnStart() { characterStatModifiers.ConfigureMassAndSize(); }

        private void Update()
        {
            if (Time.time < ends) return;
            Destroy();
            characterStatModifiers.ConfigureMassAndSize();
        }
    }

    public class CeruleanPotionBuffMono : PotionBuffMono
    {
        public override void OnAwake() { base.OnAwake(); gunStatModifier.attackSpeed_mult = 0.75f; }
    }

    public class CitrinePotionBuffMono : PotionBuffMono
    {
        public override void OnAwake() { base.OnAwake(); gunStatModifier.damage_mult = 1.25f; }
    }

    public class CoralPotionBuffMono : PotionBuffMono
    {
        public override void OnAwake()
        {
            base.OnAwake();
            characterStatModifiersModifier.sizeMultiplier_mult = 1.25f;
            characterDataModifier.maxHealth_mult = 1.25f;
        }
    }

    /// <summary>While on, hits poison.</summary>
    public class ColaPotionBuffMono : PotionBuffMono
    {
        public override void OnStart() { base.OnStart(); gameObject.AddComponent<ColaPotionHitPoison>(); }

        private void OnDestroy() { UnityEngine.Object.Destroy(GetComponent<ColaPotionHitPoison>()); }
    }

    /// <summary>While on, gives lifesteal and hexes every other player.</summary>
    public class CrimsonPotionBuffMono : PotionBuffMono
    {
        public override void OnAwake() { base.OnAwake(); characterStatModifiersModifier.lifeSteal_add = 0.25f; }

        public override void OnStart()
        {
            base.OnStart();
            foreach (Player other in PlayerManager.instance.players.Where(other => other != player))
                other.gameObject.AddComponent<HexDebuffMono>().player = player;
        }

        private void OnDestroy()
        {
            foreach (Player other in PlayerManager.instance.players)
                foreach (Component hex in other.GetComponents(typeof(HexDebuffMono)))
                    if (((HexDebuffMono)hex).player == player) UnityEngine.Object.Destroy(hex);
        }
    }

    /// <summary>On the hexed player: drains 4 health a second. player is the one who cast it.</summary>
    public class HexDebuffMono : MonoBehaviour
    {
        public Player player;

        private void Update() { GetComponent<CharacterData>().health -= 4f * Time.deltaTime; }
    }
}

// Stand-in for the Cosmic Rounds plug-in 2.7.0: the zodiac cards and their "+" upgrades, the
// per-player zodiac upgrader, and the Mitosis block bonus.
using System.Linq;
using BepInEx;
using ModdingUtils.MonoBehaviours;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;

namespace CR
{
    [BepInPlugin("com.XAngelMoonX.rounds.CosmicRounds", "Cosmic Rounds", "2.7.0")]
    public class CosmicRounds : BaseUnityPlugin
    {
        internal static readonly string[] Signs =
        {
            "Aquarius", "Pisces", "Aries", "Taurus", "Gemini", "Cancer",
            "Leo", "Virgo", "Libra", "Scorpio", "Sagittarius", "Capricorn"
        };

        private void Start()
        {
            CustomCard.BuildCard<Cards.ZodiacCard>("CR", "Zodiac+");
            foreach (string sign in Signs)
            {
                CustomCard.BuildCard<Cards.ZodiacCard>("CR", sign);
                CustomCard.BuildCard<Cards.ZodiacCard>("CR", sign + "+");
            }
        }
    }
}

namespace CR.Cards
{
    public class ZodiacCard : CustomCard
    {
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            Block block, CharacterStatModifiers characterStats)
        {
            if (player.GetComponent<MonoBehaviors.ZodiacMono>() == null)
                player.gameObject.AddComponent<MonoBehaviors.ZodiacMono>();
        }
    }
}

namespace CR.MonoBehaviors
{
    /// <summary>Upgrades one held base sign per frame, each through its own card replacement.</summary>
    public class ZodiacMono : MonoBehaviour
    {
        private Player player;

        private void Awake() { player = GetComponent<Player>(); }

        private void Update()
        {
            var cards = ModdingUtils.Utils.Cards.instance;
            if (!player.data.currentCards.Any(card => card.name == "__CR__Zodiac+")) return;
            int index = player.data.currentCards.FindIndex(card => CosmicRounds.Signs.Any(sign => card.name == "__CR__" + sign));
            if (index < 0) return;
            CardInfo upgrade = cards.GetCardWithObjectName(player.data.currentCards[index].name + "+");
            Unbound.Instance.StartCoroutine(cards.ReplaceCards(player, new[] { index }, new[] { upgrade }));
        }
    }

    /// <summary>A block bonus of two more, faster projectiles that ends after three seconds.</summary>
    public class MitosisBlockMono : ReversibleEffect
    {
        private float ends;

        public override void OnAwake()
        {
            gunStatModifier.numberOfProjectiles_delta = 2;
            gunStatModifier.spread_delta = 0.1f;
            gunStatModifier.projectielSimulatonSpeed_delta = 0.5f;
            gunStatModifier.objectsToSpawn_add.Add(new ObjectsToSpawn());
            ends = Time.time + 3f;
        }

        private void Update() { if (Time.time >= ends) Destroy(); }
    }
}

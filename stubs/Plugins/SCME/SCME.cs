// Stand-in for the SCME plug-in 3.1.1: the Egg and Fried Egg cards.
using BepInEx;
using UnboundLib.Cards;

namespace SCME
{
    [BepInPlugin("com.Sfinford.Rounds.SCME", "SCME", "3.1.1")]
    public class SCME : BaseUnityPlugin
    {
        private void Start()
        {
            CustomCard.BuildCard<Cards.Egg>("SCME", "Egg");
            CustomCard.BuildCard<Cards.FriedEgg>("SCME", "FriedEgg");
        }
    }
}

namespace SCME.Cards
{
    public class Egg : CustomCard
    {
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers, Block block)
        {
            statModifiers.regen = 5f;
        }

        public override CardInfoStat[] GetStats() =>
            new[] { new CardInfoStat { positive = true, stat = "Regen", amount = "+5" } };
    }

    public class FriedEgg : CustomCard
    {
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers, Block block)
        {
            statModifiers.regen = 10f;
            gun.damage = 2f;
        }

        public override CardInfoStat[] GetStats() => new[]
        {
            new CardInfoStat { positive = true, stat = "Regen", amount = "+10" },
            new CardInfoStat { positive = true, stat = "Damage", amount = "+100%" }
        };
    }
}

// Stand-in for the WillsWackyGameModes plug-in 0.0.6: the Singleton modifier's pick condition.
using System.Linq;
using BepInEx;

namespace WWGM
{
    [BepInPlugin("com.willuwontu.rounds.gamemodes", "WillsWackyGameModes", "0.0.6")]
    public class WWGM : BaseUnityPlugin { }
}

namespace WWGM.GameModeModifiers
{
    public static class SingletonModifier
    {
        /// <summary>A card may be picked only if the player holds no copy of it.</summary>
        public static bool Condition(Player player, CardInfo card)
        {
            CardInfo source = card.sourceCard ?? card;
            return !player.data.currentCards.Any(held => (held.sourceCard ?? held) == source);
        }
    }
}

// Stand-in for the FlairsCards plug-in 0.2.0: the Control Freak card, which adds a block cooldown
// and an automatic block.
using System.Collections;
using BepInEx;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnityEngine;

namespace FlairsCards
{
    [BepInPlugin("com.Flair.Mod.FlairsCards", "FlairsCards", "0.2.0")]
    public class FlairsCards : BaseUnityPlugin
    {
        private void Start() { Cards.ControlFreak.Card = CustomCard.BuildCard<Cards.ControlFreak>("FC", "Control Freak"); }
    }
}

namespace FlairsCards.Cards
{
    public class ControlFreak : CustomCard
    {
        public static CardInfo Card;

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers, Block block)
        {
            block.cdAdd = 2f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            Block block, CharacterStatModifiers characterStats)
        {
            player.gameObject.AddComponent<MonoBehaviours.ControlFreakMono>();
        }
    }
}

namespace FlairsCards.MonoBehaviours
{
    /// <summary>Blocks by itself whenever the block is ready, and resets the counter each round.</summary>
    public class ControlFreakMono : MonoBehaviour
    {
        private Player player;
        private Block block;

        private void Awake()
        {
            player = GetComponent<Player>();
            block = player.data.block;
            GameModeManager.AddHook("RoundStart", RoundStart, 0);
        }

        private void OnDestroy() { GameModeManager.RemoveHook("RoundStart", RoundStart); }

        private IEnumerator RoundStart(IGameModeHandler gameMode)
        {
            block.counter = 0f;
            yield break;
        }

        private void Update()
        {
            if (!block.IsOnCD()) block.RPCA_DoBlock(true);
        }
    }
}

// Stand-in for the Cards+ plug-in 1.8.12: the Snake Attack hit effect and its snakes.
using BepInEx;
using Photon.Pun;
using UnboundLib.Networking;
using UnityEngine;

namespace CardsPlusPlugin
{
    [BepInPlugin("com.willis.rounds.cardsplus", "Cards+", "1.8.12")]
    public class CardsPlus : BaseUnityPlugin { }
}

namespace CardsPlusPlugin.Cards
{
    /// <summary>On a bullet hit, the master asks every client to spawn a snake at the hit point.</summary>
    public class SnakeSpawner : MonoBehaviour
    {
        public void DoHitEffect(HitInfo hit)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                NetworkingManager.RPC(typeof(SnakeSpawner), nameof(RPC_SpawnSnake), hit.point, 5f);
            }
        }

        [UnboundRPC]
        private static void RPC_SpawnSnake(Vector3 position, float duration)
        {
            new GameObject("Snake").AddComponent<SnakeFollow>();
        }
    }

    public class SnakeFollow : MonoBehaviour
    {
        private static int snakeCount;
        private static int maxSnakeCount = 3;

        private void Awake() { snakeCount++; }

        private void OnDestroy() { snakeCount--; }
    }
}

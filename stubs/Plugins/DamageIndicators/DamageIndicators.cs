// Stand-in for the damage indicators plug-in: a number showing a player's health.
using BepInEx;
using UnityEngine;

namespace DamageIndicators
{
    [BepInPlugin("com.willis.rounds.damageindicators", "Damage Indicators", "1.0.0")]
    public class DamageIndicators : BaseUnityPlugin { }

    /// <summary>Throws MissingReferenceException once its player is destroyed.</summary>
    public class DamageNumberMono : MonoBehaviour
    {
        public GameObject player;
        public float shown;

        private void Update() { shown = player.GetComponent<CharacterData>().health; }
    }
}

// Stand-in for the MFM plug-in: the Blood Pact Offering card and Orion Stars, which keeps a
// snapshot of the gun's stats while its temporary stats are on and restores it after the shots.
using System;
using BepInEx;
using UnboundLib.Cards;
using UnityEngine;

namespace MrFuntikMod
{
    [BepInPlugin("com.MrseFuntik.Rounds.MFM", "MFM", "1.0.0")]
    public class MFM : BaseUnityPlugin
    {
        private void Start() { CustomCard.BuildCard<Cards.BloodPactOfferingCard>("MFM", "Offering"); }
    }
}

namespace MrFuntikMod.Cards
{
    public class BloodPactOfferingCard : CustomCard { }

    public class GunSnapshot
    {
        public int numberOfProjectiles;
        public float spread;
        public float projectileSimulationSpeed;
        public ObjectsToSpawn[] objectsToSpawn;
    }

    public class OrionStarsBlockMono : MonoBehaviour
    {
        private Player player;
        private GunSnapshot activeSnapshot;

        private void Awake() { player = GetComponent<Player>(); }

        /// <summary>Saves the gun's stats, then turns every shot into a single spread-free star.</summary>
        public void ApplyTemporaryGunStats()
        {
            Gun gun = player.data.weaponHandler.gun;
            activeSnapshot = new GunSnapshot
            {
                numberOfProjectiles = gun.numberOfProjectiles, spread = gun.spread,
                projectileSimulationSpeed = gun.projectielSimulatonSpeed, objectsToSpawn = gun.objectsToSpawn
            };
            gun.numberOfProjectiles = 1; gun.spread = 0f; gun.objectsToSpawn = Array.Empty<ObjectsToSpawn>();
        }

        /// <summary>Run once the pending shots are out: the gun gets the snapshot back.</summary>
        public void RestoreGunStats()
        {
            Gun gun = player.data.weaponHandler.gun;
            gun.numberOfProjectiles = activeSnapshot.numberOfProjectiles; gun.spread = activeSnapshot.spread;
            gun.projectielSimulatonSpeed = activeSnapshot.projectileSimulationSpeed;
            gun.objectsToSpawn = activeSnapshot.objectsToSpawn;
            activeSnapshot = null;
        }
    }
}

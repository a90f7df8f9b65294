// Stand-in for the MapObjects plug-in: a map object that follows a target object.
using BepInEx;
using UnityEngine;

namespace MapObjects
{
    [BepInPlugin("com.willuwontu.rounds.MapObjects", "MapObjects", "1.0.0")]
    public class MapObjects : BaseUnityPlugin { }
}

namespace MapObjects.MonoBehaviours
{
    /// <summary>Throws MissingReferenceException once its target is destroyed.</summary>
    public class ObjectFollower : MonoBehaviour
    {
        public GameObject target;
        public Vector3 position;

        private void LateUpdate() { position = target.GetComponent<Following>().position; }
    }

    public class Following : MonoBehaviour
    {
        public Vector3 position;
    }
}

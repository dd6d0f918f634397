// Stands in for the game's effect objects: the explosion player, particle emitters, launch-pad and surface
// effects and the space centre's destructible buildings. They keep what they are given and draw nothing.
using System.Collections.Generic;
using UnityEngine;

public class FXObject : MonoBehaviour
{
    public GameObject effectObj;
    public List<ParticleSystem> systems = new List<ParticleSystem>();
}

public class FXMonger : MonoBehaviour
{
    public static FXMonger fetch;
    public GameObject[] explosions, splashes;
    public bool splashMonger = true;
    List<FXObject> explosionObjects = new List<FXObject>();

    void Awake() { fetch = this; DontDestroyOnLoad(gameObject); }

    /// <summary>Plays the explosion that fits the power (0 to 1 picks from the smallest to the largest) where it is asked.</summary>
    public static void Explode(Part part, Vector3d position, double power)
    {
        if (fetch == null || fetch.explosions == null || fetch.explosions.Length == 0) return;
        int i = Mathf.Clamp((int)(power * fetch.explosions.Length), 0, fetch.explosions.Length - 1);
        GameObject fx = Instantiate(fetch.explosions[i], (Vector3)position, Quaternion.identity);
        fx.SetActive(true);
        FXObject o = fx.AddComponent<FXObject>();
        o.effectObj = fx;
        o.systems.AddRange(fx.GetComponentsInChildren<ParticleSystem>(true));
        fetch.explosionObjects.Add(o);
    }
}

public class KSPParticleEmitter : MonoBehaviour
{
    public bool emit = true, useWorldSpace;
    public float minEnergy = 1, maxEnergy = 1, minSize = 1, maxSize = 1, minEmission = 10, maxEmission = 10;
}

public class LaunchPadFX : MonoBehaviour
{
    public ParticleSystem[] ps = new ParticleSystem[0];
}

public class SurfaceFX : MonoBehaviour
{
    static List<SurfaceFX> fxs = new List<SurfaceFX>();
    ParticleSystem srfCloud, srfDust;
    void Awake() { fxs.Add(this); }
    void OnDestroy() { fxs.Remove(this); }
}

public class DestructibleBuilding : MonoBehaviour
{
    [System.Serializable]
    public class CollapsibleObject
    {
        public GameObject collapseObject, replacementObject;
        public VFXSequencer SecondaryFXPrefab;
        public float collapseDuration = 5, replaceDelay = 2;
    }

    public string id = "";
    public CollapsibleObject[] CollapsibleObjects = new CollapsibleObject[0];
    public VFXSequencer DemolitionFXPrefab;
    public bool IsDestroyed { get; private set; }

    /// <summary>Collapses the building: the game announces it, then swaps each piece for its ruin.</summary>
    public void Demolish()
    {
        if (IsDestroyed) return;
        GameEvents.OnKSCStructureCollapsing.Fire(this);
        IsDestroyed = true;
        foreach (CollapsibleObject c in CollapsibleObjects)
        {
            if (c.collapseObject != null) c.collapseObject.SetActive(false);
            if (c.replacementObject != null) c.replacementObject.SetActive(true);
        }
    }
}

public class VFXSequencer : MonoBehaviour
{
    [System.Serializable]
    public class SequenceFX { public ParticleSystem particleSystem; }
    public List<SequenceFX> FXList = new List<SequenceFX>();
}

public class SpaceCenter : MonoBehaviour
{
    public static SpaceCenter Instance;
    void Awake() { Instance = this; }
}

// Stand-in for the game's items, pieces and station components: Inventory, ItemDrop (ItemData, SharedData),
// Recipe, Piece (Requirement), Container, WearNTear, Smelter, Switch, Fireplace, Door, Vagon, Windmill, ZSFX,
// EffectList, Heightmap.Biome. Fields are the ones the plugin and the world use.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// quality and matchWorldLevel are ignored here, so every stack with the name counts, whereas
    /// Valheim's CountItems also filters by quality and world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name)
            {
                n += item.m_stack;
            }
        }

        return n;
    }

    // Takes amount items of that name, stack after stack.
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        // itemQuality and worldLevelBased are ignored here too, so stacks are taken by name alone.
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0)
            {
                return;
            }

            if (item.m_shared.m_name == name)
            {
                int take = Math.Min(item.m_stack, amount);
                RemoveItem(item, take);
                amount -= take;
            }
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }

        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack == 0)
        {
            m_inventory.Remove(item);
        }

        return true;
    }

    // Host side: a stack of amount copies of an ObjectDB item.
    public ItemDrop.ItemData AddItem(string prefabName, int amount)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        m_inventory.Add(item);
        return item;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;

        public ItemData Clone() { return (ItemData)MemberwiseClone(); }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
        }
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public string m_craftingStationName = "";
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_waterPiece;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_inCeilingOnly;
    public bool m_notOnFloor;
    public bool m_onlyInTeleportArea;
    public float m_spaceRequirement;
    public Heightmap.Biome m_onlyInBiome;
    public bool m_canRotate = true;
    public int m_comfort;

    // The hammer asks this before removing the piece.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved()
    {
        // Always true in this stub, whereas in Valheim a piece with a Container in its children
        // can't be removed while that container holds items.
        return true;
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class Container : MonoBehaviour
{
    private Inventory m_inventory;

    private void Awake()
    {
        m_inventory = new Inventory();
    }

    public Inventory GetInventory() { return m_inventory; }
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public GameObject m_snow;
    public GameObject m_snowWorn;
    public GameObject m_snowBroken;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public List<Renderer> m_nonSolidRenderers = new List<Renderer>();
    public bool m_supports = true;
    public bool m_staticPosition = true;
    public float m_health = 100f;
    // The cached colliders: the plugin clears them by name (no support is worked out here).
#pragma warning disable CS0169
    private List<Collider> m_colliders;
#pragma warning restore CS0169

    private void ClearCachedSupport()
    {
    }
}

public class Switch : MonoBehaviour
{
    public float m_holdRepeatInterval = 0.2f;
}

public class Smelter : MonoBehaviour
{
    public EffectList m_fuelAddedEffects = new EffectList();
    public Switch m_addWoodSwitch;
}

public class Fireplace : MonoBehaviour
{
    public float m_holdRepeatInterval = 0.2f;
}

public class Door : MonoBehaviour
{
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
}

public class Vagon : MonoBehaviour
{
    public ZSFX[] m_wheelLoops = new ZSFX[0];
}

public class Windmill : MonoBehaviour
{
    public AudioSource[] m_sfxLoops = new AudioSource[0];
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_maxVol = 1f;

    public void SetVolumeModifier(float v)
    {
    }
}

// Effect prefabs spawned together; every Create is also recorded in Played (its position) for tests.
[Serializable]
public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];
    public readonly List<Vector3> Played = new List<Vector3>();

    public bool HasEffects()
    {
        return Array.Exists(m_effectPrefabs, p => p != null);
    }

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f,
        int variant = -1, ZDOID parentZdo = default)
    {
        Played.Add(basePos);
        List<GameObject> made = new List<GameObject>();
        foreach (GameObject prefab in m_effectPrefabs)
        {
            if (prefab == null)
            {
                continue;
            }

            GameObject go = UnityEngine.Object.Instantiate(prefab, basePos, baseRot);
            if (baseParent != null)
            {
                go.transform.SetParent(baseParent, true);
            }

            made.Add(go);
        }

        return made.ToArray();
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0
    }
}

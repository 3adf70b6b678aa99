// Stand-in for the mod library Jotunn (and the global ConfigurationManagerAttributes it ships): configs,
// custom pieces/items, and managers that clone vanilla prefabs and register pieces, items and recipes with
// the game (ZNetScene, ObjectDB). The host fires the events through the Announce* methods.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

public sealed class ConfigurationManagerAttributes
{
    public bool IsAdminOnly { get; set; }
}

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
        internal static readonly ManualLogSource Log = new ManualLogSource("Jotunn");

        // Each handler on its own, as Jotunn does: one that throws is logged and the rest still run.
        internal static void Fire(Delegate handlers, params object[] args)
        {
            foreach (Delegate d in handlers == null ? new Delegate[0] : handlers.GetInvocationList())
            {
                try
                {
                    d.DynamicInvoke(args);
                }
                catch (TargetInvocationException e)
                {
                    Log.LogError("Exception in " + d.Method.Name + ": " + e.InnerException);
                }
            }
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        Minor = 2
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// The arguments are dropped here, while in Jotunn the attribute keeps both and they decide
        /// whether a connecting peer with a different mod version is accepted.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
    }
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }

    public static class PieceTables
    {
        public const string Hammer = "Hammer";
    }

    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int Amount { get; set; } = 1;
        public Sprite[] Icons { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public bool Recover { get; set; }

        // Item names to requirements through ObjectDB; an unknown item is left out with a warning.
        internal static Piece.Requirement[] Resolve(RequirementConfig[] configs, out bool complete)
        {
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            complete = true;
            foreach (RequirementConfig c in configs ?? new RequirementConfig[0])
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(c.Item) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    complete = false;
                    Main.Log.LogWarning("Requirement item \"" + c.Item + "\" is not in the game; it is left out.");
                    continue;
                }
                list.Add(new Piece.Requirement { m_resItem = drop, m_amount = c.Amount, m_recover = c.Recover });
            }
            return list.ToArray();
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        private readonly RequirementConfig[] m_requirements;
        internal bool m_resolved;

        /// <summary>
        /// Only Name is taken from the config here, and fixReference is ignored; Jotunn also
        /// applies the description, icon, category and crafting station to the Piece, and with
        /// fixReference true swaps the prefab's mock references for vanilla assets.
        /// </summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            PieceTable = pieceConfig.PieceTable;
            CraftingStation = pieceConfig.CraftingStation;
            m_requirements = pieceConfig.Requirements;
            Piece.m_name = pieceConfig.Name ?? Piece.m_name;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        public string CraftingStation { get; }

        internal void Resolve()
        {
            Piece.m_resources = RequirementConfig.Resolve(m_requirements, out m_resolved);
        }
    }

    public class CustomItem
    {
        private readonly RequirementConfig[] m_requirements;
        internal bool m_resolved;

        /// <summary>
        /// Only Name reaches the item here; Jotunn also applies the config's description, icons and
        /// Amount (the recipe's output count), which this stub leaves at the clone's and the new
        /// Recipe's defaults.
        /// </summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            shared.m_name = itemConfig.Name ?? shared.m_name;
            m_requirements = itemConfig.Requirements;
            Recipe = new Recipe();
            Recipe.m_item = ItemDrop;
            Recipe.m_craftingStationName = itemConfig.CraftingStation;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public Recipe Recipe { get; }

        internal void Resolve()
        {
            Recipe.m_resources = RequirementConfig.Resolve(m_requirements, out m_resolved);
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        public static void AnnounceVanillaPrefabs() => Main.Fire(OnVanillaPrefabsAvailable);

        /// <summary>
        /// Jotunn also searches its own registered prefabs and a cache of loaded game assets; this
        /// stub looks only in ZNetScene, then ObjectDB.
        /// </summary>
        public GameObject GetPrefab(string name)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return prefab == null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : prefab;
        }

        // A copy of the base kept under the game's inactive prefab root, so none of its components wake.
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                Main.Log.LogWarning("Failed to clone " + baseName + " as " + name + ": no such prefab.");
                return null;
            }
            GameObject clone = UnityEngine.Object.Instantiate(source, GameWorld.Prefabs.transform, false);
            clone.name = name;
            return clone;
        }
    }

    public class PieceManager
    {
        private readonly List<CustomPiece> m_pieces = new List<CustomPiece>();

        public static PieceManager Instance { get; } = new PieceManager();

        public static event Action OnPiecesRegistered;

        // Requirements that couldn't all be found earlier are looked up again first.
        public static void AnnouncePiecesRegistered()
        {
            foreach (CustomPiece p in Instance.m_pieces.FindAll(p => !p.m_resolved && p.PiecePrefab != null))
            {
                p.Resolve();
            }
            foreach (CustomItem i in ItemManager.Instance.m_items.FindAll(i => !i.m_resolved && i.ItemPrefab != null))
            {
                i.Resolve();
            }
            Main.Fire(OnPiecesRegistered);
        }

        /// <summary>
        /// PieceTable is stored but the piece is never put into a piece table here, so it does not
        /// reach a build menu; Jotunn adds it to the named table.
        /// </summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            m_pieces.RemoveAll(p => p.PiecePrefab == null);
            if (GetPiece(customPiece.PiecePrefab.name) != null)
            {
                Main.Log.LogWarning("Piece " + customPiece.PiecePrefab.name + " already added.");
                return false;
            }
            m_pieces.Add(customPiece);
            if (ZNetScene.instance != null)
            {
                ZNetScene.instance.m_prefabs.Add(customPiece.PiecePrefab);
            }
            customPiece.Resolve();
            return true;
        }

        public CustomPiece GetPiece(string pieceName) => m_pieces.Find(p => p.PiecePrefab != null && p.PiecePrefab.name == pieceName);
    }

    public class ItemManager
    {
        internal readonly List<CustomItem> m_items = new List<CustomItem>();

        public static ItemManager Instance { get; } = new ItemManager();

        public bool AddItem(CustomItem customItem)
        {
            m_items.RemoveAll(i => i.ItemPrefab == null);
            if (GetItem(customItem.ItemPrefab.name) != null)
            {
                Main.Log.LogWarning("Item " + customItem.ItemPrefab.name + " already added.");
                return false;
            }
            m_items.Add(customItem);
            if (ObjectDB.instance != null)
            {
                ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
                ObjectDB.instance.m_recipes.Add(customItem.Recipe);
            }
            if (ZNetScene.instance != null)
            {
                ZNetScene.instance.m_prefabs.Add(customItem.ItemPrefab);
            }
            customItem.Resolve();
            return true;
        }

        public CustomItem GetItem(string itemName) => m_items.Find(i => i.ItemPrefab != null && i.ItemPrefab.name == itemName);
    }

    public static class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        public static void AnnounceConfigurationSynchronized() => Main.Fire(OnConfigurationSynchronized, null, new ConfigurationSynchronizationEventArgs());
    }
}

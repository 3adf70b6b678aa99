// Stands in for the chest mod AzuCraftyBoxes: its API and its container wrapper, only what the plugin binds to.
using System;
using System.Collections.Generic;
using AzuCraftyBoxes.IContainers;
using UnityEngine;

namespace AzuCraftyBoxes
{
    public static class API
    {
        // The live chests whose distance from the station is within range.
        public static List<IContainer> GetNearbyContainers<T>(T station, float range) where T : Component
        {
            List<IContainer> near = new List<IContainer>();
            AzuCraftyBoxesPlugin.s_containers.RemoveAll(c => c == null);
            Vector3 at = station.transform.position;
            foreach (Container c in AzuCraftyBoxesPlugin.s_containers)
            {
                if (Vector3.Distance(at, c.transform.position) <= range)
                {
                    near.Add(new VanillaContainer(c));
                }
            }
            return near;
        }

        // Whether a chest may give this item to this station: no rules (yml) here, so always.
        public static bool CanItemBePulled(string container, string item)
        {
            return true;
        }

        public static Type GetIContainerType()
        {
            return typeof(IContainer);
        }
    }
}

namespace AzuCraftyBoxes.IContainers
{
    public interface IContainer
    {
        int ItemCount(string name);
        int RemoveItem(string name, int amount);
        void Save();
        string GetPrefabName();
    }

    // One of the game's chests, over its live inventory.
    public class VanillaContainer : IContainer
    {
        private readonly Container m_container;

        public VanillaContainer(Container container)
        {
            m_container = container;
        }

        public int ItemCount(string name)
        {
            return m_container.GetInventory().CountItems(name);
        }

        // Returns how many went.
        public int RemoveItem(string name, int amount)
        {
            int before = ItemCount(name);
            m_container.GetInventory().RemoveItem(name, amount);
            return before - ItemCount(name);
        }

        // The inventory is the chest's own, so there is nothing to write back.
        public void Save()
        {
        }

        public string GetPrefabName()
        {
            return Utils.GetPrefabName(m_container.gameObject);
        }
    }
}

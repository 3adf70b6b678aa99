// The start: does the host's part and no more. It makes the game's world on the stand-ins, loads the
// plugin as BepInEx does, lets Jotunn announce the vanilla prefabs, places a Scissor lift as the hammer
// does, stands the player on its deck and presses E on it, then runs the game for a few seconds.
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using ScissorLift;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "ScissorLiftExample", "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        GameWorld.Create();
        // BepInEx: the plugin's Awake now, its Start on the first frame.
        Chainloader.LoadPlugin(typeof(ScissorLiftPlugin));
        Engine.Step();
        // Jotunn: the game's prefabs exist, then its pieces are registered.
        PrefabManager.AnnounceVanillaPrefabs();
        PieceManager.AnnouncePiecesRegistered();

        GameObject placed = GameWorld.Place("sylero_ScissorLift", new Vector3(0f, 0f, 3f), Quaternion.identity);
        Lift lift = placed.GetComponent<Lift>();
        Transform deck = placed.transform.Find("sylero_sl_deck");
        Engine.Step();

        Player player = Player.m_localPlayer;
        player.GetInventory().AddItem("Coal", 5);
        // The player fills the pump with a Coal first, from behind the lift: lifts need fuel.
        player.transform.position = placed.transform.position + new Vector3(0f, 0f, -2.5f);
        GameWorld.LookAt(placed.transform.Find("sylero_sl_pump").GetComponent<Collider>().bounds.center);
        Console.WriteLine("Looking at the pump: " + lift.GetHoverText());
        lift.Interact(player, false, false);
        Engine.Step();

        player.transform.position = deck.position;
        GameWorld.LookAt(deck.position + new Vector3(0.3f, 0f, 0.3f));
        Console.WriteLine("Looking at the deck: " + lift.GetHoverText());
        Console.WriteLine("Deck at " + Height(deck) + "; pressing E");
        lift.Interact(player, false, false);
        for (int s = 1; s <= 5; s++)
        {
            Engine.Run(1f);
            Console.WriteLine("After " + s + " s the deck is at " + Height(deck) + ", the player at " + player.transform.position.y.ToString("0.00", CultureInfo.InvariantCulture) + " m");
        }
        Console.WriteLine("Looking at the deck: " + lift.GetHoverText());
    }

    private static string Height(Transform deck)
    {
        return deck.localPosition.y.ToString("0.00", CultureInfo.InvariantCulture) + " m";
    }
}

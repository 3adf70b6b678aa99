// Host side of the game's stand-in: makes the world (network, scene with the vanilla prefabs the plugin looks up,
// items, HUD, camera, flat ground and the local player) and does the hammer's placing and the player's looking.
using System;
using TMPro;
using UnityEngine;

public static class GameWorld
{
    // The inactive root holding this world's prefabs (Jotunn's clones); the game's own are kept in s_assets.
    public static GameObject Prefabs { get; private set; }
    private static GameObject s_assets;

    public static void Create()
    {
        Engine.Reset();
        Localization.instance = new Localization();
        ZInput.instance = new ZInput();
        GameObject main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        ObjectDB db = main.AddComponent<ObjectDB>();
        Prefabs = new GameObject("Prefabs");
        Prefabs.SetActive(false);

        // The game's own prefabs are assets: made with the first world, they outlive it and serve every later one, as
        // in the game, where a plugin may keep them for the whole session.
        if (s_assets == null)
        {
            s_assets = new GameObject("Assets");
            s_assets.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_assets);
            MakeAssets();
        }

        for (int i = 0; i < s_assets.transform.childCount; i++)
        {
            GameObject asset = s_assets.transform.GetChild(i).gameObject;
            if (asset.GetComponent<ItemDrop>() != null)
            {
                db.m_items.Add(asset);
            }

            if (asset.GetComponent<ZNetView>() != null)
            {
                ZNetScene.instance.m_prefabs.Add(asset);
            }
        }

        GameObject ground = Node("Ground", null, "terrain");
        BoxCollider floor = ground.AddComponent<BoxCollider>();
        floor.size = new Vector3(200f, 1f, 200f);
        floor.center = new Vector3(0f, -0.5f, 0f);

        GameObject hud = new GameObject("Hud", typeof(RectTransform));
        hud.AddComponent<TextInput>();
        hud.AddComponent<Chat>();
        KeyHints hints = Ui("KeyHints", hud.transform, null).AddComponent<KeyHints>();
        hints.m_combatHints = Ui("CombatHints", hints.transform, null);
        Transform keyboard = Ui("Keyboard", hints.m_combatHints.transform, null).transform;
        foreach (string[] hint in new[] { new[] { "PrimaryAttack", "Attack", "Attack" }, new[] { "SecondaryAttack", "Block", "SecondaryAttack" } })
        {
            Transform h = Ui(hint[0], keyboard, null).transform;
            Ui("Text", h, hint[1]);
            Ui("Key", h, ZInput.instance.GetBoundKeyString(hint[2]));
        }

        Node("GameCamera", null, null).AddComponent<GameCamera>();
        GameObject player = Node("Player", null, "character");
        player.AddComponent<ZNetView>();
        player.AddComponent<Rigidbody>().isKinematic = false;
        CapsuleCollider capsule = player.AddComponent<CapsuleCollider>();
        capsule.radius = 0.4f;
        capsule.height = 1.8f;
        capsule.center = new Vector3(0f, 0.9f, 0f);
        Player.m_localPlayer = player.AddComponent<Player>();
        LookAt(new Vector3(0f, 1.6f, 10f));
    }

    private static void MakeAssets()
    {
        foreach (string name in new[] { "Wood", "FineWood", "Iron", "Resin", "Coal" })
        {
            GameObject item = Node(name, s_assets.transform, "item");
            item.AddComponent<ZNetView>();
            item.AddComponent<Rigidbody>();
            item.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
            ItemDrop.ItemData data = item.AddComponent<ItemDrop>().m_itemData;
            data.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        }

        MakePiece("wood_floor", "piece", 2f, 0.1f, 2f);
        MakePiece("wood_floor_1x1", "piece", 1f, 0.1f, 1f);
        MakePiece("piece_chest_wood", "piece", 1f, 0.8f, 0.6f).AddComponent<Container>();
        MakePiece("fire_pit", "piece", 1.2f, 0.4f, 1.2f).AddComponent<Fireplace>();
        foreach (string name in new[] { "smelter", "charcoal_kiln", "blastfurnace" })
        {
            GameObject go = MakePiece(name, "piece", 2f, 3f, 2f);
            Smelter smelter = go.AddComponent<Smelter>();
            smelter.m_fuelAddedEffects = Sound("sfx_" + name + "_fuel");
            smelter.m_addWoodSwitch = Node("add_wood", go.transform, "piece").AddComponent<Switch>();
        }

        foreach (string name in new[] { "iron_grate", "wood_gate", "wood_door" })
        {
            Door door = MakePiece(name, "piece", 1.5f, 2f, 0.2f).AddComponent<Door>();
            door.m_openEffects = Sound("sfx_" + name + "_open");
            door.m_closeEffects = Sound("sfx_" + name + "_close");
        }

        GameObject cart = MakePiece("Cart", "vehicle", 1.5f, 1.2f, 3f);
        ZSFX wheels = Node("wheel_loop", cart.transform, "vehicle").AddComponent<ZSFX>();
        wheels.gameObject.AddComponent<AudioSource>();
        wheels.m_audioClips = new[] { Clip("cart_wheels") };
        cart.AddComponent<Vagon>().m_wheelLoops = new[] { wheels };
        GameObject mill = MakePiece("windmill", "piece", 3f, 6f, 3f);
        AudioSource millLoop = Node("sfx_loop", mill.transform, "piece").AddComponent<AudioSource>();
        millLoop.clip = Clip("windmill_loop");
        mill.AddComponent<Windmill>().m_sfxLoops = new[] { millLoop };
    }

    // Instantiates a scene prefab where the hammer would put it.
    public static GameObject Place(string prefabName, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (prefab == null)
        {
            throw new ArgumentException("No prefab called " + prefabName);
        }

        return UnityEngine.Object.Instantiate(prefab, position, rotation);
    }

    // The camera at the local player's eyes, looking at point.
    public static void LookAt(Vector3 point)
    {
        Vector3 eye = Player.m_localPlayer.transform.position + Vector3.up * 1.6f;
        GameCamera.instance.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(point - eye));
    }

    // Parented before any component goes on, so a prefab's components never awake.
    private static GameObject Node(string name, Transform parent, string layer)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.layer = layer != null ? LayerMask.NameToLayer(layer) : 0;
        return go;
    }

    private static GameObject Ui(string name, Transform parent, string text)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        if (text != null)
        {
            go.AddComponent<TMP_Text>().text = text;
        }

        return go;
    }

    // A built piece: view, Piece, WearNTear and its look, a box standing on the origin with a piece material.
    private static GameObject MakePiece(string name, string layer, float x, float y, float z)
    {
        GameObject go = Node(name, s_assets.transform, layer);
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().m_name = name;
        WearNTear wear = go.AddComponent<WearNTear>();
        wear.m_new = Node("new", go.transform, layer);
        BoxCollider box = wear.m_new.AddComponent<BoxCollider>();
        box.size = new Vector3(x, y, z);
        box.center = new Vector3(0f, y * 0.5f, 0f);
        wear.m_new.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = name };
        return go;
    }

    // A sound effect: a prefab with an AudioSource and a ZSFX holding a clip.
    private static EffectList Sound(string name)
    {
        GameObject go = Node(name, s_assets.transform, null);
        go.AddComponent<AudioSource>();
        go.AddComponent<ZSFX>().m_audioClips = new[] { Clip(name) };
        return new EffectList { m_effectPrefabs = new[] { go } };
    }

    private static AudioClip Clip(string name)
    {
        return AudioClip.Create(name, 22050, 1, 44100, false);
    }
}

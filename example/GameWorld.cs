// The host's part of the game world: the prefabs the game loads and the things a player places.
// Everything here goes through the stand-ins in stubs/; the plug-in does the rest.
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace HarvestTurrets.Example
{
    public static class GameWorld
    {
        public static readonly string[] CostItems = { "Wood", "FineWood", "Iron", "Stone", "Bronze", "LeatherScraps" };
        public static readonly string[] ToolItems = { "AxeBronze", "PickaxeIron", "SpearFlint" };

        private static GameObject s_prefabRoot;

        /// <summary>As BepInEx does: the plug-in added to a game object.</summary>
        public static HarvestTurretsPlugin StartPlugin() =>
            new GameObject("BepInEx_Manager").AddComponent<HarvestTurretsPlugin>();

        /// <summary>A prefab: held under an inactive root, as an asset that runs nothing.</summary>
        public static GameObject Prefab(string name)
        {
            if (s_prefabRoot == null)
            {
                s_prefabRoot = new GameObject("Prefabs");
                s_prefabRoot.SetActive(false);
            }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(s_prefabRoot.transform, false);
            return prefab;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = localPosition;
            return child;
        }

        /// <summary>The game's turret: a piece with a body, a neck and an eye, a coloured model and an animator.</summary>
        public static GameObject BaseTurret(string name = "fuling_turret")
        {
            GameObject turret = Prefab(name);
            turret.AddComponent<Piece>().m_name = "$piece_turret";
            turret.AddComponent<ZNetView>();
            turret.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 2f);
            GameObject body = Child(turret, "Body", new Vector3(0f, 1f, 0f));
            GameObject neck = Child(body, "Neck", new Vector3(0f, 0.5f, 0f));
            GameObject eye = Child(neck, "Eye", new Vector3(0f, 0f, 1f));
            Turret logic = turret.AddComponent<Turret>();
            logic.m_turretBody = body;
            logic.m_turretNeck = neck;
            logic.m_eye = eye;
            MeshRenderer model = body.AddComponent<MeshRenderer>();
            model.sharedMaterial = new Material(Shader.Find("Standard")) { color = new Color(0.8f, 0.6f, 0.4f) };
            body.AddComponent<Animator>();
            return turret;
        }

        /// <summary>An item: its drop and network view, a model of the given length, a collider, a rigidbody and LODs.</summary>
        public static GameObject Item(string name, float length = 1f)
        {
            GameObject item = Prefab(name);
            item.AddComponent<ItemDrop>();
            item.AddComponent<ZNetView>();
            item.AddComponent<BoxCollider>();
            item.AddComponent<Rigidbody>();
            item.AddComponent<LODGroup>();
            GameObject model = Child(item, "model", Vector3.zero);
            model.transform.localScale = new Vector3(0.1f, length, 0.2f);
            model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            return item;
        }

        /// <summary>As the game loads a world: its prefabs, item database and Hammer, then Jotunn's events.</summary>
        public static void LoadGame(GameObject[] prefabs, string[] items)
        {
            var game = new GameObject("_GameMain");
            ZNetScene scene = game.AddComponent<ZNetScene>();
            ObjectDB db = game.AddComponent<ObjectDB>();
            db.m_items.AddRange(items.Select(name => Item(name)));
            scene.m_prefabs.AddRange(prefabs);
            scene.m_prefabs.AddRange(db.m_items);
            Prefab("_HammerPieceTable").AddComponent<PieceTable>();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            PieceManager.RaisePiecesRegistered();
        }

        public static void LoadGame() => LoadGame(new[] { BaseTurret() }, CostItems.Concat(ToolItems).ToArray());

        public static PieceTable Hammer => PieceManager.Instance.GetPieceTable("Hammer");

        public static Player SpawnPlayer(string name, Vector3 position)
        {
            Player player = Thing<Player>(name, position, "character", 100f);
            player.m_faction = Character.Faction.Players;
            player.m_buildPieces = Hammer;
            Player.m_localPlayer = player;
            return player;
        }

        /// <summary>A placed turret: a copy of the prefab Jotunn holds under that name.</summary>
        public static GameObject Place(string prefabName, Vector3 position)
        {
            GameObject turret = Object.Instantiate(PrefabManager.Instance.GetPrefab(prefabName));
            turret.transform.position = position;
            return turret;
        }

        /// <summary>A thing in the world: a network object with a 1 x 3 x 1 collider on the given layer.</summary>
        public static T Thing<T>(string name, Vector3 position, string layer, float health) where T : MonoBehaviour
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            go.transform.position = position;
            go.AddComponent<ZNetView>();
            go.AddComponent<BoxCollider>().size = new Vector3(1f, 3f, 1f);
            T thing = go.AddComponent<T>();
            if (thing is Character character)
            {
                character.m_name = name;
                character.m_health = health;
            }
            else if (thing is HarvestableStandIn harvestable)
            {
                harvestable.m_health = health;
            }
            return thing;
        }
    }
}

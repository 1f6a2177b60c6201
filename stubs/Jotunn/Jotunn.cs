// Stand-in for Jotunn, the modding library: its logger, prefab and piece managers, piece config
// and custom piece, written from what the plug-in calls. Not Jotunn.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        private static readonly ManualLogSource Source = new ManualLogSource("Jotunn");

        public static void LogInfo(object data) => Source.LogInfo(data);
        public static void LogWarning(object data) => Source.LogWarning(data);
        public static void LogError(object data) => Source.LogError(data);
    }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public bool Enabled { get; set; } = true;
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        /// <summary>
        /// fixReference is ignored, and so are the config's PieceTable and Category. In Jotunn,
        /// those decide the table and tab the piece joins. Here the caller must call
        /// RegisterPieceInPieceTable itself.
        /// </summary>
        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
        {
            PiecePrefab = prefab;
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = config.Name ?? piece.m_name;
                piece.m_description = config.Description ?? piece.m_description;
                piece.m_enabled = config.Enabled;
            }
        }

        public GameObject PiecePrefab { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager s_instance;
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_container;

        static PrefabManager()
        {
            EngineLoop.WorldCleared += () => s_instance = null;
        }

        public static PrefabManager Instance => s_instance ?? (s_instance = new PrefabManager());

        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>The host's call once the game's prefabs are loaded.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>A copy under that name, held under an inactive container so nothing of it runs.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (m_container == null)
            {
                m_container = new GameObject("PrefabContainer");
                m_container.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(baseObject, m_container.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab) => m_prefabs[prefab.name] = prefab;

        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out GameObject prefab) && prefab != null)
            {
                return prefab;
            }
            return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        }
    }

    public class PieceManager
    {
        private static PieceManager s_instance;
        private readonly List<CustomPiece> m_pieces = new List<CustomPiece>();
        private readonly Dictionary<string, Piece.PieceCategory> m_categories = new Dictionary<string, Piece.PieceCategory>();

        static PieceManager()
        {
            EngineLoop.WorldCleared += () => s_instance = null;
        }

        public static PieceManager Instance => s_instance ?? (s_instance = new PieceManager());

        public static event Action OnPiecesRegistered;

        /// <summary>The host's call once the game's pieces are registered.</summary>
        public static void RaisePiecesRegistered() => OnPiecesRegistered?.Invoke();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (m_pieces.Exists(p => p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                return false;
            }
            m_pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            return true;
        }

        /// <summary>The table named, or the game's "_NamePieceTable".</summary>
        public PieceTable GetPieceTable(string name)
        {
            foreach (PieceTable table in Resources.FindObjectsOfTypeAll<PieceTable>())
            {
                if (table.gameObject.name == name || table.gameObject.name == "_" + name + "PieceTable")
                {
                    return table;
                }
            }
            return null;
        }

        public void RegisterPieceInPieceTable(GameObject prefab, string pieceTable, string category)
        {
            PieceTable table = GetPieceTable(pieceTable)
                ?? throw new Exception("Could not find piece table " + pieceTable);
            Piece piece = prefab.GetComponent<Piece>() ?? throw new Exception(prefab.name + " has no Piece");
            piece.m_category = AddPieceCategory(category);
            if (!table.m_pieces.Contains(prefab))
            {
                table.m_pieces.Add(prefab);
            }
        }

        /// <summary>The same id for the same name; new names get ids after the game's categories.</summary>
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (Enum.TryParse(name, out Piece.PieceCategory builtIn) && builtIn < Piece.PieceCategory.Max)
            {
                return builtIn;
            }
            if (!m_categories.TryGetValue(name, out Piece.PieceCategory id))
            {
                id = Piece.PieceCategory.Max + m_categories.Count;
                m_categories[name] = id;
            }
            return id;
        }

        // Rebuilds the category tabs each table shows from the categories of its pieces.
        private void RefreshCategories()
        {
            foreach (PieceTable table in Resources.FindObjectsOfTypeAll<PieceTable>())
            {
                table.m_categories.Clear();
                foreach (GameObject prefab in table.m_pieces)
                {
                    Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                    if (piece != null && !table.m_categories.Contains(piece.m_category))
                    {
                        table.m_categories.Add(piece.m_category);
                    }
                }
            }
        }
    }
}

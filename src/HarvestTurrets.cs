/*
 * Turns one vanilla turret prefab into three build pieces and unlocks them for the local player.
 * Awake binds the config and hooks Jotunn's events, then clones the base turret once per kind.
 * Each clone has its Turret and animators switched off, is scaled and optionally tinted, and gets
 * a HarvestTurret component. Once a world scene has prefabs, each clone is listed on the Hammer
 * under DFG with build costs taken from real item prefabs, and then taught to the player through
 * reflection. Update retries every second until every kind is registered, listed and known,
 * tracked by per-kind flag arrays indexed by HarvestKind.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace HarvestTurrets
{
    /// <summary>
    /// The numeric values 0, 1 and 2 index PrefabNames, PieceNames, PieceDescriptions, Tints,
    /// Settings and every per-kind flag array, so the order here must match the order of those
    /// arrays.
    /// </summary>
    public enum HarvestKind
    {
        Wood,
        Stone,
        Hunt
    }

    /// <summary>
    /// Both dependencies are hard, so BepInEx will not load this plugin unless Jotunn and the
    /// "com.dfghub.dfghub" plugin are both present.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("com.dfghub.dfghub", BepInDependency.DependencyFlags.HardDependency)]
    public class HarvestTurretsPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.harvestturrets.harvestturrets";
        public const string PluginName = "Harvest Turrets";
        public const string PluginVersion = "1.0.4";

        // The vanilla turret prefab the three harvest turrets are cloned from.
        private const string BaseTurretName = "fuling_turret";

        /// <summary>
        /// The length of this array drives every per-kind loop. The other per-kind arrays and the
        /// fixed-size bool arrays assume the same three entries in the same order.
        /// </summary>
        internal static readonly string[] PrefabNames =
        {
            "TurretHarvestLumberjack",
            "TurretHarvestQuarry",
            "TurretHarvestHuntsman"
        };

        internal static readonly string[] PieceNames =
        {
            "Lumberjack Turret",
            "Quarry Turret",
            "Huntsman Turret"
        };

        internal static readonly string[] PieceDescriptions =
        {
            "Automatically fells trees and chops logs it can see. Fires chopping bolts.",
            "Automatically mines rocks and ore deposits. Fires pickaxe bolts.",
            "Automatically hunts wild animals. Fires piercing bolts."
        };

        // Per-kind tint, indexed by HarvestKind.
        internal static readonly Color[] Tints =
        {
            new Color(0.72f, 1.00f, 0.72f),  // lumberjack: green
            new Color(0.78f, 0.84f, 0.95f),  // quarry: slate
            new Color(1.00f, 0.78f, 0.68f)   // huntsman: salmon
        };

        /// <summary>
        /// Filled in Awake, one entry per HarvestKind. Until Awake runs, all three entries are
        /// null.
        /// </summary>
        internal static readonly TurretSettings[] Settings = new TurretSettings[3];

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> AddBuildPieces;
        internal static ConfigEntry<bool> ShowProjectile;
        internal static ConfigEntry<bool> DebugLogging;
        internal static ConfigEntry<bool> TintModels;
        internal static ConfigEntry<float> Scale;

        internal static ConfigEntry<bool> HuntTargetAnimals;
        internal static ConfigEntry<bool> HuntTargetMonsters;
        internal static ConfigEntry<bool> HuntTargetTamed;

        /// <summary>
        /// True once a kind's clone has been handed to PrefabManager. It is static, while the
        /// listing and unlock flags below belong to this plugin instance.
        /// </summary>
        internal static readonly bool[] PrefabRegistered = new bool[3];
        /// <summary>
        /// m_managerAdded means AddPiece was done, m_tableAdded means the piece is in the Hammer
        /// table, and m_known means the current player knows it. m_tableWarned stops a failing kind
        /// from logging every second, and a later success clears it.
        /// </summary>
        private readonly bool[] m_managerAdded = new bool[3];
        private readonly bool[] m_tableAdded = new bool[3];
        private readonly bool[] m_known = new bool[3];
        private readonly bool[] m_tableWarned = new bool[3];

        /// <summary>
        /// Countdown for Update's retries. It starts at zero, so the first Update that gets past
        /// its checks tries at once.
        /// </summary>
        private float m_menuRetryTimer;
        /// <summary>
        /// Starts at -1, which no real count can equal, so the first TryListPieces call always
        /// refreshes the categories, even when no piece was listed.
        /// </summary>
        private int m_lastTableCount = -1;
        private bool m_waitingForSceneLogged;
        private bool m_missingTurretLogged;
        /// <summary>
        /// The player that m_known describes. When Player.m_localPlayer becomes a different object,
        /// MenuPiecesReady reports not ready, and TryUnlockPieces clears m_known.
        /// </summary>
        private Player m_knownPlayer;

        /// <summary>
        /// Build-cost items keyed by prefab name. Only successful lookups are stored, and each
        /// entry is checked again when read.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop> s_realItems = new Dictionary<string, ItemDrop>();

        // Found once, lazily: the Player methods that add a piece to the
        // local player's available list.
        private static MethodInfo s_addKnownPiece;
        private static MethodInfo s_updatePieces;

        private void Awake()
        {
            Enabled = Config.Bind("General", "Enabled", true,
                "Master toggle. When false the harvest turrets do nothing.");
            AddBuildPieces = Config.Bind("General", "AddBuildPieces", true,
                "Add the three harvest turret pieces to the Hammer build menu. Requires a game restart.");
            ShowProjectile = Config.Bind("General", "ShowProjectile", true,
                "Throw a visible tool when a turret fires: an axe for the lumberjack, a pickaxe for the quarry, a spear for the huntsman.");
            DebugLogging = Config.Bind("General", "DebugLogging", true,
                "Log target acquisition and shots to the BepInEx log. Turn off once the turrets behave.");
            TintModels = Config.Bind("General", "TintModels", true,
                "Tint each turret model so the three variants are visually distinct. Requires a game restart.");
            Scale = Config.Bind("General", "Scale", 0.5f,
                "Uniform scale applied to the turret models (0.5 = half size). Requires a game restart.");
            // The clamped value replaces the configured one, so 3 becomes 2 and 0.1 becomes 0.25
            // before any clone is scaled.
            Scale.Value = Mathf.Clamp(Scale.Value, 0.25f, 2f);

            HuntTargetAnimals = Config.Bind("Huntsman", "TargetAnimals", true,
                "Hunt non-tamed animals (deer, boar, etc).");
            HuntTargetMonsters = Config.Bind("Huntsman", "TargetMonsters", false,
                "Also hunt hostile monsters.");
            HuntTargetTamed = Config.Bind("Huntsman", "TargetTamed", false,
                "Also hunt tamed animals (WARNING: will shoot your livestock).");

            // Per-kind stats.
            Settings[(int)HarvestKind.Wood] = new TurretSettings(Config, "Lumberjack",
                range: 40f, damage: 60f, attackInterval: 1.5f, toolTier: 4, warmup: 0.4f,
                projectileFlightTime: 0.25f, turnRate: 30f);
            // The quarry uses the same defaults as the lumberjack. The huntsman has a longer
            // range, more damage, a shorter interval and tool tier 0.
            Settings[(int)HarvestKind.Stone] = new TurretSettings(Config, "Quarry",
                range: 40f, damage: 60f, attackInterval: 1.5f, toolTier: 4, warmup: 0.4f,
                projectileFlightTime: 0.25f, turnRate: 30f);
            Settings[(int)HarvestKind.Hunt] = new TurretSettings(Config, "Huntsman",
                range: 45f, damage: 90f, attackInterval: 1.2f, toolTier: 0, warmup: 0.3f,
                projectileFlightTime: 0.2f, turnRate: 40f);

            Logger.LogInfo(PluginName + " " + PluginVersion + " loading...");

            // Subscribed before the direct readiness check below, so the pieces are registered
            // whether the event fires later or has already fired.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            PieceManager.OnPiecesRegistered += OnPiecesRegistered;

            // Jotunn may already have fired OnVanillaPrefabsAvailable by the
            // time Awake() runs. Check directly so the build pieces are still
            // registered.
            if (IsVanillaPrefabReady())
            {
                OnVanillaPrefabsAvailable();
            }
        }

        /// <summary>
        /// Unhooks from Jotunn's static events, so they no longer call into a destroyed plugin.
        /// </summary>
        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            PieceManager.OnPiecesRegistered -= OnPiecesRegistered;
        }

        // --- clone the vanilla turret prefab, once per harvest turret ---

        private void OnVanillaPrefabsAvailable()
        {
            // Update checks the same two toggles, so turning either one off stops cloning, listing
            // and unlocking alike.
            if (!Enabled.Value || !AddBuildPieces.Value)
            {
                return;
            }
            GameObject baseTurret = FindBaseTurretPrefab();
            if (baseTurret == null)
            {
                // Update calls this method every second while the menu is not ready, so the
                // warning is logged only the first time.
                if (!m_missingTurretLogged)
                {
                    m_missingTurretLogged = true;
                    Logger.LogWarning("Harvest Turrets: could not find a vanilla Ballista prefab to clone. " +
                                      "No build pieces were registered.");
                }
                return;
            }
            // Registered in order: wood, stone, hunt.
            for (int kind = 0; kind < PrefabNames.Length; kind++)
            {
                // Kinds that are already registered are skipped, so repeated calls only retry the
                // kinds that have not succeeded. Each kind has its own try, so one exception does
                // not stop the others.
                if (PrefabRegistered[kind])
                {
                    continue;
                }
                try
                {
                    RegisterPrefab(kind, baseTurret);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Harvest Turrets: failed to register '" + PieceNames[kind] + "': " + ex);
                }
            }
        }

        private void RegisterPrefab(int kind, GameObject baseTurret)
        {
            // Jotunn creates a copy of the base turret under the new prefab name. The base prefab
            // itself is not modified by the steps that follow.
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(PrefabNames[kind], baseTurret);
            if (clone == null)
            {
                Logger.LogWarning("Harvest Turrets: failed to clone the Ballista prefab for '" +
                                  PieceNames[kind] + "'.");
                return;
            }

            // Disabling, not removing: the variant has no use for Turret or
            // Animator, since its behaviour is HarvestTurret.
            Turret vanillaTurret = clone.GetComponent<Turret>();
            if (vanillaTurret != null)
            {
                vanillaTurret.enabled = false;
            }
            // Animators are matched by type name. Passing true includes inactive children, so
            // animators on disabled child objects are switched off too.
            foreach (Behaviour behaviour in clone.GetComponentsInChildren<Behaviour>(true))
            {
                if (behaviour != null && behaviour.GetType().Name == "Animator")
                {
                    behaviour.enabled = false;
                }
            }

            // A uniform scale on the root transform, so with the default 0.5 every axis of the
            // model is halved.
            float scale = Scale.Value;
            clone.transform.localScale = new Vector3(scale, scale, scale);

            if (TintModels.Value)
            {
                Tint(clone, Tints[kind]);
            }

            // KindIndex passes the HarvestKind index to the component, so each clone behaves as
            // its own kind.
            HarvestTurret harvester = clone.AddComponent<HarvestTurret>();
            harvester.KindIndex = kind;

            PrefabManager.Instance.AddPrefab(clone);
            // Set only after AddPrefab returns. If any earlier step throws, the flag stays false
            // and the next call tries this kind again.
            PrefabRegistered[kind] = true;

            Logger.LogInfo("Harvest Turrets: registered '" + PrefabNames[kind] + "' (" + PieceNames[kind] +
                           ") cloned from '" + baseTurret.name + "'.");
        }

        private static void Tint(GameObject prefab, Color tint)
        {
            // material, not sharedMaterial: the clone gets its own material
            // and the shared ballista asset is left alone.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                {
                    continue;
                }
                // Reading renderer.material gives this renderer its own material instance.
                // Renderers whose material has no "_Color" property are left untinted.
                Material material = renderer.material;
                if (material == null || !material.HasProperty("_Color"))
                {
                    continue;
                }
                Color original = material.color;
                // Each channel is multiplied by the tint, so a white (1, 1, 1) surface under the
                // lumberjack tint becomes (0.72, 1, 0.72). Alpha is kept as it was.
                material.color = new Color(original.r * tint.r,
                                           original.g * tint.g,
                                           original.b * tint.b,
                                           original.a);
            }
        }

        // --- build menu ---

        private void OnPiecesRegistered()
        {
            TryListPieces();
        }

        // Retries once a second until the world is loaded, all three turrets
        // are in the Hammer table and the local player knows them.
        private void Update()
        {
            // Once MenuPiecesReady is true, Update does nothing more. If a different local player
            // appears, it becomes false again and the retries resume.
            if (!Enabled.Value || !AddBuildPieces.Value || MenuPiecesReady())
            {
                return;
            }

            m_menuRetryTimer -= Time.deltaTime;
            if (m_menuRetryTimer > 0f)
            {
                return;
            }
            // Reset before the scene check, so even a wait for the world runs at most once per
            // second.
            m_menuRetryTimer = 1f;

            if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null ||
                ZNetScene.instance.m_prefabs.Count == 0)
            {
                if (!m_waitingForSceneLogged)
                {
                    m_waitingForSceneLogged = true;
                    // Logged only once, however many seconds pass before a world is loaded.
                    Logger.LogInfo("Harvest Turrets: waiting for the loaded world before listing the " +
                                   "turrets on the Hammer.");
                }
                return;
            }

            // The order matters: listing needs PrefabRegistered, and unlocking needs m_tableAdded.
            // All three steps skip kinds that are already done.
            OnVanillaPrefabsAvailable();
            TryListPieces();
            TryUnlockPieces();
        }

        private bool MenuPiecesReady()
        {
            Player player = Player.m_localPlayer;
            // A mismatch also covers the first player after loading, because m_knownPlayer is only
            // set inside TryUnlockPieces.
            if (player == null || player != m_knownPlayer)
            {
                return false;
            }
            for (int kind = 0; kind < PrefabNames.Length; kind++)
            {
                // A kind that fails at any of the three stages keeps the retry loop alive.
                if (!PrefabRegistered[kind] || !m_tableAdded[kind] || !m_known[kind])
                {
                    return false;
                }
            }
            return true;
        }

        private void TryListPieces()
        {
            if (!Enabled.Value || !AddBuildPieces.Value)
            {
                return;
            }
            // Skip until a scene is loaded.
            if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null ||
                ZNetScene.instance.m_prefabs.Count == 0)
            {
                return;
            }

            // Counts kinds that are already in the table plus kinds listed on this call. For
            // example, two old kinds and one new kind give 3.
            int piecesInTable = 0;
            for (int kind = 0; kind < PrefabNames.Length; kind++)
            {
                if (!PrefabRegistered[kind])
                {
                    continue;
                }
                if (m_tableAdded[kind])
                {
                    piecesInTable++;
                    continue;
                }
                try
                {
                    if (ListPiece(kind))
                    {
                        piecesInTable++;
                    }
                }
                catch (Exception ex)
                {
                    // A kind that keeps throwing warns only once. A later success in ListPiece
                    // clears the flag, so a new failure warns again.
                    if (!m_tableWarned[kind])
                    {
                        m_tableWarned[kind] = true;
                        Logger.LogWarning("Harvest Turrets: '" + PieceNames[kind] +
                                          "' is not in the Hammer table yet: " + ex.Message);
                    }
                }
            }

            // Refreshed only when the count changes so a retrying Update()
            // loop does not refresh every second.
            if (piecesInTable != m_lastTableCount)
            {
                m_lastTableCount = piecesInTable;
                // Refreshing the categories makes a DFG tab added during the session appear on the
                // Hammer.
                RefreshHammerCategories();
            }
        }

        private bool ListPiece(int kind)
        {
            // Looks up the clone by the name given in RegisterPrefab. It returns null until that
            // kind is registered, and then this method returns false.
            GameObject prefab = PrefabManager.Instance.GetPrefab(PrefabNames[kind]);
            if (prefab == null)
            {
                return false;
            }

            if (!m_managerAdded[kind])
            {
                // Jotunn is asked to add the piece only once per kind. The Name and Description
                // here are set again on the Piece by FinalizePiece.
                PieceConfig config = new PieceConfig
                {
                    Name = PieceNames[kind],
                    Description = PieceDescriptions[kind],
                    PieceTable = "Hammer",
                    Category = "DFG",
                    Enabled = true
                };
                if (PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config)))
                {
                    m_managerAdded[kind] = true;
                }
            }
            // The prefab is placed in the Hammer table under DFG on every call, whatever AddPiece
            // returned.
            PieceManager.Instance.RegisterPieceInPieceTable(prefab, "Hammer", "DFG");
            // Runs after registration, so the name, category and costs set in FinalizePiece are
            // the last values written to the prefab's Piece.
            FinalizePiece(prefab, kind);

            m_managerAdded[kind] = true;
            m_tableAdded[kind] = true;
            m_tableWarned[kind] = false;

            Piece piece = prefab.GetComponent<Piece>();
            // Logs -1 when the root has no Piece component.
            int categoryId = piece != null ? (int)piece.m_category : -1;
            Logger.LogInfo("Harvest Turrets: '" + PieceNames[kind] +
                           "' is in the live Hammer table under DFG" +
                           " (category id=" + categoryId + ").");
            return true;
        }

        /// <summary>
        /// Sets the piece's name, description, category and build costs, with
        /// no crafting station required.
        /// </summary>
        private static void FinalizePiece(GameObject prefab, int kind)
        {
            // Looks for a Piece on the root first, then on any child, including inactive ones. A
            // null prefab leads to the warning below.
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null && prefab != null)
            {
                piece = prefab.GetComponentInChildren<Piece>(true);
            }
            if (piece == null)
            {
                Jotunn.Logger.LogWarning("Harvest Turrets: '" + PieceNames[kind] +
                                         "' has no Piece component, so it cannot appear on the Hammer.");
                return;
            }

            piece.m_name = PieceNames[kind];
            piece.m_description = PieceDescriptions[kind];
            // AddPieceCategory returns the id for DFG, so the piece's category matches the tab it
            // was registered under.
            piece.m_category = PieceManager.Instance.AddPieceCategory("DFG");
            piece.m_enabled = true;
            piece.m_craftingStation = null;
            piece.m_usage = Piece.UsageTagFlags.NoFlags;
            piece.m_canBeRemoved = true;

            // The costs are built when the piece is listed, which happens only after a scene has
            // prefabs. A cost item that cannot be resolved is dropped, so the piece can end up
            // with fewer costs.
            piece.m_resources = BuildRequirements(kind);
        }

        private static Piece.Requirement[] BuildRequirements(int kind)
        {
            List<Piece.Requirement> requirements = new List<Piece.Requirement>();
            // An index outside 0 to 2 matches no case and returns an empty array, which leaves the
            // piece with no build costs.
            switch ((HarvestKind)kind)
            {
                case HarvestKind.Wood:
                    AddCost(requirements, "Wood", 20);
                    AddCost(requirements, "FineWood", 10);
                    AddCost(requirements, "Iron", 5);
                    break;
                case HarvestKind.Stone:
                    AddCost(requirements, "Stone", 30);
                    AddCost(requirements, "Iron", 10);
                    AddCost(requirements, "Bronze", 5);
                    break;
                case HarvestKind.Hunt:
                    AddCost(requirements, "FineWood", 15);
                    AddCost(requirements, "Iron", 10);
                    AddCost(requirements, "LeatherScraps", 10);
                    break;
            }
            return requirements.ToArray();
        }

        private static void AddCost(List<Piece.Requirement> requirements, string itemName, int amount)
        {
            // Only resolved items become requirements. A name that cannot be resolved is logged
            // and skipped, and the other costs are still added.
            ItemDrop drop = ResolveRealItem(itemName);
            if (drop == null)
            {
                Jotunn.Logger.LogWarning("Harvest Turrets: build requirement '" + itemName +
                                         "' was not a real item, so it was left off the turret.");
                return;
            }
            requirements.Add(new Piece.Requirement
            {
                m_resItem = drop,
                m_amount = amount,
                m_recover = true
            });
        }

        /// <summary>
        /// Resolves a real item prefab for a build cost and checks it actually
        /// has Shared data, caching a usable result.
        /// </summary>
        private static ItemDrop ResolveRealItem(string prefabName)
        {
            // A cached entry counts only while it still has shared item data. A destroyed Unity
            // object compares equal to null, so it is looked up again.
            if (s_realItems.TryGetValue(prefabName, out ItemDrop cached) && cached != null
                && cached.m_itemData != null && cached.m_itemData.m_shared != null)
            {
                return cached;
            }

            ItemDrop resolved = null;
            // ObjectDB is tried first. Its prefab must carry an ItemDrop with shared data to
            // count.
            if (ObjectDB.instance != null)
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(prefabName);
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                {
                    resolved = drop;
                }
            }

            if (resolved == null)
            {
                // Fall back to any loaded piece whose costs already use a
                // usable ItemDrop of that name.
                Piece[] pieces = Resources.FindObjectsOfTypeAll<Piece>();
                // Resources.FindObjectsOfTypeAll also returns loaded assets that are not in the
                // scene. The outer loop stops at the first match because resolved is no longer
                // null.
                for (int pieceIndex = 0; pieceIndex < pieces.Length && resolved == null; pieceIndex++)
                {
                    Piece piece = pieces[pieceIndex];
                    if (piece == null || piece.m_resources == null)
                    {
                        continue;
                    }
                    foreach (Piece.Requirement requirement in piece.m_resources)
                    {
                        if (requirement == null || requirement.m_resItem == null
                            || requirement.m_resItem.name != prefabName)
                        {
                            continue;
                        }
                        if (requirement.m_resItem.m_itemData != null
                            && requirement.m_resItem.m_itemData.m_shared != null)
                        {
                            resolved = requirement.m_resItem;
                            break;
                        }
                    }
                }
            }

            if (resolved != null)
            {
                // Failed lookups are not cached, so a name that is missing now is looked up again
                // the next time it is needed.
                s_realItems[prefabName] = resolved;
            }
            return resolved;
        }

        /// <summary>
        /// Unlocks every turret on the local player through AddKnownPiece and
        /// UpdateAvailablePiecesList, so the piece list is rebuilt with the
        /// turrets in it.
        /// </summary>
        private void TryUnlockPieces()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            // Comparing player objects means that loading another character makes every kind go
            // through the unlock step again.
            if (m_knownPlayer != player)
            {
                // A new character should re-learn them too.
                for (int kind = 0; kind < m_known.Length; kind++)
                {
                    m_known[kind] = false;
                }
                m_knownPlayer = player;
            }
            for (int kind = 0; kind < PrefabNames.Length; kind++)
            {
                // Only kinds that are in the table and not yet known are processed.
                if (!m_tableAdded[kind] || m_known[kind])
                {
                    continue;
                }
                GameObject prefab = PrefabManager.Instance.GetPrefab(PrefabNames[kind]);
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece == null)
                {
                    continue;
                }
                // The key is the Piece's m_name, which FinalizePiece set, for example "Lumberjack
                // Turret".
                string key = piece.m_name;
                if (!player.IsRecipeKnown(key))
                {
                    try
                    {
                        // A lookup that found nothing stays null and is tried again on the next
                        // call. The ?.Invoke below turns a missing method into a no-op.
                        if (s_addKnownPiece == null)
                        {
                            s_addKnownPiece = typeof(Player).GetMethod("AddKnownPiece",
                                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        }
                        if (s_updatePieces == null)
                        {
                            s_updatePieces = typeof(Player).GetMethod("UpdateAvailablePiecesList",
                                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        }
                        s_addKnownPiece?.Invoke(player, new object[] { piece });
                        s_updatePieces?.Invoke(player, null);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning("Harvest Turrets: could not unlock '" + PieceNames[kind] + "': " +
                                          ex.Message);
                    }
                }
                // Checked again whether or not the invoke ran. If the piece is still unknown,
                // m_known stays false and the next second tries again.
                if (player.IsRecipeKnown(key))
                {
                    m_known[kind] = true;
                    Logger.LogInfo("Harvest Turrets: '" + PieceNames[kind] + "' unlocked on the " +
                                   "DFG hammer tab.");
                }
            }
        }

        /// <summary>
        /// Calls Jotunn's private PieceManager.RefreshCategories so categories
        /// added mid-session show on the Hammer. Safe to call any time.
        /// </summary>
        private static void RefreshHammerCategories()
        {
            try
            {
                // The method is looked up on every call. If it is not found, ?.Invoke skips the
                // call, and exceptions thrown by the invoke are logged.
                typeof(PieceManager).GetMethod("RefreshCategories",
                        BindingFlags.NonPublic | BindingFlags.Instance)
                    ?.Invoke(PieceManager.Instance, null);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Harvest Turrets: could not refresh the Hammer categories: " + ex.Message);
            }
        }

        // --- target scanning ---

        internal static int GetMask(HarvestKind kind)
        {
            // The hunt mask is the character layers.
            int mask = kind == HarvestKind.Hunt
                ? LayerMask.GetMask("character", "character_net", "character_ghost")
                : LayerMask.GetMask("Default", "static_solid");
            // LayerMask.GetMask returns 0 when none of the layer names exist. In that case -1 is
            // returned, which in Unity selects every layer.
            return mask != 0 ? mask : -1;
        }

        // Ready once ZNetScene has its prefabs, or once the base turret can
        // already be found.
        private static bool IsVanillaPrefabReady()
        {
            // Any prefab list at all counts as ready, even if it contains no turret. In that case
            // OnVanillaPrefabsAvailable logs its one warning.
            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null
                && ZNetScene.instance.m_prefabs.Count > 0)
            {
                return true;
            }
            return FindBaseTurretPrefab() != null;
        }

        /// <summary>
        /// Finds the vanilla turret prefab to clone: first among the ZNetScene
        /// prefabs, then by name in Jotunn's registry.
        /// </summary>
        private static GameObject FindBaseTurretPrefab()
        {
            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
            {
                GameObject sceneMatch = FindTurretInList(ZNetScene.instance.m_prefabs);
                if (sceneMatch != null)
                {
                    return sceneMatch;
                }
            }

            // Fallback names are tried in order. A match counts only if the prefab has a Turret
            // component.
            foreach (string name in new[] { BaseTurretName, "piece_Charred_Balista", "charred_ballista", "TurretOldFuling" })
            {
                GameObject prefab = PrefabManager.Instance?.GetPrefab(name);
                if (prefab != null && prefab.GetComponent<Turret>() != null)
                {
                    return prefab;
                }
            }
            return null;
        }

        /// <summary>
        /// Exact name match wins over any substring guess; otherwise the first
        /// prefab with a Turret is used.
        /// </summary>
        private static GameObject FindTurretInList(List<GameObject> prefabs)
        {
            // Remembered during the exact-name pass, so the final fallback needs no third loop.
            GameObject firstTurretPiece = null;
            foreach (GameObject prefab in prefabs)
            {
                if (prefab == null || prefab.GetComponent<Turret>() == null)
                {
                    continue;
                }
                if (firstTurretPiece == null)
                {
                    firstTurretPiece = prefab;
                }
                if (string.Equals(prefab.name, BaseTurretName, StringComparison.OrdinalIgnoreCase))
                {
                    return prefab;
                }
            }
            // The second pass takes the first Turret prefab whose lowercased name contains
            // "ballista" or "turret". Only if none matches is the first Turret prefab returned.
            foreach (GameObject prefab in prefabs)
            {
                if (prefab == null || prefab.GetComponent<Turret>() == null)
                {
                    continue;
                }
                string lower = prefab.name.ToLowerInvariant();
                if (lower.Contains("ballista") || lower.Contains("turret"))
                {
                    return prefab;
                }
            }
            return firstTurretPiece;
        }
    }

    /// <summary>
    /// Binds one config section per kind. Each constructor argument becomes that entry's default,
    /// and a value already in the config file takes precedence over it, as BepInEx's Bind does.
    /// </summary>
    internal sealed class TurretSettings
    {
        public readonly ConfigEntry<float> Range;
        public readonly ConfigEntry<float> Damage;
        public readonly ConfigEntry<float> AttackInterval;
        public readonly ConfigEntry<float> Warmup;
        public readonly ConfigEntry<float> ProjectileFlightTime;
        public readonly ConfigEntry<float> TurnRate;
        public readonly ConfigEntry<int> ToolTier;

        public TurretSettings(ConfigFile config, string section, float range, float damage,
                              float attackInterval, int toolTier, float warmup, float projectileFlightTime,
                              float turnRate)
        {
            Range = config.Bind(section, "Range", range, "Detection range in meters.");
            Damage = config.Bind(section, "Damage", damage, "Damage per shot.");
            AttackInterval = config.Bind(section, "AttackInterval", attackInterval,
                "Seconds between shots.");
            ToolTier = config.Bind(section, "ToolTier", toolTier,
                "Tool tier used by each shot. Must be high enough to fell the tree / mine the rock.");
            Warmup = config.Bind(section, "Warmup", warmup,
                "Seconds the turret must hold its aim before firing.");
            ProjectileFlightTime = config.Bind(section, "ProjectileFlightTime", projectileFlightTime,
                "Seconds the bolt takes to reach the target.");
            TurnRate = config.Bind(section, "TurnRate", turnRate,
                "Degrees per second the head turns toward a target. Speeds below 90 are raised to 90. The turret holds its shot until it is pointing at the target.");
        }
    }
}

/*
 * Checks the plugin's start-up, prefab making, Hammer listing and recipe unlock by driving a
 * simulated world. Each test may write a config file first, then starts the plugin and loads the
 * game through GameWorld, in either order. It lets EngineLoop.Run play some seconds of frames. It
 * then asserts on the plugin's static settings and name tables, the cloned prefabs, the Hammer's
 * piece table, the player's known recipes and how often a log line appeared. Log counts of exactly
 * one or three check that a message is neither missing nor repeated across frames.
 */
using System.IO;
using System.Linq;
using HarvestTurrets.Example;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace HarvestTurrets.Tests
{
    /// <summary>Jobs 1 to 4: start and settings, the turret prefabs, the Hammer listing and the unlock.</summary>
    public class PluginJobTests : PluginTest
    {
        [Fact]
        public void Start_BindsEveryOptionWithTheFileWinning_ClampsScale_AndHooksJotunnEvents()
        {
            // The file sets Scale to 3 and only the Quarry section's Range, to 12.5; the asserts
            // expect Scale clamped to 2, the Stone settings to read 12.5 and the Wood range to
            // keep its default of 40, so the [Quarry] section feeds the Stone kind.
            WriteConfig("[General]\nScale = 3\n\n[Quarry]\nRange = 12.5\n");
            HarvestTurretsPlugin plugin = GameWorld.StartPlugin();

            Assert.Equal(2f, HarvestTurretsPlugin.Scale.Value);
            Assert.Equal(12.5f, HarvestTurretsPlugin.Settings[(int)HarvestKind.Stone].Range.Value);
            Assert.Equal(40f, HarvestTurretsPlugin.Settings[(int)HarvestKind.Wood].Range.Value);
            string file = File.ReadAllText(Path.Combine(ConfigDir, HarvestTurretsPlugin.PluginGUID + ".cfg"));
            foreach (string key in new[] { "Enabled", "AddBuildPieces", "ShowProjectile", "DebugLogging", "TintModels",
                                           "TargetAnimals", "TargetMonsters", "TargetTamed" })
            {
                Assert.Contains("\n" + key + " = ", file);
            }
            // The clamped 2, not the 3 that was read in, is what gets written back to the file.
            Assert.Contains("\nScale = 2\n", file);
            foreach (string key in new[] { "Range", "Damage", "AttackInterval", "ToolTier", "Warmup", "ProjectileFlightTime", "TurnRate" })
            {
                // Splitting on the key gives one more piece than there are matches, so a result of
                // 3 means each per-kind key sits in exactly three sections, one for each of the
                // three turret kinds.
                Assert.Equal(3, file.Split("\n" + key + " = ").Length - 1);
            }

            GameWorld.LoadGame();
            Assert.NotNull(Prefab("TurretHarvestLumberjack"));
            // The plugin is destroyed and its registered flags are cleared before the
            // vanilla-prefabs event is raised again, so a second registration could only come from
            // a handler still hooked; the count staying at 1 shows the destroyed plugin no longer
            // reacts.
            Object.Destroy(plugin);
            System.Array.Clear(HarvestTurretsPlugin.PrefabRegistered);
            PrefabManager.RaiseVanillaPrefabsAvailable();
            Assert.Equal(1, LogCount("registered 'TurretHarvestLumberjack'"));
        }

        [Fact]
        public void BuildPiecesOff_MakesAndListsNoPieces()
        {
            WriteConfig("[General]\nAddBuildPieces = false\n");
            StartInWorld();
            // Two seconds of frames give any delayed building or listing step time to run before
            // the asserts.
            EngineLoop.Run(2f);

            Assert.Null(Prefab("TurretHarvestLumberjack"));
            Assert.Empty(GameWorld.Hammer.m_pieces);
        }

        [Fact]
        public void PrefabsAlreadyThereAtAwake_AreClonedAsThreeDisabledScaledTintedTurrets()
        {
            GameObject baseTurret = GameWorld.BaseTurret();
            Material baseMaterial = baseTurret.GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
            Color baseColor = baseMaterial.color;
            // Here the game, with its base turret and cost items, is loaded before the plugin
            // starts, so the prefabs already exist at Awake; most other tests start the plugin
            // first.
            GameWorld.LoadGame(new[] { baseTurret }, GameWorld.CostItems);
            GameWorld.StartPlugin();

            for (int kind = 0; kind < 3; kind++)
            {
                GameObject prefab = Prefab(HarvestTurretsPlugin.PrefabNames[kind]);
                Assert.False(prefab.activeInHierarchy);
                Assert.False(prefab.GetComponent<Turret>().enabled);
                Assert.False(prefab.GetComponentInChildren<Animator>(true).enabled);
                // With no config written, each clone is expected at half size on every axis.
                Assert.Equal(Vector3.one * 0.5f, prefab.transform.localScale);
                Assert.Equal(kind, prefab.GetComponent<HarvestTurret>().KindIndex);
                Color tint = HarvestTurretsPlugin.Tints[kind];
                Material material = prefab.GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
                Assert.NotSame(baseMaterial, material);
                // Each clone gets its own material whose colour is the base colour times the
                // kind's tint, channel by channel, with alpha 1 from the three-argument Color; a
                // base red of 0.8 under a tint red of 0.5, for example, gives 0.4.
                Assert.Equal(new Color(baseColor.r * tint.r, baseColor.g * tint.g, baseColor.b * tint.b), material.color);
            }
            // The base prefab's material colour and its enabled Turret are unchanged, so cloning
            // and tinting touched only the copies.
            Assert.Equal(baseColor, baseMaterial.color);
            Assert.True(baseTurret.GetComponent<Turret>().enabled);
        }

        [Theory]
        [InlineData("Catapult,piece_ballista,fuling_turret", "fuling_turret")]
        [InlineData("Catapult,piece_Ballista,Mortar", "piece_Ballista")]
        [InlineData("Catapult,Mortar", "Catapult")]
        public void BaseTurret_IsTheExactNameBeforeBallistaOrTurretBeforeTheFirstTurret(string names, string chosen)
        {
            GameWorld.StartPlugin();
            // Each case lists candidate prefabs in order: fuling_turret is picked over
            // piece_ballista, piece_Ballista in mixed case over Mortar, and with neither, the
            // first listed, Catapult; three log lines name the source, one per turret kind.
            GameWorld.LoadGame(names.Split(',').Select(name => GameWorld.BaseTurret(name)).ToArray(), GameWorld.CostItems);

            Assert.Equal(3, LogCount("cloned from '" + chosen + "'"));
        }

        [Fact]
        public void NoBaseTurret_WarnsOnce_AndRegistersNothing()
        {
            GameWorld.StartPlugin();
            // No prefabs at all are loaded, and three seconds of frames still produce the
            // missing-Ballista warning only once.
            GameWorld.LoadGame(new GameObject[0], GameWorld.CostItems);
            EngineLoop.Run(3f);

            Assert.Equal(1, LogCount("could not find a vanilla Ballista prefab"));
            Assert.Null(Prefab("TurretHarvestLumberjack"));
            Assert.Empty(GameWorld.Hammer.m_pieces);
        }

        [Fact]
        public void Listing_PutsEachTurretOnTheHammerUnderDfg_WithRealCosts()
        {
            GameWorld.StartPlugin();
            GameWorld.LoadGame();

            PieceTable hammer = GameWorld.Hammer;
            // The test gets the DFG category through the same Jotunn call and expects both the
            // Hammer's categories and the quarry piece to carry it.
            Piece.PieceCategory dfg = PieceManager.Instance.AddPieceCategory("DFG");
            Assert.Equal(HarvestTurretsPlugin.PrefabNames, hammer.m_pieces.Select(p => p.name));
            Assert.Contains(dfg, hammer.m_categories);
            // Pieces are listed in PrefabNames order, so index 1 is the quarry turret.
            Piece quarry = hammer.m_pieces[1].GetComponent<Piece>();
            Assert.Equal("Quarry Turret", quarry.m_name);
            Assert.Equal(HarvestTurretsPlugin.PieceDescriptions[1], quarry.m_description);
            Assert.Equal(dfg, quarry.m_category);
            Assert.Null(quarry.m_craftingStation);
            Assert.Equal(new[] { "30 Stone", "10 Iron", "5 Bronze" }, quarry.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name));
            // The requirement holds the ItemDrop of the item prefab registered in ObjectDB itself,
            // not a copy.
            Assert.Same(ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>(), quarry.m_resources[0].m_resItem);
        }

        [Fact]
        public void Costs_FindItemsThroughOtherPieces_AndLeaveUnknownItemsOffWithAWarning()
        {
            // The forge's Piece names Iron as a requirement, while the item list given to LoadGame
            // below lacks Iron and Bronze, so Iron can be found only through this piece and Bronze
            // nowhere.
            GameObject forge = GameWorld.Prefab("forge");
            forge.AddComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = GameWorld.Item("Iron").GetComponent<ItemDrop>() } };
            GameWorld.StartPlugin();
            GameWorld.LoadGame(new[] { GameWorld.BaseTurret() }, new[] { "Wood", "FineWood", "Stone" });

            Piece quarry = GameWorld.Hammer.m_pieces[1].GetComponent<Piece>();
            // Iron stays in the cost through the forge's requirement; Bronze is dropped and warned
            // about once.
            Assert.Equal(new[] { "30 Stone", "10 Iron" }, quarry.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name));
            Assert.Equal(1, LogCount("'Bronze' was not a real item"));
        }

        [Fact]
        public void Unlock_WaitsOnceForAWorld_ThenTeachesTheLocalPlayerEveryTurret()
        {
            GameWorld.StartPlugin();
            // Before any world is loaded, three seconds of frames log the waiting message once,
            // not once per frame.
            EngineLoop.Run(3f);
            Assert.Equal(1, LogCount("waiting for the loaded world"));

            GameWorld.LoadGame();
            Player player = GameWorld.SpawnPlayer("Astrid", Vector3.zero);
            // 1.1 seconds of frames is the time allowed for the unlock to reach the spawned
            // player.
            EngineLoop.Run(1.1f);

            Assert.All(HarvestTurretsPlugin.PieceNames, name => Assert.True(player.IsRecipeKnown(name)));
            // Exactly three available pieces means each turret was added once, with no duplicates.
            Assert.Equal(3, player.m_availablePieces.Count);
        }

        [Fact]
        public void Unlock_TeachesANewLocalPlayerAgain()
        {
            StartInWorld();
            Player other = GameWorld.SpawnPlayer("Bjorn", Vector3.zero);
            // A player spawned after the world is already running starts without the recipes, so
            // the unlock must repeat for new local players rather than run only once.
            Assert.False(other.IsRecipeKnown("Huntsman Turret"));

            EngineLoop.Run(1.1f);

            Assert.All(HarvestTurretsPlugin.PieceNames, name => Assert.True(other.IsRecipeKnown(name)));
        }
    }
}

/*
 * Scenario tests for the three placeable turrets (Lumberjack, Quarry and Huntsman), the
 * thrown-tool visual and owner-only running. Each test builds a world through PluginTest, places a
 * turret at the origin and spawns things around it. It then steps the engine loop and checks
 * health values and the log lines "acquired", "lost target" and "firing at". Config changes happen
 * either through WriteConfig before start-up or by setting plug-in entries after it.
 */
using System.Linq;
using System.Reflection;
using HarvestTurrets.Example;
using UnityEngine;
using Xunit;

namespace HarvestTurrets.Tests
{
    /// <summary>Jobs 5 to 9: the three placed turrets, the thrown tool and owner-only running.</summary>
    public class TurretJobTests : PluginTest
    {
        private static TreeBase Tree(string name, Vector3 position, float health = 100f) =>
            GameWorld.Thing<TreeBase>(name, position, "static_solid", health);

        /// <summary>
        /// Finds the thrown-tool object by name, including inactive ones. SingleOrDefault throws if
        /// more than one exists.
        /// </summary>
        private static GameObject Bolt() =>
            Resources.FindObjectsOfTypeAll<GameObject>().SingleOrDefault(go => go.name == "HarvestThrow");

        [Fact]
        public void Lumberjack_ChopsTreesAndLogsInRange_OneAfterAnother()
        {
            StartInWorld();
            GameWorld.Place("TurretHarvestLumberjack", Vector3.zero);
            TreeBase tree = Tree("Tree", new Vector3(6f, 1.5f, 6f));
            // The tree is set to need tool tier 4, yet it still falls, so the Lumberjack's default
            // shots reach at least tier 4.
            tree.m_minToolTier = 4;
            TreeLog log = GameWorld.Thing<TreeLog>("Log", new Vector3(-10f, 0.5f, 8f), "Default", 60f);
            MineRock rock = GameWorld.Thing<MineRock>("Rock", new Vector3(3f, 1.5f, -3f), "static_solid", 50f);

            EngineLoop.Run(15f);

            Assert.True(tree == null);
            Assert.True(log == null);
            // The rock is in range but is not a Lumberjack target.
            Assert.Equal(50f, rock.m_health);
        }

        [Fact]
        public void Quarry_MinesTheMineRock5OfADeposit_AndLeavesTrees()
        {
            StartInWorld();
            GameWorld.Place("TurretHarvestQuarry", Vector3.zero);
            MineRock5 deposit = GameWorld.Thing<MineRock5>("Deposit", new Vector3(5f, 1.5f, 5f), "static_solid", 240f);
            // This MineRock shares the deposit's GameObject. Only the MineRock5 may lose health.
            MineRock sameObject = deposit.gameObject.AddComponent<MineRock>();
            TreeBase tree = Tree("Tree", new Vector3(-3f, 1.5f, 3f));

            EngineLoop.Run(5f);

            // The deposit starts at 240 health, so the bound of 180 requires at least 60 damage
            // within five seconds.
            Assert.InRange(deposit.m_health, 0f, 180f);
            Assert.Equal(100f, sameObject.m_health);
            Assert.Equal(100f, tree.m_health);
        }

        [Fact]
        public void Huntsman_KillsAMovingWildAnimal_AndSparesMonstersTamedAndPlayers()
        {
            StartInWorld();
            GameWorld.Place("TurretHarvestHuntsman", Vector3.zero);
            Character deer = GameWorld.Thing<Character>("Deer", new Vector3(0f, 1.5f, 10f), "character", 150f);
            Character monster = GameWorld.Thing<Character>("Greydwarf", new Vector3(4f, 1.5f, 4f), "character", 60f);
            monster.m_faction = Character.Faction.ForestMonsters;
            Character tamed = GameWorld.Thing<Character>("Boar", new Vector3(-4f, 1.5f, 4f), "character", 60f);
            tamed.m_tamed = true;
            Player other = GameWorld.Thing<Player>("Ragnar", new Vector3(-3f, 1.5f, -3f), "character", 60f);

            // 200 steps of 0.05 s make ten simulated seconds, and the deer drifts 10 units along x
            // during them.
            for (int frame = 0; frame < 200; frame++)
            {
                deer.transform.position += new Vector3(0.05f, 0f, 0f);
                EngineLoop.Step(0.05f);
            }

            Assert.True(deer == null);
            Assert.All(new[] { monster, tamed, other }, c => Assert.Equal(60f, c.m_health));
        }

        [Fact]
        public void Huntsman_DropsACreatureThatFleesOutOfRange()
        {
            StartInWorld();
            GameWorld.Place("TurretHarvestHuntsman", Vector3.zero);
            Character deer = GameWorld.Thing<Character>("Deer", new Vector3(0f, 1.5f, 10f), "character", 150f);

            // A single step is enough to acquire the deer at 10 units.
            EngineLoop.Step(0.05f);
            Assert.Contains("acquired Deer", Log);
            // The deer is moved 60 units away at once. Its health of 150 afterwards shows that no
            // hit landed before it left.
            deer.transform.position = new Vector3(0f, 1.5f, 60f);
            EngineLoop.Run(5f);

            Assert.Contains("lost target Deer", Log);
            Assert.Equal(150f, deer.m_health);
        }

        [Fact]
        public void Huntsman_FollowsItsOptions_AndNeverTakesTheDeadOrThePlayersFaction()
        {
            StartInWorld();
            // Animals are turned off while monsters and tamed creatures are turned on. Only the
            // tamed mountain-monster wolf fits these options.
            HarvestTurretsPlugin.HuntTargetAnimals.Value = false;
            HarvestTurretsPlugin.HuntTargetMonsters.Value = true;
            HarvestTurretsPlugin.HuntTargetTamed.Value = true;
            GameWorld.Place("TurretHarvestHuntsman", Vector3.zero);
            // The corpse has zero health, so it is never acquired, even though the Undead faction
            // counts as monsters here.
            Character corpse = GameWorld.Thing<Character>("Corpse", new Vector3(0f, 1.5f, 2f), "character", 0f);
            corpse.m_faction = Character.Faction.Undead;
            Character ally = GameWorld.Thing<Character>("Ally", new Vector3(0f, 1.5f, 3f), "character", 60f);
            ally.m_faction = Character.Faction.Players;
            Character deer = GameWorld.Thing<Character>("Deer", new Vector3(0f, 1.5f, 4f), "character", 60f);
            Character wolf = GameWorld.Thing<Character>("Wolf", new Vector3(0f, 1.5f, 6f), "character", 300f);
            wolf.m_faction = Character.Faction.MountainMonsters;
            wolf.m_tamed = true;

            EngineLoop.Run(5f);

            // The wolf drops from 300 to at most 210, so it took at least 90 damage.
            Assert.InRange(wolf.m_health, 0f, 210f);
            Assert.Equal(60f, ally.m_health);
            // The deer is the wild animal excluded by the options.
            Assert.Equal(60f, deer.m_health);
            Assert.DoesNotContain("acquired Corpse", Log);
        }

        [Fact]
        public void Targets_NearestValidInRange_DroppedWhenInactiveOrColliderOff()
        {
            StartInWorld();
            GameWorld.Place("TurretHarvestLumberjack", Vector3.zero);
            // Removing the ZNetView makes this tree invalid as a target, even though it is the
            // closest one.
            TreeBase noView = Tree("NoView", new Vector3(0f, 1.5f, 3f));
            Object.Destroy(noView.GetComponent<ZNetView>());
            TreeBase outOfRange = Tree("OutOfRange", new Vector3(0f, 1.5f, 45f));
            // Near and Far get 1000 health so that they outlast the three seconds of shooting.
            TreeBase far = Tree("Far", new Vector3(0f, 1.5f, 20f), 1000f);
            TreeBase near = Tree("Near", new Vector3(0f, 1.5f, 6f), 1000f);

            EngineLoop.Run(1f);
            // Deactivating the current target must drop it. The next nearest tree, Far, is then
            // acquired.
            near.gameObject.SetActive(false);
            EngineLoop.Run(1f);
            // Disabling the collider drops Far as well, which leaves nothing valid in range.
            far.GetComponent<Collider>().enabled = false;
            EngineLoop.Run(1f);

            string log = Log;
            Assert.True(log.IndexOf("acquired Near") < log.IndexOf("lost target Near"));
            Assert.True(log.IndexOf("lost target Near") < log.IndexOf("acquired Far"));
            Assert.Contains("lost target Far", log);
            Assert.DoesNotContain("acquired NoView", log);
            Assert.DoesNotContain("acquired OutOfRange", log);
        }

        [Fact]
        public void Aiming_ATargetBehindIsFiredAtOnlyOnceTheBodyHasTurned()
        {
            StartInWorld();
            GameWorld.Place("TurretHarvestLumberjack", Vector3.zero);
            Tree("Behind", new Vector3(1f, 1.5f, -10f));

            // After 1.5 s the body is still turning towards a target almost directly behind it, so
            // no shot is logged. The shot comes before 3 s.
            EngineLoop.Run(1.5f);
            Assert.DoesNotContain("firing at", Log);
            EngineLoop.Run(1.5f);
            Assert.Contains("firing at Behind", Log);
        }

        [Fact]
        public void Shots_OneInFlightAtATime_TheNextOnlyAfterTheAttackInterval()
        {
            WriteConfig("[Lumberjack]\nAttackInterval = 3\n");
            StartInWorld();
            GameWorld.Place("TurretHarvestLumberjack", Vector3.zero);
            TreeBase tree = Tree("Tree", new Vector3(0f, 1.5f, 8f), 1000f);

            // With AttackInterval set to 3, a run of 4.3 s contains one shot, and the tree's drop
            // from 1000 to 940 shows a hit of 60. After 0.7 s more, at 5 s, the second shot has
            // fired.
            EngineLoop.Run(4.3f);
            Assert.Equal(1, LogCount("firing at"));
            Assert.Equal(940f, tree.m_health);
            EngineLoop.Run(0.7f);
            Assert.Equal(2, LogCount("firing at"));
        }

        [Fact]
        public void Shots_CarryAToolTierOfAtMostSix()
        {
            // ToolTier 9 is requested, yet the tree needing tier 7 takes no damage while being
            // fired at, so the tier applied stays at 6 or below.
            WriteConfig("[Lumberjack]\nToolTier = 9\n");
            StartInWorld();
            GameWorld.Place("TurretHarvestLumberjack", Vector3.zero);
            TreeBase tree = Tree("Tree", new Vector3(0f, 1.5f, 8f));
            tree.m_minToolTier = 7;

            EngineLoop.Run(5f);

            Assert.Contains("firing at Tree", Log);
            Assert.Equal(100f, tree.m_health);
        }

        [Fact]
        public void OverlapBuffer_GrowsPast512_AndWarnsOnceWhenFullAt2048()
        {
            // These statics persist across tests, so the test sets the buffer back to 512 slots
            // and clears the warning flag before it starts.
            typeof(HarvestTurret).GetField("s_hits", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new Collider[512]);
            typeof(HarvestTurret).GetField("s_loggedSaturated", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            StartInWorld();
            GameWorld.Place("TurretHarvestLumberjack", Vector3.zero);
            void AddRubble(int count)
            {
                for (int i = 0; i < count; i++)
                {
                    // x runs from 0 to 19 at z = 15, all within the turret's scan reach.
                    new GameObject("Rubble").AddComponent<BoxCollider>().transform.position = new Vector3(i % 20, 0.5f, 15f);
                }
            }
            // With 600 rubble colliders plus the tree, more than 512 colliders overlap. The tree
            // is acquired only if the buffer grew.
            AddRubble(600);
            TreeBase tree = Tree("Beyond512", new Vector3(0f, 1.5f, 10f));

            EngineLoop.Run(0.5f);
            Assert.Contains("acquired Beyond512", Log);

            Object.Destroy(tree.gameObject);
            // With 2100 colliders the count exceeds 2048. Across five seconds of repeated scans,
            // the warning is expected exactly once.
            AddRubble(1500);
            EngineLoop.Run(5f);
            Assert.Equal(1, LogCount("stayed full at 2048"));
        }

        [Fact]
        public void ThrownTool_IsAVisualOnlyCopyOfTheFirstToolFittedTo1_7m_AndGoesWithTheTurret()
        {
            StartInWorld();
            GameObject turret = GameWorld.Place("TurretHarvestLumberjack", Vector3.zero);
            Tree("Tree", new Vector3(0f, 1.5f, 8f), 1000f);

            // Right after the first step the copy already exists, hidden and unparented.
            EngineLoop.Step(0.05f);
            GameObject bolt = Bolt();
            Assert.Contains("projectile is AxeBronze", Log);
            Assert.False(bolt.activeSelf);
            Assert.Null(bolt.transform.parent);
            // Behaviours, colliders, rigidbodies and LOD groups are all stripped, and the item is
            // not added to the networked object list, so the copy is only something to look at.
            Assert.Empty(bolt.GetComponentsInChildren<MonoBehaviour>(true));
            Assert.Empty(bolt.GetComponentsInChildren<Collider>(true));
            Assert.Empty(bolt.GetComponentsInChildren<Rigidbody>(true));
            Assert.Empty(bolt.GetComponentsInChildren<LODGroup>(true));
            Assert.DoesNotContain(ZNetScene.instance.m_networkedObjects, name => name.StartsWith("AxeBronze"));
            Assert.Equal(Vector3.one * 1.7f, bolt.transform.localScale);

            // By 0.6 s the tool is shown in flight, more than 1 m above the turret base.
            EngineLoop.Run(0.6f);
            Assert.True(bolt.activeSelf);
            Assert.True(bolt.transform.position.y > turret.transform.position.y + 1f);
            // The test expects the bolt to be gone together with its turret.
            Object.Destroy(turret);
            Assert.True(bolt == null);
        }

        [Fact]
        public void ThrownTool_IsACubeWithNoToolItem()
        {
            GameWorld.StartPlugin();
            // The game is loaded with only the base turret and the cost items, so there is no tool
            // to copy and a box is used instead.
            GameWorld.LoadGame(new[] { GameWorld.BaseTurret() }, GameWorld.CostItems);
            GameWorld.Place("TurretHarvestQuarry", Vector3.zero);

            EngineLoop.Step(0.05f);

            GameObject bolt = Bolt();
            Assert.NotNull(bolt.GetComponent<MeshRenderer>());
            Assert.Null(bolt.GetComponent<Collider>());
            // The box is stretched into a flat, long shape of 0.35 by 0.12 by 1.4.
            Assert.Equal(new Vector3(0.35f, 0.12f, 1.4f), bolt.transform.localScale);
        }

        [Fact]
        public void ShowProjectileOff_ThrowsNothingVisible_ButStillDamages()
        {
            WriteConfig("[General]\nShowProjectile = false\n");
            StartInWorld();
            GameWorld.Place("TurretHarvestLumberjack", Vector3.zero);
            TreeBase tree = Tree("Tree", new Vector3(0f, 1.5f, 8f));

            EngineLoop.Run(3f);

            Assert.Null(Bolt());
            // Two hits in three seconds take the tree from 100 to 40 with no visible projectile.
            Assert.Equal(40f, tree.m_health);
        }

        [Fact]
        public void EnabledOff_PlacedTurretsDoNothing()
        {
            StartInWorld();
            GameWorld.Place("TurretHarvestLumberjack", Vector3.zero);
            TreeBase tree = Tree("Tree", new Vector3(0f, 1.5f, 8f));
            // Enabled is switched off after the turret is placed, so the turret checks it while
            // running and not only when placed.
            HarvestTurretsPlugin.Enabled.Value = false;

            EngineLoop.Run(5f);

            Assert.Equal(100f, tree.m_health);
            Assert.DoesNotContain("acquired", Log);
        }

        [Fact]
        public void NotOwner_NeitherScansNorFires_OnlySwaysIdly()
        {
            StartInWorld();
            GameObject turret = GameWorld.Place("TurretHarvestLumberjack", Vector3.zero);
            // As a non-owner the turret skips scanning and firing.
            turret.GetComponent<ZNetView>().SetLocalOwner(false);
            TreeBase tree = Tree("Tree", new Vector3(0f, 1.5f, 8f));

            EngineLoop.Run(5f);

            Assert.Equal(100f, tree.m_health);
            Assert.DoesNotContain("acquired", Log);
            Transform body = turret.GetComponent<Turret>().m_turretBody.transform;
            // The idle sway is a yaw of 20 degrees times sin(0.35 * time). At time 0 it gives 0
            // degrees, and at time about 4.49 (where the sine reaches 1) it gives 20 degrees. The
            // body must match it within 0.01 degrees.
            Quaternion sway = Quaternion.Euler(0f, Mathf.Sin(Time.time * 0.35f) * 20f, 0f);
            Assert.True(Quaternion.Angle(sway, body.localRotation) < 0.01f);
        }
    }
}

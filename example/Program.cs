// The example host: starts the plug-in the way BepInEx, Jotunn and the game do, places one turret
// of each kind among things to harvest, and prints what happens.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace HarvestTurrets.Example
{
    public static class Program
    {
        public static void Main()
        {
            // Printed before the plug-in starts, so the log shows the folder the stub config files
            // use; Paths.ConfigPath is settable, and a host could point it elsewhere first.
            Console.WriteLine("== BepInEx loads the plug-in (config: " + BepInEx.Paths.ConfigPath + ")");
            GameWorld.StartPlugin();
            // Run(2f) steps in frames of 0.05 s while the time passed stays below 2 - 0.0001 s.
            // That gives 40 Update and LateUpdate rounds.
            EngineLoop.Run(2f);

            Console.WriteLine("== The game loads its prefabs and a player joins");
            // Builds the scene, the item database with the cost and tool items, and the
            // "_HammerPieceTable" object. Then it raises PrefabManager's event before
            // PieceManager's, in the order the game would.
            GameWorld.LoadGame();
            // SpawnPlayer sets this player as Player.m_localPlayer and gives them the Hammer
            // table.
            Player player = GameWorld.SpawnPlayer("Astrid", new Vector3(0f, 1.5f, -100f));
            EngineLoop.Run(3f);

            // "DFG" is not a built-in category name, so AddPieceCategory hands back the id kept
            // for that name. If it is the first new name, that id is Max + 0 = 5. Calling it again
            // here returns that same id and creates no new one.
            Piece.PieceCategory dfg = PieceManager.Instance.AddPieceCategory("DFG");
            PieceTable hammer = GameWorld.Hammer;
            Console.WriteLine($"== Hammer tab DFG (category {(int)dfg}, shown: {hammer.m_categories.Contains(dfg)})");
            foreach (Piece piece in hammer.m_pieces.Select(p => p.GetComponent<Piece>()).Where(p => p.m_category == dfg))
            {
                string costs = string.Join(", ", piece.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name));
                Console.WriteLine($"  {piece.m_name}: {piece.m_description} Costs: {costs}. " +
                                  $"Known: {player.IsRecipeKnown(piece.m_name)}, placeable: {player.m_availablePieces.Contains(piece)}");
            }

            Console.WriteLine("== One turret of each kind is placed");
            // The three turrets stand 200 units apart on x, and each group of things below is
            // placed near one of them. FarPine sits 70 units from the first turret.
            GameWorld.Place("TurretHarvestLumberjack", new Vector3(0f, 0f, 0f));
            GameWorld.Place("TurretHarvestQuarry", new Vector3(200f, 0f, 0f));
            GameWorld.Place("TurretHarvestHuntsman", new Vector3(400f, 0f, 0f));
            var things = new List<MonoBehaviour>
            {
                GameWorld.Thing<TreeBase>("Beech", new Vector3(8f, 1.5f, 3f), "static_solid", 120f),
                GameWorld.Thing<TreeBase>("Oak", new Vector3(-12f, 1.5f, 5f), "static_solid", 200f),
                GameWorld.Thing<TreeLog>("BeechLog", new Vector3(5f, 0.5f, -6f), "Default", 60f),
                GameWorld.Thing<TreeBase>("FarPine", new Vector3(70f, 1.5f, 0f), "static_solid", 100f),
                GameWorld.Thing<MineRock5>("CopperDeposit", new Vector3(206f, 1.5f, 4f), "static_solid", 240f),
                GameWorld.Thing<MineRock>("Boulder", new Vector3(194f, 1.5f, -5f), "static_solid", 120f),
                GameWorld.Thing<Character>("Deer", new Vector3(410f, 1.5f, 0f), "character", 80f),
                GameWorld.Thing<Character>("Greydwarf", new Vector3(395f, 1.5f, 6f), "character", 60f),
                GameWorld.Thing<Character>("TamedBoar", new Vector3(404f, 1.5f, -8f), "character", 100f),
                GameWorld.Thing<Player>("Ragnar", new Vector3(398f, 1.5f, -3f), "character", 100f),
            };
            ((Character)things[6]).m_faction = Character.Faction.AnimalsVeg;
            ((Character)things[7]).m_faction = Character.Faction.ForestMonsters;
            ((Character)things[8]).m_tamed = true;
            ((Character)things[9]).m_faction = Character.Faction.Players;
            ((MineRock5)things[4]).m_minToolTier = 2;

            // Takes a snapshot of each thing's health so the loop can print only the changes. In
            // the stub, CopperDeposit at index 4 now ignores any hit whose tool tier is below 2.
            var health = things.ToDictionary(t => t, Health);
            // 1200 frames of 0.05 s each make 60 seconds of game time.
            for (int frame = 0; frame < 1200; frame++)
            {
                // At 0.05 units per frame, the deer moves 60 units along z over the run.
                things[6].transform.position += new Vector3(0f, 0f, 0.05f); // the deer walks away
                EngineLoop.Step(0.05f);
                // A thing is reported when its health differs from the snapshot. A destroyed thing
                // counts as 0 because Health checks for null first.
                foreach (MonoBehaviour thing in things.Where(t => health[t] != Health(t)).ToList())
                {
                    Console.WriteLine($"  t={Time.time:0.00}s {thing.name} hit: health {health[thing]} -> " +
                                      (thing == null ? "destroyed" : Health(thing).ToString()));
                    // Updating the snapshot means each change prints once, and a destroyed thing
                    // is stored as 0 so it is not reported again.
                    health[thing] = Health(thing);
                }
            }

            Console.WriteLine("== After a minute");
            foreach (MonoBehaviour thing in things)
            {
                Console.WriteLine($"  {thing.name}: " + (thing == null ? "destroyed" : "health " + Health(thing)));
            }
        }

        /// <summary>
        /// Every thing in the list that is not a Character is a tree, log or rock, so the cast to
        /// HarvestableStandIn holds for all of them.
        /// </summary>
        private static float Health(MonoBehaviour thing) =>
            thing == null ? 0f : thing is Character c ? c.m_health : ((HarvestableStandIn)thing).m_health;
    }
}

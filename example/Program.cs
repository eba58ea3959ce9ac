/*
 * Runs a scripted scenario against the mod's buildings and prints what each step produces. Main
 * first finds the project folder, loads the defs, and builds one map. After that, every step
 * changes that map or its pawns and then advances the shared Find.TickManager through Tick. The
 * helper methods only read the map and the mod's insect registry to print counts, jobs and inspect
 * texts. LoadAll has to run before any DefDatabase lookup, because the defs only exist after it.
 */
using System;
using System.IO;
using System.Linq;
using AutoInsectHiveMod;
using RimWorld;
using Verse;

namespace Example
{
    /// <summary>
    /// Does the game's part, which is not here: loads the defs and the mods, makes a map, places
    /// one building of each mod, ticks the game and uses the buildings, printing each step.
    /// </summary>
    public static class Program
    {
        private static readonly string[] Buildings = { "BELVELIO_AutoInsectHive", "BELVELIO_FriendlyInsectHive", "BELVELIO_TwistedObelisk" };

        public static void Main()
        {
            string folder = AppContext.BaseDirectory;
            // Walks up from the output folder until a folder holds a "stubs" subfolder.
            // BaseDirectory ends in a separator, so the first step only trims it: "/a/bin/"
            // becomes "/a/bin". If no folder up to the root matches, GetDirectoryName returns null
            // and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
            {
                folder = Path.GetDirectoryName(folder);
            }

            Step("Load the host's defs and the mods, run their start-up code");
            // Each subfolder of src is loaded as one mod.
            LoadedModManager.LoadAll(Path.Combine(folder, "src"));

            Step("Make a 40 by 40 map: cells x = 0..2 are fogged, cells x = 13, z = 10..25 are impassable");
            Map map = new Map(40);
            // Three columns of 40 cells, 120 in all, are fogged. The wall below is 16 cells, z =
            // 10 to 25 at x = 13.
            map.fogged.UnionWith(map.AllCells.Where(c => c.x <= 2));
            map.impassable.UnionWith(map.AllCells.Where(c => c.x == 13 && c.z >= 10 && c.z <= 25));
            ThingWithComps[] buildings = new ThingWithComps[Buildings.Length];
            for (int i = 0; i < Buildings.Length; i++)
            {
                // The buildings go down a diagonal: i = 0 gives (5, 0, 8), i = 1 gives (16, 0, 19)
                // and i = 2 gives (27, 0, 30). The cast throws if a def's thingClass does not make
                // a ThingWithComps.
                buildings[i] = (ThingWithComps)GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(Buildings[i])), new IntVec3(5 + 11 * i, 0, 8 + 11 * i), map);
                Console.WriteLine("Placed " + buildings[i] + " at " + buildings[i].Position);
            }

            Step("Tick one spawn interval: each building spawns its first pawn");
            Tick(2500);
            // Index 0 is the first name in Buildings. The variable is set again after the reload,
            // because LoadThing makes a new object.
            ThingWithComps hive = buildings[0];
            PrintPawns(map);

            Step("A hostile pawn enters and hurts the auto hive; the next attack check sends the hive's insects at it");
            // The faction is built with hostileToPlayer set to true, so it counts as hostile to
            // the player's faction.
            Pawn raider = (Pawn)GenSpawn.Spawn(PawnGenerator.GeneratePawn(new PawnGenerationRequest(DefDatabase<PawnKindDef>.GetNamed("Megaspider"), new Faction("Pirates", true))), new IntVec3(20, 0, 5), map);
            Console.WriteLine("raider: " + raider.kindDef.defName + " " + raider + " of " + raider.Faction.Name + " at " + raider.Position);
            hive.TakeDamage(new DamageInfo(10f, raider));
            // Only the first line of the inspect text is printed.
            Console.WriteLine(hive.GetInspectString().Split('\n')[0]);
            Tick(250);
            PrintJobs(map);

            Step("Press every button of every building");
            foreach (ThingWithComps building in buildings)
            {
                // OfType skips every gizmo that is not a Command_Action.
                foreach (Command_Action command in building.GetGizmos().OfType<Command_Action>())
                {
                    Console.WriteLine(building + ": " + command.defaultLabel);
                    command.action();
                }
            }

            PrintPawns(map);

            Step("Tick 120000 ticks: two jelly intervals, 48 spawn intervals, the caps hold");
            Tick(120000);
            PrintPawns(map);
            PrintInspectTexts(buildings);

            Step("The hive's insects get hungry and tired; the next need check fills them again");
            Pawn[] insects = HiveInsects(map);
            foreach (Pawn insect in insects)
            {
                // The stub Need clamps CurLevel to 0..1. Both the food and rest lookups give null
                // for a pawn without that need, and the assignment would then throw.
                insect.needs.food.CurLevel = 0.1f;
                insect.needs.TryGetNeed(NeedDefOf.Rest).CurLevel = 0.1f;
            }

            Tick(500);
            Console.WriteLine("lowest food: " + insects.Min(p => p.needs.food.CurLevel) + ", lowest rest: " + insects.Min(p => p.needs.TryGetNeed(NeedDefOf.Rest).CurLevel));

            Step("Save each building, destroy it, load it into a new building and tick again");
            for (int i = 0; i < buildings.Length; i++)
            {
                // Destroy and then LoadThing replace each array slot, so every later step works on
                // the reloaded buildings.
                string saved = Scribe.SaveThing(buildings[i]);
                Console.WriteLine(saved);
                buildings[i].Destroy();
                // LoadThing respawns the building at the saved x and z with respawningAfterLoad
                // set.
                buildings[i] = (ThingWithComps)Scribe.LoadThing(saved, map);
            }

            Tick(2500);
            PrintInspectTexts(buildings);

            Step("The auto hive is taken off the map for 2500 ticks: its timers wait");
            hive = buildings[0];
            string before = hive.GetInspectString();
            hive.DeSpawn();
            Tick(2500);
            GenSpawn.Spawn(hive, new IntVec3(5, 0, 8), map);
            // The whole inspect text, every line of it, is compared at the same cell (5, 0, 8).
            Console.WriteLine("inspect text unchanged: " + (hive.GetInspectString() == before));

            Step("One hive insect and one colonist die: only the colonist's death sends a notice");
            Pawn colonist = (Pawn)GenSpawn.Spawn(PawnGenerator.GeneratePawn(new PawnGenerationRequest(DefDatabase<PawnKindDef>.GetNamed("Colonist"), Faction.OfPlayer)), new IntVec3(20, 0, 20), map);
            // First throws if no live hive insect is left.
            HiveInsects(map).First().Kill();
            colonist.Kill();

            Step("With no InsectJelly def, the jelly button logs its warning");
            ThingDef jelly = DefDatabase<ThingDef>.GetNamed("InsectJelly");
            // GetNamed would now throw for InsectJelly. The def is added back once the action has
            // run. This step relies on the last Command_Action being the jelly button.
            DefDatabase<ThingDef>.Remove(jelly);
            hive.GetGizmos().OfType<Command_Action>().Last().action();
            DefDatabase<ThingDef>.Add(jelly);

            Step("An auto hive with an empty kind list logs its warning when it would spawn");
            // Reusing the hive's thingClass builds the same building class. Its spawner comp keeps
            // its default properties.
            ThingDef emptyHive = new ThingDef { defName = "EmptyHive", thingClass = hive.def.thingClass, tickerType = TickerType.Normal };
            emptyHive.comps.Add(new CompProperties_AutoInsectHiveSpawner());
            GenSpawn.Spawn(ThingMaker.MakeThing(emptyHive), new IntVec3(30, 0, 5), map);
            Tick(2500);
        }

        private static void Step(string text)
        {
            Console.WriteLine();
            Console.WriteLine("== " + text);
        }

        private static void Tick(int ticks)
        {
            for (int i = 0; i < ticks; i++)
            {
                // Every tick goes through the one shared TickManager, so the game time keeps
                // adding up across steps.
                Find.TickManager.DoSingleTick();
            }
        }

        private static Pawn[] HiveInsects(Map map)
        {
            // Dead pawns are left out even if they are still listed among the map's things.
            return map.things.OfType<Pawn>().Where(p => !p.Dead && BELVELIO_HiveInsectRegistry.IsRegistered(p)).ToArray();
        }

        private static void PrintPawns(Map map)
        {
            Pawn[] pawns = map.things.OfType<Pawn>().Where(p => !p.Dead).ToArray();
            Pawn[] insects = HiveInsects(map);
            // A pawn counts as misplaced when its cell is out of bounds, impassable, or fogged.
            Console.WriteLine("pawns: " + pawns.Length + ", of them hive insects: " + insects.Length +
                ", with combat power " + insects.Sum(p => p.kindDef.combatPower) +
                ", with no needs: " + pawns.Count(p => !p.needs.AllNeeds.Any()) +
                ", in a mental state: " + pawns.Count(p => p.mindState.mentalStateHandler.CurStateName != null) +
                ", on fogged or impassable cells: " + pawns.Count(p => !p.Position.Standable(map) || p.Position.Fogged(map)));
            // The jelly list is empty when no InsectJelly thing is on the map.
            Console.WriteLine("insect jelly: " + string.Join(", ", map.things.Where(t => t.def.defName == "InsectJelly").Select(t => t.stackCount + " at " + t.Position)));
        }

        private static void PrintJobs(Map map)
        {
            foreach (Pawn insect in HiveInsects(map))
            {
                // A pawn with no job prints empty text in place of the job and target.
                Console.WriteLine(insect.kindDef.defName + " " + insect + ": " + insect.CurJob?.def.defName + " " + insect.CurJob?.targetA.Thing);
            }
        }

        private static void PrintInspectTexts(ThingWithComps[] buildings)
        {
            foreach (ThingWithComps building in buildings)
            {
                Console.WriteLine(building + ":\n" + building.GetInspectString());
            }
        }
    }
}

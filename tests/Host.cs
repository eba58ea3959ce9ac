/*
 * Gives the tests their shared setup. The static constructor loads the mod defs once, NewMap
 * resets the game for each test, and the other helpers place buildings, advance ticks, press
 * buttons and make pawns. The game, the defs and the log are all static, so tests must run one at
 * a time.
 */
using System;
using System.IO;
using System.Linq;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Does the game's part for the tests: loads the mods once, and gives each test a new game
    /// with one 30 by 30 map.
    /// </summary>
    public static class Host
    {
        public const string AutoHive = "BELVELIO_AutoInsectHive";
        public const string FriendlyHive = "BELVELIO_FriendlyInsectHive";
        public const string Obelisk = "BELVELIO_TwistedObelisk";
        public static readonly IntVec3 Center = new IntVec3(15, 0, 15);

        static Host()
        {
            string folder = AppContext.BaseDirectory;
            // Walks up from the test output folder to the first folder that holds stubs, then
            // loads the mods from that folder's src.
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
            {
                folder = Path.GetDirectoryName(folder);
            }

            LoadedModManager.LoadAll(Path.Combine(folder, "src"));
        }

        public static Map NewMap()
        {
            // A new Game resets the tick count and the map list.
            Current.Game = new Game();
            return new Map(30);
        }

        public static ThingWithComps Place(string defName, Map map)
        {
            return (ThingWithComps)GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(defName)), Center, map);
        }

        /// <summary>A building like defName's whose comp settings are props.</summary>
        public static ThingWithComps Place(string defName, Map map, CompProperties props)
        {
            ThingDef def = DefDatabase<ThingDef>.GetNamed(defName);
            // Only these three fields are copied, so the def's own comps are dropped and props is
            // the only comp left.
            ThingDef changed = new ThingDef { defName = defName, thingClass = def.thingClass, tickerType = def.tickerType };
            changed.comps.Add(props);
            return (ThingWithComps)GenSpawn.Spawn(ThingMaker.MakeThing(changed), Center, map);
        }

        public static void Tick(int ticks)
        {
            for (int i = 0; i < ticks; i++)
            {
                Find.TickManager.DoSingleTick();
            }
        }

        public static void Press(ThingWithComps building, string label)
        {
            // Single throws unless exactly one button has the label.
            building.GetGizmos().OfType<Command_Action>().Single(c => c.defaultLabel == label).action();
        }

        public static Pawn[] Pawns(Map map, string kind = null)
        {
            // A null kind returns every pawn.
            return map.things.OfType<Pawn>().Where(p => kind == null || p.kindDef.defName == kind).ToArray();
        }

        public static Pawn MakePawn(string kind, RimWorld.Faction faction, Map map, IntVec3 cell)
        {
            return (Pawn)GenSpawn.Spawn(PawnGenerator.GeneratePawn(new PawnGenerationRequest(kind: DefDatabase<PawnKindDef>.GetNamed(kind), faction: faction)), cell, map);
        }
    }
}

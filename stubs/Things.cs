/*
 * Stand-in for the game: things and their comps, making, spawning and placing them, damage, the
 * game's tick and the log. Only things whose def has tickerType Normal are ticked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse
{
    public class Thing
    {
        private static int nextThingID = 1;

        public int thingIDNumber = nextThingID++;
        public ThingDef def;
        public IntVec3 Position;
        public int stackCount = 1;
        protected Faction factionInt;
        private Map mapInt;
        private bool destroyed;

        public Map Map => mapInt;

        public bool Spawned => mapInt != null;

        public bool Destroyed => destroyed;

        public Faction Faction => factionInt;

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            mapInt = map;
            map.things.Add(this);
        }

        public void DeSpawn()
        {
            mapInt.things.Remove(this);
            mapInt = null;
        }

        public void Destroy()
        {
            if (Spawned)
            {
                DeSpawn();
            }

            destroyed = true;
        }

        /// <summary>
        /// Unlike the game, where damage lowers hit points and can destroy the thing, this stub
        /// only passes the full amount on to PostApplyDamage, and does nothing once the thing is
        /// destroyed.
        /// </summary>
        public void TakeDamage(DamageInfo dinfo)
        {
            if (!destroyed)
            {
                PostApplyDamage(dinfo, dinfo.Amount);
            }
        }

        protected virtual void PostApplyDamage(DamageInfo dinfo, float totalDamageDealt)
        {
        }

        public virtual void Tick()
        {
        }

        public virtual void ExposeData()
        {
        }

        public override string ToString()
        {
            return def.defName + thingIDNumber;
        }
    }

    public class ThingWithComps : Thing
    {
        public readonly List<ThingComp> comps = new List<ThingComp>();

        public void InitializeComps()
        {
            foreach (CompProperties props in def.comps)
            {
                ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comps.Add(comp);
            }
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            comps.ForEach(c => c.PostSpawnSetup(respawningAfterLoad));
        }

        public override void Tick()
        {
            comps.ForEach(c => c.CompTick());
        }

        public override void ExposeData()
        {
            comps.ForEach(c => c.PostExposeData());
        }

        protected override void PostApplyDamage(DamageInfo dinfo, float totalDamageDealt)
        {
            comps.ForEach(c => c.PostPostApplyDamage(dinfo, totalDamageDealt));
        }

        public string GetInspectString()
        {
            return string.Join("\n", comps.Select(c => c.CompInspectStringExtra()).Where(s => s != null));
        }

        public IEnumerable<Gizmo> GetGizmos()
        {
            return comps.SelectMany(c => c.CompGetGizmosExtra());
        }
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void PostSpawnSetup(bool respawningAfterLoad)
        {
        }

        public virtual void CompTick()
        {
        }

        public virtual void PostPostApplyDamage(DamageInfo dinfo, float totalDamageDealt)
        {
        }

        public virtual void PostExposeData()
        {
        }

        public virtual string CompInspectStringExtra()
        {
            return null;
        }

        public virtual IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            return Enumerable.Empty<Gizmo>();
        }
    }

    public struct DamageInfo
    {
        public DamageInfo(float amount, Thing instigator = null)
        {
            Amount = amount;
            Instigator = instigator;
        }

        public float Amount { get; }

        public Thing Instigator { get; }
    }

    public static class ThingMaker
    {
        /// <summary>
        /// This stub ignores stuff, unlike the game, which makes the thing out of the stuff it is
        /// given.
        /// </summary>
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            (thing as ThingWithComps)?.InitializeComps();
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, bool respawningAfterLoad = false)
        {
            newThing.Position = loc;
            newThing.SpawnSetup(map, respawningAfterLoad);
            return newThing;
        }
    }

    public enum ThingPlaceMode
    {
        Near
    }

    public static class GenPlace
    {
        /// <summary>
        /// Near: the standable cell closest to center that holds nothing but pawns.
        /// </summary>
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode)
        {
            foreach (IntVec3 cell in map.AllCells.OrderBy(c => c.DistanceTo(center)))
            {
                if (cell.Standable(map) && map.things.All(t => t.Position != cell || t is Pawn))
                {
                    GenSpawn.Spawn(thing, cell, map);
                    return true;
                }
            }

            return false;
        }
    }

    public class Game
    {
        public readonly TickManager tickManager = new TickManager();
        public readonly List<Map> Maps = new List<Map>();
    }

    public static class Current
    {
        public static Game Game = new Game();
    }

    public static class Find
    {
        public static TickManager TickManager => Current.Game.tickManager;

        public static List<Map> Maps => Current.Game.Maps;
    }

    public class TickManager
    {
        public int TicksGame { get; private set; }

        public void DoSingleTick()
        {
            TicksGame++;

            foreach (Map map in Find.Maps)
            {
                foreach (Thing thing in map.things.ToList())
                {
                    if (thing.Spawned && thing.def.tickerType == TickerType.Normal)
                    {
                        thing.Tick();
                    }
                }
            }
        }
    }

    public static class Log
    {
        public static readonly List<string> Lines = new List<string>();

        public static void Message(string text)
        {
            Lines.Add(text);
            Console.WriteLine(text);
        }

        public static void Warning(string text)
        {
            Message("Warning: " + text);
        }
    }
}

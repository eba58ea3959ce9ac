/*
 * Stand-in for the game: a square map with its things, fogged and impassable cells, cells, random
 * cell search, and the nearest reachable thing, reached by a flood fill over standable cells.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Verse
{
    public class Map
    {
        public readonly int Size;
        public readonly int Tile;
        public readonly List<Thing> things = new List<Thing>();
        public readonly HashSet<IntVec3> fogged = new HashSet<IntVec3>();
        public readonly HashSet<IntVec3> impassable = new HashSet<IntVec3>();

        public Map(int size, int tile = 0)
        {
            Size = size;
            Tile = tile;
            Find.Maps.Add(this);
        }

        public IEnumerable<IntVec3> AllCells
        {
            get
            {
                for (int x = 0; x < Size; x++)
                {
                    for (int z = 0; z < Size; z++)
                    {
                        yield return new IntVec3(x, 0, z);
                    }
                }
            }
        }
    }

    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x;
        public int y;
        public int z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public bool InBounds(Map map)
        {
            return x >= 0 && z >= 0 && x < map.Size && z < map.Size;
        }

        /// <summary>
        /// Only bounds and the impassable set count here; the game's check also looks at the path
        /// grid and at any building on the cell.
        /// </summary>
        public bool Standable(Map map)
        {
            return InBounds(map) && !map.impassable.Contains(this);
        }

        public bool Fogged(Map map)
        {
            return map.fogged.Contains(this);
        }

        public Vector3 ToVector3Shifted()
        {
            return new Vector3(x + 0.5f, y, z + 0.5f);
        }

        public float DistanceTo(IntVec3 other)
        {
            return (float)Math.Sqrt((x - other.x) * (x - other.x) + (z - other.z) * (z - other.z));
        }

        public bool Equals(IntVec3 other)
        {
            return x == other.x && y == other.y && z == other.z;
        }

        public override bool Equals(object obj)
        {
            return obj is IntVec3 other && Equals(other);
        }

        public override int GetHashCode()
        {
            return (x * 397 ^ y) * 397 ^ z;
        }

        public static bool operator ==(IntVec3 a, IntVec3 b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(IntVec3 a, IntVec3 b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            return "(" + x + ", " + y + ", " + z + ")";
        }
    }

    public static class GenCollection
    {
        /// <summary>
        /// Uses an unseeded System.Random, so picks differ from run to run, unlike the game's
        /// seeded Rand.
        /// </summary>
        private static readonly System.Random random = new System.Random();

        public static T RandomElement<T>(this IList<T> list)
        {
            return list[random.Next(list.Count)];
        }
    }

    public static class CellFinder
    {
        /// <summary>
        /// A random in-bounds cell within squareRadius of root (a square) that passes the
        /// validator; false when there is none.
        /// </summary>
        public static bool TryFindRandomCellNear(IntVec3 root, Map map, int squareRadius, Predicate<IntVec3> validator, out IntVec3 result)
        {
            List<IntVec3> cells = new List<IntVec3>();

            for (int dx = -squareRadius; dx <= squareRadius; dx++)
            {
                for (int dz = -squareRadius; dz <= squareRadius; dz++)
                {
                    IntVec3 cell = new IntVec3(root.x + dx, 0, root.z + dz);
                    if (cell.InBounds(map) && (validator == null || validator(cell)))
                    {
                        cells.Add(cell);
                    }
                }
            }

            result = cells.Count > 0 ? cells.RandomElement() : root;
            return cells.Count > 0;
        }
    }

    public enum ThingRequestGroup
    {
        Undefined,
        Pawn
    }

    public struct ThingRequest
    {
        public ThingRequestGroup group;

        public static ThingRequest ForGroup(ThingRequestGroup group)
        {
            return new ThingRequest { group = group };
        }

        public bool Accepts(Thing thing)
        {
            return group != ThingRequestGroup.Pawn || thing is Pawn;
        }
    }

    public enum Danger
    {
        None,
        Deadly
    }

    public struct TraverseParms
    {
        public Pawn pawn;
        public Danger maxDanger;

        public static TraverseParms For(Pawn pawn, Danger maxDanger = Danger.Deadly)
        {
            return new TraverseParms { pawn = pawn, maxDanger = maxDanger };
        }
    }

    public static class GenClosest
    {
        /// <summary>
        /// The nearest thing within maxDistance of root that the request and validator accept and
        /// that stands on or next to a cell reached from root over standable cells.
        /// </summary>
        public static Thing ClosestThingReachable(IntVec3 root, Map map, ThingRequest thingReq, Verse.AI.PathEndMode peMode, TraverseParms traverseParams, float maxDistance = 9999f, Predicate<Thing> validator = null)
        {
            HashSet<IntVec3> reached = new HashSet<IntVec3> { root };
            Queue<IntVec3> open = new Queue<IntVec3>(reached);

            while (open.Count > 0)
            {
                foreach (IntVec3 next in Neighbours(open.Dequeue()))
                {
                    if (next.Standable(map) && reached.Add(next))
                    {
                        open.Enqueue(next);
                    }
                }
            }

            Thing best = null;
            foreach (Thing thing in map.things)
            {
                float distance = thing.Position.DistanceTo(root);
                if (distance <= maxDistance &&
                    (best == null || distance < best.Position.DistanceTo(root)) &&
                    thingReq.Accepts(thing) &&
                    (reached.Contains(thing.Position) || Neighbours(thing.Position).Exists(reached.Contains)) &&
                    (validator == null || validator(thing)))
                {
                    best = thing;
                }
            }

            return best;
        }

        private static List<IntVec3> Neighbours(IntVec3 cell)
        {
            List<IntVec3> cells = new List<IntVec3>();
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (dx != 0 || dz != 0)
                    {
                        cells.Add(new IntVec3(cell.x + dx, 0, cell.z + dz));
                    }
                }
            }

            return cells;
        }
    }
}

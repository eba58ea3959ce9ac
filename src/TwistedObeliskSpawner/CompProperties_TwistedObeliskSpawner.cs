/*
 * Carries the def-configured spawner settings (creature kinds, interval in ticks, batch size, cap,
 * search radius) and binds them to the spawner component class.
 */
using System.Collections.Generic;
using Verse;

namespace TwistedObeliskSpawner
{
    public class CompProperties_TwistedObeliskSpawner : CompProperties
    {
        public List<PawnKindDef> pawnKinds;
        public int spawnIntervalTicks = 2500;
        public int spawnCount = 1;
        public int maxSpawnedPawns = 6;
        public int spawnRadius = 5;

        public CompProperties_TwistedObeliskSpawner()
        {
            compClass = typeof(CompTwistedObeliskSpawner);
        }
    }
}

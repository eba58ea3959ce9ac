/*
 * Counts a timer down each tick while the structure is on a map, and when it runs out tries to
 * spawn a batch of player-faction creatures nearby, then restarts it. Spawned creatures are kept
 * in a list that is pruned of dead or destroyed ones before each attempt and checked against the
 * cap. The timer and the list, by reference, are saved with the game and feed the inspect text,
 * and a gizmo runs the same attempt on demand.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace TwistedObeliskSpawner
{
    public class CompTwistedObeliskSpawner : ThingComp
    {
        /// <summary>
        /// Ticks left until the next automatic attempt; set on first placement and restored from
        /// the save on load.
        /// </summary>
        private int ticksUntilSpawn;
        private List<Pawn> spawnedPawns = new List<Pawn>();

        private CompProperties_TwistedObeliskSpawner PropsSpawner =>
            (CompProperties_TwistedObeliskSpawner)props;

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);

            // Only a fresh placement sets the timer; on load the saved value is kept, so reloading
            // does not restart the countdown.
            if (!respawningAfterLoad && ticksUntilSpawn <= 0)
            {
                ticksUntilSpawn = PropsSpawner.spawnIntervalTicks;
            }

            if (spawnedPawns == null)
            {
                spawnedPawns = new List<Pawn>();
            }
        }

        public override void CompTick()
        {
            base.CompTick();

            if (!parent.Spawned || parent.Map == null)
            {
                return;
            }

            // The timer restarts after every attempt, even one that spawned nothing because of the
            // cap, missing kinds or no free cell.
            ticksUntilSpawn--;

            if (ticksUntilSpawn <= 0)
            {
                TrySpawnPawns();
                ticksUntilSpawn = PropsSpawner.spawnIntervalTicks;
            }
        }

        private void TrySpawnPawns()
        {
            // Pruning first lets dead creatures free cap room; the cap is rechecked each
            // iteration, so with cap 6, five alive and spawnCount 3, only one creature spawns.
            CleanPawnList();

            if (spawnedPawns.Count >= PropsSpawner.maxSpawnedPawns)
            {
                return;
            }

            if (PropsSpawner.pawnKinds == null || PropsSpawner.pawnKinds.Count == 0)
            {
                Log.Warning("[TwistedObeliskSpawner] pawnKinds 为空。");
                return;
            }

            for (int i = 0; i < PropsSpawner.spawnCount; i++)
            {
                if (spawnedPawns.Count >= PropsSpawner.maxSpawnedPawns)
                {
                    return;
                }

                PawnKindDef kind = PropsSpawner.pawnKinds.RandomElement();

                bool found = CellFinder.TryFindRandomCellNear(
                    parent.Position,
                    parent.Map,
                    PropsSpawner.spawnRadius,
                    c => c.Standable(parent.Map) && !c.Fogged(parent.Map),
                    out IntVec3 spawnCell
                );

                // A missing cell ends the whole batch, not just this creature.
                if (!found)
                {
                    return;
                }

                PawnGenerationRequest request = new PawnGenerationRequest(
                    kind,
                    Faction.OfPlayer,
                    PawnGenerationContext.NonPlayer,
                    parent.Map.Tile,
                    forceGenerateNewPawn: true
                );

                Pawn pawn = PawnGenerator.GeneratePawn(request);

                pawn.SetFaction(Faction.OfPlayer);

                // Clears any mental state and enemy target the generated creature carries before
                // it enters the map.
                if (pawn.mindState != null)
                {
                    pawn.mindState.mentalStateHandler.Reset();
                    pawn.mindState.enemyTarget = null;
                }

                GenSpawn.Spawn(pawn, spawnCell, parent.Map);
                spawnedPawns.Add(pawn);

                FleckMaker.Static(
                    spawnCell,
                    parent.Map,
                    FleckDefOf.PsycastAreaEffect,
                    1.5f
                );
            }
        }

        private void CleanPawnList()
        {
            spawnedPawns.RemoveAll(p =>
                p == null ||
                p.Destroyed ||
                p.Dead
            );
        }

        public override void PostExposeData()
        {
            base.PostExposeData();

            Scribe_Values.Look(
                ref ticksUntilSpawn,
                "ticksUntilSpawn",
                2500
            );

            Scribe_Collections.Look(
                ref spawnedPawns,
                "spawnedPawns",
                LookMode.Reference
            );

            // A save with no list entry leaves the field null after loading, so it is recreated
            // for later calls.
            if (Scribe.mode == LoadSaveMode.PostLoadInit && spawnedPawns == null)
            {
                spawnedPawns = new List<Pawn>();
            }
        }

        public override string CompInspectStringExtra()
        {
            // Uses 2500 ticks per in-game hour, rounded up: 3000 ticks left shows 2 hours.
            int hoursLeft = UnityEngine.Mathf.CeilToInt(ticksUntilSpawn / 2500f);
            // The list is pruned only in TrySpawnPawns, so this counts what it held after the last
            // attempt.
            int aliveCount = spawnedPawns == null ? 0 : spawnedPawns.Count;

            return
                $"下次生成：约 {hoursLeft} 小时后\n" +
                $"已生成实体：{aliveCount} / {PropsSpawner.maxSpawnedPawns}";
        }

        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            foreach (Gizmo gizmo in base.CompGetGizmosExtra())
            {
                yield return gizmo;
            }

            Command_Action action = new Command_Action();
            action.defaultLabel = "强制生成";
            action.defaultDesc = "立即尝试生成一个模板实体。";
            // Runs the same capped attempt as the timer but leaves ticksUntilSpawn unchanged.
            action.action = delegate
            {
                TrySpawnPawns();
            };
            yield return action;
        }
    }
}

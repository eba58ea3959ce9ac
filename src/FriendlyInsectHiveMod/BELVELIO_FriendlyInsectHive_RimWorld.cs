/*
 * Runs a simpler player hive that, on a tick timer, spawns player-faction insects of random listed
 * kinds near itself until a cap on live insects is reached. Before each insect is placed, its food
 * and rest needs are removed from its need list and its mental state is cleared. The insect list
 * and the timer are saved with the game, and a button starts a spawn attempt at once.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace FriendlyInsectHiveMod
{
    /// <summary>
    /// Def-side settings for the hive; the constructor binds them to CompFriendlyInsectHiveSpawner.
    /// </summary>
    public class CompProperties_FriendlyInsectHiveSpawner : CompProperties
    {
        public List<PawnKindDef> pawnKinds;

        public int spawnIntervalTicks = 2500;   // 2500 tick 约为 1 in-game hour
        public int spawnCount = 1;              // 每次生成数量
        /// <summary>
        /// Only insects that are alive and not destroyed count, because dead ones are pruned before
        /// each check, so a slain insect frees a slot for the next spawn.
        /// </summary>
        public int maxSpawnedPawns = 8;         // 限制它生成过的虫族数量
        public int spawnRadius = 5;             // 生成半径

        public CompProperties_FriendlyInsectHiveSpawner()
        {
            compClass = typeof(CompFriendlyInsectHiveSpawner);
        }
    }

    public class CompFriendlyInsectHiveSpawner : ThingComp
    {
        private List<Pawn> spawnedPawns = new List<Pawn>();
        private int ticksUntilSpawn;

        private CompProperties_FriendlyInsectHiveSpawner PropsSpawner =>
            (CompProperties_FriendlyInsectHiveSpawner)props;

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);

            // The timer is seeded only on a fresh placement when it holds no positive value; a
            // loaded hive keeps its saved countdown.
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

            // With the 2500 default, a spawn attempt runs once per in-game hour, and the interval
            // restarts even when the attempt spawns nothing.
            ticksUntilSpawn--;

            if (ticksUntilSpawn <= 0)
            {
                TrySpawnInsects();
                ticksUntilSpawn = PropsSpawner.spawnIntervalTicks;
            }
        }

        private void TrySpawnInsects()
        {
            CleanPawnList();

            if (spawnedPawns.Count >= PropsSpawner.maxSpawnedPawns)
            {
                return;
            }

            if (PropsSpawner.pawnKinds == null || PropsSpawner.pawnKinds.Count == 0)
            {
                Log.Warning("[FriendlyInsectHiveMod] pawnKinds 为空。");
                return;
            }

            // The cap is checked on every pass. With maxSpawnedPawns 8, seven insects alive and
            // spawnCount 3, only one insect is made.
            for (int i = 0; i < PropsSpawner.spawnCount; i++)
            {
                if (spawnedPawns.Count >= PropsSpawner.maxSpawnedPawns)
                {
                    return;
                }

                // Any listed kind can come up, with no power budget, and a kind listed twice is
                // twice as likely.
                PawnKindDef kindDef = PropsSpawner.pawnKinds.RandomElement();

                // If no standable, unfogged cell lies within spawnRadius, the whole rest of the
                // batch ends.
                if (!CellFinder.TryFindRandomCellNear(
                        parent.Position,
                        parent.Map,
                        PropsSpawner.spawnRadius,
                        c => c.Standable(parent.Map) && !c.Fogged(parent.Map),
                        out IntVec3 spawnCell))
                {
                    return;
                }

                PawnGenerationRequest request = new PawnGenerationRequest(
                      kind: kindDef,
                      faction: Faction.OfPlayer,
                      context: PawnGenerationContext.NonPlayer,
                      tile: parent.Map.Tile,
                      forceGenerateNewPawn: true
                  );

                Pawn pawn = PawnGenerator.GeneratePawn(request);

                pawn.SetFaction(Faction.OfPlayer);

                // 去掉饥饿和睡眠需求，并重置精神状态。
                if (pawn.needs != null)
                {
                    Need food = pawn.needs.TryGetNeed(NeedDefOf.Food);
                    if (food != null)
                    {
                        pawn.needs.AllNeeds.Remove(food);
                    }

                    Need rest = pawn.needs.TryGetNeed(NeedDefOf.Rest);
                    if (rest != null)
                    {
                        pawn.needs.AllNeeds.Remove(rest);
                    }
                }

                if (pawn.mindState != null)
                {
                    pawn.mindState.mentalStateHandler.Reset();
                    pawn.mindState.enemyTarget = null;
                }

                // The insect is tracked only after a successful spawn. Unlike the other hive, this
                // one does not add it to the notice registry.
                GenSpawn.Spawn(pawn, spawnCell, parent.Map);
                spawnedPawns.Add(pawn);

                FleckMaker.Static(
                    spawnCell,
                    parent.Map,
                    FleckDefOf.PsycastAreaEffect,
                    1.2f
                );
            }
        }

        /// <summary>
        /// Relies on the list being non-null, which the field initializer, PostSpawnSetup and the
        /// load step all keep true.
        /// </summary>
        private void CleanPawnList()
        {
            spawnedPawns.RemoveAll(p => p == null || p.Destroyed || p.Dead);
        }

        public override void PostExposeData()
        {
            base.PostExposeData();
            Scribe_Values.Look(ref ticksUntilSpawn, "ticksUntilSpawn", 2500);
            // The list is saved by reference, and a list missing on load is replaced with an empty
            // one.
            Scribe_Collections.Look(ref spawnedPawns, "spawnedPawns", LookMode.Reference);

            if (Scribe.mode == LoadSaveMode.PostLoadInit && spawnedPawns == null)
            {
                spawnedPawns = new List<Pawn>();
            }
        }

        public override string CompInspectStringExtra()
        {
            // Ticks divided by 2500 and rounded up, so 1250 ticks shows 1 hour.
            int hoursUntilNextSpawn = Mathf.CeilToInt(ticksUntilSpawn / 2500f);
            int count = spawnedPawns == null ? 0 : spawnedPawns.Count;

            return "下次生成：约 " + hoursUntilNextSpawn +
                   " 小时后\n已生成虫族：" + count +
                   " / " + PropsSpawner.maxSpawnedPawns;
        }

        /// <summary>
        /// The button runs the same spawn routine as the timer, so the cap and cell rules still
        /// apply, and it does not reset the timer.
        /// </summary>
        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            foreach (Gizmo gizmo in base.CompGetGizmosExtra())
            {
                yield return gizmo;
            }

            yield return new Command_Action
            {
                defaultLabel = "立即生成虫族",
                defaultDesc = "强制这个虫巢生成一批虫族伺服机。",
                icon = ContentFinder<Texture2D>.Get(
                    "UI/Designators/ReleaseAnimals"),
                action = delegate ()
                {
                    TrySpawnInsects();
                }
            };
        }
    }
}

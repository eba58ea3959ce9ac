/*
 * Runs a player hive that breeds player-faction insects near itself on a timer, capped both by the
 * number of live insects and by the sum of their kinds' combat power, and drops a stack of insect
 * jelly on a second timer. Each tick it counts both timers down. On fixed tick multiples it
 * refills the insects' food and rest and looks for injuries. An injured insect, hive damage from a
 * non-player instigator, or a button press turns on guard mode, after which every attack check
 * orders each insect to melee the nearest reachable hostile pawn. Every spawned insect joins the
 * shared registry that mutes its notifications, and the insect list, both timers and the guard
 * flag are saved.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.Sound;

namespace AutoInsectHiveMod
{
    /// <summary>
    /// Def-side settings for the hive. All intervals are in game ticks and all radii in cells. The
    /// constructor binds these properties to CompAutoInsectHiveSpawner.
    /// </summary>
    public class CompProperties_AutoInsectHiveSpawner : CompProperties
    {
        public List<PawnKindDef> pawnKinds;

        public int spawnIntervalTicks = 2500;
        public int spawnCount = 1;
        public int maxSpawnedPawns = 100;
        /// <summary>
        /// Cap on the summed kindDef.combatPower of live insects. With 1000 and kinds worth 100
        /// each, at most ten live at once, even though maxSpawnedPawns allows 100.
        /// </summary>
        public float maxSpawnedCombatPower = 1000f;
        public int spawnRadius = 5;

        /// <summary>
        /// The need check and the attack check run only when the game tick is an exact multiple of
        /// these values, for example ticks 500, 1000 and 1500. Zero or less turns that check off.
        /// </summary>
        public int needCheckIntervalTicks = 500;
        public int attackCheckIntervalTicks = 250;
        public float attackEnemySearchRadius = 60f;
        public bool guardOnHiveDamage = true;
        public bool guardOnInsectDamage = true;

        /// <summary>
        /// At 2500 ticks per in-game hour, 60000 ticks is one in-game day, so by default 25 jelly
        /// drop once a day.
        /// </summary>
        public int jellyIntervalTicks = 60000;
        public int jellyAmount = 25;
        public int jellySpawnRadius = 2;

        public CompProperties_AutoInsectHiveSpawner()
        {
            compClass = typeof(CompAutoInsectHiveSpawner);
        }
    }

    public class CompAutoInsectHiveSpawner : ThingComp
    {
        /// <summary>
        /// Insects made by this hive, saved by reference. Dead, destroyed or null entries are
        /// pruned by CleanPawnList before each use.
        /// </summary>
        private List<Pawn> spawnedPawns = new List<Pawn>();
        private int ticksUntilSpawn;
        private int ticksUntilJelly;
        /// <summary>
        /// Set only by StartGuardMode and saved. Nothing in this class sets it back to false, so
        /// once it is on, the hive keeps ordering attacks on every attack check.
        /// </summary>
        private bool guardMode;

        private CompProperties_AutoInsectHiveSpawner PropsSpawner => (CompProperties_AutoInsectHiveSpawner)props;

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);

            // The counters are seeded only on a fresh placement; after a load they keep their
            // saved values. The <= 0 test leaves a counter alone if it is already positive.
            if (!respawningAfterLoad && ticksUntilSpawn <= 0)
            {
                ticksUntilSpawn = PropsSpawner.spawnIntervalTicks;
            }

            if (!respawningAfterLoad && ticksUntilJelly <= 0)
            {
                ticksUntilJelly = PropsSpawner.jellyIntervalTicks;
            }

            if (spawnedPawns == null)
            {
                spawnedPawns = new List<Pawn>();
            }
        }

        public override void CompTick()
        {
            base.CompTick();

            // An unspawned or mapless hive does nothing at all, so both timers pause instead of
            // running down while it is off a map.
            if (!parent.Spawned || parent.Map == null)
            {
                return;
            }

            // 周期检查后续生成单位的需求，并检查是否有护巢的虫族受伤。
            if (PropsSpawner.needCheckIntervalTicks > 0 &&
                Find.TickManager.TicksGame % PropsSpawner.needCheckIntervalTicks == 0)
            {
                CleanPawnList();

                // The break ends the loop as soon as guard mode starts, so insects later in the
                // list miss this refill. StartGuardMode refills every live insect itself.
                foreach (var pawn in spawnedPawns)
                {
                    KeepNeedsFull(pawn);

                    if (!guardMode && PropsSpawner.guardOnInsectDamage && IsPawnInjured(pawn))
                    {
                        StartGuardMode();
                        break;
                    }
                }
            }

            // 护巢模式：保持攻击进入地图的敌人。
            if (guardMode &&
                PropsSpawner.attackCheckIntervalTicks > 0 &&
                Find.TickManager.TicksGame % PropsSpawner.attackCheckIntervalTicks == 0)
            {
                CleanPawnList();

                foreach (var pawn in spawnedPawns)
                {
                    KeepNeedsFull(pawn);
                    TryOrderAttackEnemy(pawn);
                }
            }

            // Each live tick takes one off the spawn timer. At zero a spawn attempt runs and the
            // full interval restarts whether or not anything spawned, so with 2500 a failed
            // attempt waits another in-game hour.
            ticksUntilSpawn--;

            if (ticksUntilSpawn <= 0)
            {
                TrySpawnInsects();
                ticksUntilSpawn = PropsSpawner.spawnIntervalTicks;
            }

            ticksUntilJelly--;

            if (ticksUntilJelly <= 0)
            {
                TryProduceJelly();
                ticksUntilJelly = PropsSpawner.jellyIntervalTicks;
            }
        }

        /// <summary>
        /// Hive damage starts guard mode only if the setting allows it, guard mode is not already
        /// on, real damage was dealt, and the instigator is known and not of the player's faction.
        /// </summary>
        public override void PostPostApplyDamage(DamageInfo dinfo, float totalDamageDealt)
        {
            base.PostPostApplyDamage(dinfo, totalDamageDealt);

            if (!PropsSpawner.guardOnHiveDamage)
            {
                return;
            }

            if (guardMode)
            {
                return;
            }

            if (totalDamageDealt <= 0f)
            {
                return;
            }

            // An instigator with no faction, such as a wild animal, also counts, because a null
            // Faction is not Faction.OfPlayer. Damage with no instigator never triggers guard
            // mode.
            if (dinfo.Instigator != null && dinfo.Instigator.Faction != Faction.OfPlayer)
            {
                StartGuardMode();
            }
        }

        /// <summary>
        /// Spawns up to spawnCount insects and stops at the first one that would break a cap or
        /// lacks a kind or a cell. Both caps are checked before the loop and again for each insect,
        /// because every spawn raises both the count and the power.
        /// </summary>
        private void TrySpawnInsects()
        {
            CleanPawnList();

            if (spawnedPawns.Count >= PropsSpawner.maxSpawnedPawns)
            {
                return;
            }

            if (CurrentSpawnedCombatPower() >= PropsSpawner.maxSpawnedCombatPower)
            {
                return;
            }

            if (PropsSpawner.pawnKinds == null || PropsSpawner.pawnKinds.Count == 0)
            {
                // A missing or empty kind list is logged on every spawn attempt, including
                // attempts made from the button.
                Log.Warning("[AutoInsectHiveMod] pawnKinds 为空，无法生成虫族。");
                return;
            }

            for (int i = 0; i < PropsSpawner.spawnCount; i++)
            {
                if (spawnedPawns.Count >= PropsSpawner.maxSpawnedPawns)
                {
                    return;
                }

                if (CurrentSpawnedCombatPower() >= PropsSpawner.maxSpawnedCombatPower)
                {
                    return;
                }

                // Returns once no kind fits the remaining power budget, even if the count cap
                // still has room.
                if (!TryChoosePawnKindWithinBudget(out PawnKindDef kindDef))
                {
                    return;
                }

                // Looks for a standable, unfogged cell within spawnRadius of the hive. If there is
                // none, the rest of this batch is dropped.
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
                    forceGenerateNewPawn: true);

                Pawn pawn = PawnGenerator.GeneratePawn(request);

                // The new pawn is set to the player faction again, filled up, cleared of any
                // mental state and enemy target, and stripped of jobs before it is placed, so it
                // starts out idle on the player's side.
                pawn.SetFaction(Faction.OfPlayer);
                KeepNeedsFull(pawn);

                if (pawn.mindState != null)
                {
                    pawn.mindState.mentalStateHandler.Reset();
                    pawn.mindState.enemyTarget = null;
                }

                pawn.jobs?.StopAll();

                GenSpawn.Spawn(pawn, spawnCell, parent.Map);
                // The insect is tracked and registered only after a successful spawn. From then on
                // both caps and the notice muting cover it.
                spawnedPawns.Add(pawn);
                BELVELIO_HiveInsectRegistry.Register(pawn);

                DoInsectSpawnEffect(spawnCell);
            }
        }

        /// <summary>
        /// Called by the jelly timer and by the button. The def is looked up by name on each call,
        /// and a missing def only logs a warning.
        /// </summary>
        private void TryProduceJelly()
        {
            if (!parent.Spawned || parent.Map == null)
            {
                return;
            }

            if (PropsSpawner.jellyAmount <= 0)
            {
                return;
            }

            ThingDef jellyDef = DefDatabase<ThingDef>.GetNamedSilentFail("InsectJelly");

            if (jellyDef == null)
            {
                Log.Warning("[AutoInsectHiveMod] 找不到 ThingDef: InsectJelly。");
                return;
            }

            // Unlike insect spawning, a failed cell search does not stop anything: the jelly falls
            // back to the hive's own cell, and ThingPlaceMode.Near lets placement move to a nearby
            // cell.
            if (!CellFinder.TryFindRandomCellNear(
                    parent.Position,
                    parent.Map,
                    PropsSpawner.jellySpawnRadius,
                    c => c.Standable(parent.Map) && !c.Fogged(parent.Map),
                    out IntVec3 dropCell))
            {
                dropCell = parent.Position;
            }

            Thing jelly = ThingMaker.MakeThing(jellyDef);
            jelly.stackCount = PropsSpawner.jellyAmount;

            GenPlace.TryPlaceThing(
                jelly,
                dropCell,
                parent.Map,
                ThingPlaceMode.Near);
        }

        private void DoInsectSpawnEffect(IntVec3 cell)
        {
            if (parent.Map == null)
            {
                return;
            }

            FleckMaker.ThrowDustPuff(cell.ToVector3Shifted(), parent.Map, 2f);

            // The sound plays only if a SoundDef named Hive_Spawn exists; the dust puff shows
            // either way.
            SoundDef soundDef = DefDatabase<SoundDef>.GetNamedSilentFail("Hive_Spawn");
            if (soundDef != null)
            {
                soundDef.PlayOneShot(new TargetInfo(cell, parent.Map));
            }
        }

        /// <summary>
        /// Picks at random among the kinds whose combatPower fits in what is left of
        /// maxSpawnedCombatPower. Example: cap 1000 and current 900 leave 100, so of kinds worth 40
        /// and 150 only the 40 kind can be chosen.
        /// </summary>
        private bool TryChoosePawnKindWithinBudget(out PawnKindDef result)
        {
            result = null;

            float currentPower = CurrentSpawnedCombatPower();
            float remainingPower = PropsSpawner.maxSpawnedCombatPower - currentPower;
            if (remainingPower <= 0f)
            {
                return false;
            }

            List<PawnKindDef> affordable = new List<PawnKindDef>();
            foreach (PawnKindDef kindDef in PropsSpawner.pawnKinds)
            {
                if (kindDef == null)
                {
                    continue;
                }

                if (kindDef.combatPower <= remainingPower)
                {
                    affordable.Add(kindDef);
                }
            }

            if (affordable.Count == 0)
            {
                return false;
            }

            // The pick is uniform over the affordable list, so a kind listed twice in pawnKinds is
            // twice as likely to come up.
            result = affordable.RandomElement();
            return true;
        }

        /// <summary>
        /// Sums each live insect's kindDef.combatPower, not any per-pawn figure. It is called
        /// several times per spawn attempt and from the inspect string, and each call prunes the
        /// list first.
        /// </summary>
        private float CurrentSpawnedCombatPower()
        {
            float total = 0f;
            CleanPawnList();

            foreach (Pawn pawn in spawnedPawns)
            {
                if (pawn != null && !pawn.Destroyed && !pawn.Dead && pawn.kindDef != null)
                {
                    total += pawn.kindDef.combatPower;
                }
            }

            return total;
        }

        /// <summary>
        /// Turns guard mode on once and readies every live insect: player faction, full needs,
        /// registered, no mental state or target, and no jobs. That way the next attack check gives
        /// each insect a fresh order.
        /// </summary>
        private void StartGuardMode()
        {
            if (guardMode)
            {
                return;
            }

            guardMode = true;

            CleanPawnList();

            foreach (Pawn pawn in spawnedPawns)
            {
                if (pawn == null || pawn.Destroyed || pawn.Dead)
                {
                    continue;
                }

                pawn.SetFaction(Faction.OfPlayer);
                KeepNeedsFull(pawn);
                BELVELIO_HiveInsectRegistry.Register(pawn);

                if (pawn.mindState != null)
                {
                    pawn.mindState.mentalStateHandler.Reset();
                    pawn.mindState.enemyTarget = null;
                }

                pawn.jobs?.StopAll();
            }
        }

        /// <summary>
        /// Orders one insect to melee its nearest reachable hostile. Downed, dead, destroyed or
        /// unspawned insects are skipped, and an insect that has left the player faction is set
        /// back to it first.
        /// </summary>
        private void TryOrderAttackEnemy(Pawn pawn)
        {
            if (pawn == null || pawn.Destroyed || pawn.Dead || pawn.Downed || !pawn.Spawned)
            {
                return;
            }

            if (pawn.Faction != Faction.OfPlayer)
            {
                pawn.SetFaction(Faction.OfPlayer);
            }

            Pawn enemy = FindNearestReachableEnemy(pawn);
            if (enemy == null)
            {
                return;
            }

            // An insect already meleeing that same target is left alone, so its attack is not
            // restarted on every check.
            if (pawn.CurJob != null &&
                pawn.CurJob.def == JobDefOf.AttackMelee &&
                pawn.CurJob.targetA.Thing == enemy)
            {
                return;
            }

            Job job = JobMaker.MakeJob(JobDefOf.AttackMelee, enemy);
            // The job lapses after 500 ticks and then lets the job system look for something
            // better, so an insect is not held on one target; a later attack check can give it a
            // new one.
            job.expiryInterval = 500;
            job.checkOverrideOnExpire = true;
            pawn.jobs.TryTakeOrderedJob(job, JobTag.Misc, false);
        }

        /// <summary>
        /// Returns the nearest pawn within attackEnemySearchRadius that the insect can reach to
        /// touch while allowing paths up to Danger.Deadly. The pawn must be standing, alive,
        /// outside the player's faction and hostile to it. Returns null when there is none.
        /// </summary>
        private Pawn FindNearestReachableEnemy(Pawn pawn)
        {
            if (pawn == null || pawn.Map == null)
            {
                return null;
            }

            TraverseParms parms = TraverseParms.For(pawn, Danger.Deadly);

            Thing enemy = GenClosest.ClosestThingReachable(
                pawn.Position,
                pawn.Map,
                ThingRequest.ForGroup(ThingRequestGroup.Pawn),
                PathEndMode.Touch,
                parms,
                PropsSpawner.attackEnemySearchRadius,
                thing =>
                {
                    if (!(thing is Pawn target))
                    {
                        return false;
                    }

                    if (target.Destroyed || target.Dead || target.Downed)
                    {
                        return false;
                    }

                    if (target.Faction == Faction.OfPlayer)
                    {
                        return false;
                    }

                    return target.HostileTo(Faction.OfPlayer);
                });

            return enemy as Pawn;
        }

        /// <summary>
        /// Sets food and rest to their maximum at the moment of the call and does nothing to stop
        /// them dropping again. That is why it repeats on every need check, attack check, spawn and
        /// guard start.
        /// </summary>
        private void KeepNeedsFull(Pawn pawn)
        {
            if (pawn == null || pawn.Destroyed || pawn.Dead || pawn.needs == null)
            {
                return;
            }

            if (pawn.needs.food != null)
            {
                pawn.needs.food.CurLevel = pawn.needs.food.MaxLevel;
            }

            Need rest = pawn.needs.TryGetNeed(NeedDefOf.Rest);
            if (rest != null)
            {
                rest.CurLevel = rest.MaxLevel;
            }
        }

        /// <summary>
        /// Any injury hediff with severity above zero counts, however small. Hediffs that are not
        /// Hediff_Injury never count.
        /// </summary>
        private bool IsPawnInjured(Pawn pawn)
        {
            if (pawn == null || pawn.Destroyed || pawn.Dead || pawn.health == null)
            {
                return false;
            }

            List<Hediff> hediffs = pawn.health.hediffSet.hediffs;

            for (int i = 0; i < hediffs.Count; i++)
            {
                Hediff hediff = hediffs[i];
                if (hediff is Hediff_Injury && hediff.Severity > 0f)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Also recreates the list if it is null, which the count checks and loops that follow rely
        /// on.
        /// </summary>
        private void CleanPawnList()
        {
            if (spawnedPawns == null)
            {
                spawnedPawns = new List<Pawn>();
                return;
            }

            spawnedPawns.RemoveAll(p => p == null || p.Destroyed || p.Dead);
        }

        public override void PostExposeData()
        {
            base.PostExposeData();

            Scribe_Values.Look(ref ticksUntilSpawn, "ticksUntilSpawn", 2500);
            Scribe_Values.Look(ref ticksUntilJelly, "ticksUntilJelly", 60000);
            Scribe_Values.Look(ref guardMode, "guardMode", false);
            Scribe_Collections.Look(ref spawnedPawns, "spawnedPawns", LookMode.Reference);

            // The registry is static and not saved, so each loaded insect is registered again
            // here. Register ignores a null entry.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                if (spawnedPawns == null)
                {
                    spawnedPawns = new List<Pawn>();
                }

                foreach (Pawn pawn in spawnedPawns)
                {
                    BELVELIO_HiveInsectRegistry.Register(pawn);
                }

                // A loaded jelly timer of zero or less restarts at a full interval.
                if (ticksUntilJelly <= 0)
                {
                    ticksUntilJelly = PropsSpawner.jellyIntervalTicks;
                }
            }
        }

        public override string CompInspectStringExtra()
        {
            // Ticks divided by 2500 and rounded up, so 2501 ticks shows 2 hours and 1 tick shows
            // 1.
            int hoursUntilNextSpawn = Mathf.CeilToInt(ticksUntilSpawn / 2500f);
            int hoursUntilNextJelly = Mathf.CeilToInt(ticksUntilJelly / 2500f);
            int count = spawnedPawns == null ? 0 : spawnedPawns.Count;
            float combatPower = CurrentSpawnedCombatPower();
            string mode = guardMode ? "状态：护巢战斗" : "状态：稳定";

            return mode +
                   "\n下次孵化：约 " + hoursUntilNextSpawn + " 小时后" +
                   "\n下次产出虫胶：约 " + hoursUntilNextJelly + " 小时后" +
                   "\n已生成虫族：" + count + " / " + PropsSpawner.maxSpawnedPawns +
                   "\n虫族点数：" + combatPower.ToString("F0") + " / " + PropsSpawner.maxSpawnedCombatPower.ToString("F0");
        }

        /// <summary>
        /// All three buttons call the same private methods the timers use, so every cap and check
        /// still applies, and pressing them resets neither timer.
        /// </summary>
        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            foreach (Gizmo gizmo in base.CompGetGizmosExtra())
            {
                yield return gizmo;
            }

            yield return new Command_Action
            {
                defaultLabel = "立即孵化虫族",
                defaultDesc = "强制这个虫巢将配额生成的虫族伺服机传送到虫巢周围。",
                icon = ContentFinder<Texture2D>.Get(
                    "UI/Designators/ReleaseAnimals"),
                action = delegate ()
                {
                    TrySpawnInsects();
                }
            };

            yield return new Command_Action
            {
                defaultLabel = "让虫族护巢战斗",
                defaultDesc = "把相关虫族转变为屏蔽了精神暴走的虫族伺服机，并让它们主动攻击靠近的敌对派系。",
                icon = ContentFinder<Texture2D>.Get(
                    "UI/Designators/Attack"),
                action = delegate ()
                {
                    StartGuardMode();
                }
            };

            yield return new Command_Action
            {
                defaultLabel = "立即生产虫胶",
                defaultDesc = "立刻生成一批虫胶。",
                icon = ContentFinder<Texture2D>.Get(
                    "UI/Designators/Harvest"),
                action = delegate ()
                {
                    TryProduceJelly();
                }
            };
        }
    }
}

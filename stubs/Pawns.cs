/*
 * Stand-in for the game: pawns, their generation, factions, needs, mental state, jobs, injuries and
 * death. Needs fall on each tick, an ordered job lapses after its expiryInterval, injuries add up
 * to downed (50) and dead (100), and a death sends its notice (a log line) only when
 * PawnUtility.ShouldSendNotificationAbout says so.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse;
using Verse.AI;

namespace Verse
{
    public class Pawn : ThingWithComps
    {
        public PawnKindDef kindDef;
        public Pawn_NeedsTracker needs = new Pawn_NeedsTracker();
        public Pawn_MindState mindState = new Pawn_MindState();
        public Pawn_JobTracker jobs = new Pawn_JobTracker();
        public Pawn_HealthTracker health = new Pawn_HealthTracker();

        public bool Dead => health.dead;

        public bool Downed => !Dead && health.InjurySeverity >= 50f;

        public Job CurJob => jobs.curJob;

        public void SetFaction(Faction newFaction)
        {
            factionInt = newFaction;
        }

        public bool HostileTo(Faction fac)
        {
            return Faction != null && Faction.HostileTo(fac);
        }

        public override void Tick()
        {
            base.Tick();

            foreach (Need need in needs.AllNeeds)
            {
                need.CurLevel -= need.def.fallPerTick;
            }

            jobs.JobTrackerTick();
        }

        protected override void PostApplyDamage(DamageInfo dinfo, float totalDamageDealt)
        {
            health.hediffSet.hediffs.Add(new Hediff_Injury { Severity = totalDamageDealt });
            base.PostApplyDamage(dinfo, totalDamageDealt);

            if (!Dead && health.InjurySeverity >= 100f)
            {
                Kill(dinfo);
            }
        }

        public void Kill(DamageInfo? dinfo = null)
        {
            health.dead = true;
            jobs.StopAll();

            if (PawnUtility.ShouldSendNotificationAbout(this))
            {
                Log.Message("Notice: " + this + " has died.");
            }

            if (Spawned)
            {
                DeSpawn();
            }
        }
    }

    public enum PawnGenerationContext
    {
        NonPlayer
    }

    public struct PawnGenerationRequest
    {
        /// <summary>
        /// context, tile and forceGenerateNewPawn are dropped here; the game's request keeps them
        /// as properties.
        /// </summary>
        public PawnGenerationRequest(PawnKindDef kind, Faction faction = null, PawnGenerationContext context = PawnGenerationContext.NonPlayer, int tile = -1, bool forceGenerateNewPawn = false)
        {
            KindDef = kind;
            Faction = faction;
        }

        public PawnKindDef KindDef { get; }

        public Faction Faction { get; }
    }

    public static class PawnGenerator
    {
        /// <summary>
        /// A new pawn of the kind's race with full food and rest, in the kind's starting mental
        /// state.
        /// </summary>
        public static Pawn GeneratePawn(PawnGenerationRequest request)
        {
            Pawn pawn = (Pawn)ThingMaker.MakeThing(request.KindDef.race);
            pawn.kindDef = request.KindDef;
            pawn.SetFaction(request.Faction);
            pawn.mindState.mentalStateHandler.CurStateName = request.KindDef.mentalStateOnGenerate;

            // Every pawn gets food and rest whatever its race, whereas in the game the race
            // decides which needs a pawn has.
            foreach (NeedDef needDef in new[] { NeedDefOf.Food, NeedDefOf.Rest })
            {
                pawn.needs.AllNeeds.Add(new Need { def = needDef, CurLevel = 1f });
            }

            return pawn;
        }
    }

    public class Hediff
    {
        public float Severity;
    }

    public class Hediff_Injury : Hediff
    {
    }

    public class HediffSet
    {
        public readonly List<Hediff> hediffs = new List<Hediff>();
    }

    public class Pawn_HealthTracker
    {
        public readonly HediffSet hediffSet = new HediffSet();
        public bool dead;

        public float InjurySeverity => hediffSet.hediffs.OfType<Hediff_Injury>().Sum(h => h.Severity);
    }

    public struct LocalTargetInfo
    {
        public Thing Thing { get; private set; }

        public static implicit operator LocalTargetInfo(Thing thing)
        {
            return new LocalTargetInfo { Thing = thing };
        }
    }
}

namespace Verse.AI
{
    public enum PathEndMode
    {
        Touch
    }

    public enum JobTag
    {
        Misc
    }

    public class Pawn_MindState
    {
        public readonly MentalStateHandler mentalStateHandler = new MentalStateHandler();
        public Thing enemyTarget;
    }

    public class MentalStateHandler
    {
        public string CurStateName;

        public void Reset()
        {
            CurStateName = null;
        }
    }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA;
        public int expiryInterval = -1;
        public bool checkOverrideOnExpire;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA)
        {
            return new Job { def = def, targetA = targetA };
        }
    }

    public class Pawn_JobTracker
    {
        public Job curJob;
        private int curJobStartTick;

        public void StopAll()
        {
            curJob = null;
        }

        /// <summary>
        /// tag and requestQueueing are ignored and the job always replaces the current one and
        /// returns true; in the game requestQueueing queues it and the call can fail.
        /// </summary>
        public bool TryTakeOrderedJob(Job job, JobTag tag = JobTag.Misc, bool requestQueueing = false)
        {
            curJob = job;
            curJobStartTick = Find.TickManager.TicksGame;
            return true;
        }

        public void JobTrackerTick()
        {
            if (curJob != null && curJob.expiryInterval > 0 &&
                Find.TickManager.TicksGame - curJobStartTick >= curJob.expiryInterval)
            {
                curJob = null;
            }
        }
    }
}

namespace RimWorld
{
    public class Faction
    {
        private readonly bool hostileToPlayer;

        public Faction(string name, bool hostileToPlayer)
        {
            Name = name;
            this.hostileToPlayer = hostileToPlayer;
        }

        public static Faction OfPlayer { get; } = new Faction("Player", false);

        public string Name { get; }

        /// <summary>
        /// Hostility comes from a fixed flag here, not from the game's faction relations and
        /// goodwill.
        /// </summary>
        public bool HostileTo(Faction other)
        {
            return other != null && other != this && (hostileToPlayer || other.hostileToPlayer);
        }
    }

    public class Need
    {
        public NeedDef def;
        private float curLevel;

        public float MaxLevel => 1f;

        public float CurLevel
        {
            get => curLevel;
            set => curLevel = UnityEngine.Mathf.Clamp(value, 0f, MaxLevel);
        }
    }

    public class Pawn_NeedsTracker
    {
        public readonly List<Need> AllNeeds = new List<Need>();

        public Need food => TryGetNeed(NeedDefOf.Food);

        public Need TryGetNeed(NeedDef def)
        {
            return AllNeeds.Find(n => n.def == def);
        }
    }

    public static class PawnUtility
    {
        /// <summary>
        /// Notices are sent about the player's own pawns. Not inlined, so a patch reaches every
        /// caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ShouldSendNotificationAbout(Pawn p)
        {
            return p.Faction == Faction.OfPlayer;
        }
    }
}

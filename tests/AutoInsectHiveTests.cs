/*
 * Tests the auto insect hive against the stubbed game. Each test gets a new map, places the hive
 * at (15, 0, 15), advances live ticks, presses buttons by their label, and then reads the pawns on
 * the map, the inspect text and the log. Breeding comes every 2500 ticks and jelly every 60000.
 * Most timing checks look one tick before a threshold and then at it. Guard mode is read from the
 * first line of the inspect text, and some tests edit walls, defs or saved XML to reach a case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AutoInsectHiveMod;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace Tests
{
    public class AutoInsectHiveTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own map and, through
        /// Host.NewMap, a new game whose tick count starts at zero.
        /// </summary>
        private readonly Map map = Host.NewMap();
        /// <summary>
        /// The tests use this faction as the enemy side: its pawns are the hostile instigators.
        /// </summary>
        private readonly Faction pirates = new Faction("Pirates", true);

        [Fact]
        public void BreedsPlayerInsectNearTheHiveAfterOneInterval()
        {
            ThingWithComps hive = Host.Place(Host.AutoHive, map);
            // The first insect hatches on live tick 2500: there is none at 2499 and exactly one at
            // 2500.
            Host.Tick(2499);
            Assert.Empty(Host.Pawns(map));

            Host.Tick(1);
            Pawn insect = Assert.Single(Host.Pawns(map));
            Assert.Equal(Faction.OfPlayer, insect.Faction);
            Assert.True(Math.Abs(insect.Position.x - hive.Position.x) <= 5 && Math.Abs(insect.Position.z - hive.Position.z) <= 5);
            Assert.Null(insect.mindState.mentalStateHandler.CurStateName);
        }

        /// <summary>
        /// With caps of 3 pawns and 1000 points, the pawn cap stops breeding at 3. With caps of 100
        /// pawns and 100 points, the combat power cap stops it at 2.
        /// </summary>
        [Theory]
        [InlineData(3, 1000f, 3)]
        [InlineData(100, 100f, 2)]
        public void CountAndCombatPowerCapsHold(int maxSpawnedPawns, float maxSpawnedCombatPower, int expected)
        {
            // These props replace all the def's comp settings, so only these two kinds are
            // offered, and each press asks for up to 10 pawns.
            ThingWithComps hive = Host.Place(Host.AutoHive, map, new CompProperties_AutoInsectHiveSpawner
            {
                pawnKinds = new List<PawnKindDef> { DefDatabase<PawnKindDef>.GetNamed("Megascarab"), DefDatabase<PawnKindDef>.GetNamed("Megaspider") },
                spawnCount = 10,
                maxSpawnedPawns = maxSpawnedPawns,
                maxSpawnedCombatPower = maxSpawnedCombatPower
            });

            Host.Press(hive, "立即孵化虫族");
            Host.Press(hive, "立即孵化虫族");

            Assert.Equal(expected, Host.Pawns(map).Length);
            Assert.True(Host.Pawns(map).Sum(p => p.kindDef.combatPower) <= maxSpawnedCombatPower);
        }

        [Fact]
        public void NeedChecksRefillFoodAndRest()
        {
            Host.Place(Host.AutoHive, map);
            // The insect hatches at tick 2500. By 2999 its food has dropped below 0.95, and the
            // refill of food and rest must come on tick 3000, not before.
            Host.Tick(2999);
            Pawn insect = Assert.Single(Host.Pawns(map));
            Assert.True(insect.needs.food.CurLevel < 0.95f);

            Host.Tick(1);
            Assert.True(insect.needs.food.CurLevel > 0.99f);
            Assert.True(insect.needs.TryGetNeed(NeedDefOf.Rest).CurLevel > 0.99f);
        }

        [Fact]
        public void HostileDamageStartsGuardModeAndInsectsAttackTheNearestReachableEnemy()
        {
            ThingWithComps hive = Host.Place(Host.AutoHive, map);
            Host.Tick(2500);
            Pawn walledIn = Host.MakePawn("Megaspider", pirates, map, new IntVec3(20, 0, 20));
            // Every cell closer than 2 to this raider, other than its own, becomes impassable, so
            // the raider cannot be reached.
            foreach (IntVec3 cell in map.AllCells.Where(c => c.DistanceTo(walledIn.Position) > 0f && c.DistanceTo(walledIn.Position) < 2f))
            {
                map.impassable.Add(cell);
            }

            // Seen from the hive, the walled-in raider is about 7.1 cells away and this one about
            // 17.0. Attacking this one shows that the insects skip the nearer enemy they cannot
            // reach.
            Pawn raider = Host.MakePawn("Megaspider", pirates, map, new IntVec3(27, 0, 27));

            hive.TakeDamage(new DamageInfo(10f, raider));
            Assert.StartsWith("状态：护巢战斗", hive.GetInspectString());

            Host.Tick(250);
            Pawn insect = Host.Pawns(map).Single(p => p.Faction == Faction.OfPlayer);
            Assert.Equal(JobDefOf.AttackMelee, insect.CurJob.def);
            Assert.Equal(raider, insect.CurJob.targetA.Thing);
        }

        [Theory]
        [InlineData("button")]
        [InlineData("injured insect")]
        public void GuardModeStartsOnTheButtonOrAnInjuredInsect(string trigger)
        {
            ThingWithComps hive = Host.Place(Host.AutoHive, map);
            Host.Tick(2500);
            if (trigger == "button")
            {
                Host.Press(hive, "让虫族护巢战斗");
            }
            else
            {
                // The injury comes at tick 2500, but guard mode only shows at tick 3000: the text
                // still reads stable at 2999.
                Host.Pawns(map)[0].TakeDamage(new DamageInfo(5f));
                Host.Tick(499);
                Assert.StartsWith("状态：稳定", hive.GetInspectString());
                Host.Tick(1);
            }

            Assert.StartsWith("状态：护巢战斗", hive.GetInspectString());
        }

        [Theory]
        [InlineData("player", 10f)]
        [InlineData("none", 10f)]
        [InlineData("hostile", 0f)]
        public void HiveDamageWithoutAHostileInstigatorOrDamageLeavesGuardModeOff(string instigator, float amount)
        {
            ThingWithComps hive = Host.Place(Host.AutoHive, map);
            Pawn colonist = Host.MakePawn("Colonist", Faction.OfPlayer, map, new IntVec3(3, 0, 3));
            Pawn raider = Host.MakePawn("Megaspider", pirates, map, new IntVec3(5, 0, 5));

            // All three cases must leave the hive stable: damage from a player colonist, damage
            // with no instigator, and zero damage from a hostile raider.
            hive.TakeDamage(new DamageInfo(amount, instigator == "player" ? colonist : instigator == "hostile" ? raider : null));

            Assert.StartsWith("状态：稳定", hive.GetInspectString());
        }

        [Fact]
        public void JellyTimerAndButtonDropStacksOfInsectJellyNearTheHive()
        {
            ThingWithComps hive = Host.Place(Host.AutoHive, map);
            // Jelly is due after 60000 live ticks, which is 24 in-game hours. The button then adds
            // a second stack, and each stack holds 25.
            Host.Tick(59999);
            Assert.DoesNotContain(map.things, t => t.def.defName == "InsectJelly");

            Host.Tick(1);
            Host.Press(hive, "立即生产虫胶");

            Thing[] jelly = map.things.Where(t => t.def.defName == "InsectJelly").ToArray();
            Assert.Equal(2, jelly.Length);
            Assert.All(jelly, j => Assert.Equal(25, j.stackCount));
            Assert.All(jelly, j => Assert.True(j.Position.DistanceTo(hive.Position) < 4f));
        }

        [Fact]
        public void MissingInsectJellyDefLogsItsWarningAndDropsNothing()
        {
            ThingWithComps hive = Host.Place(Host.AutoHive, map);
            ThingDef jellyDef = DefDatabase<ThingDef>.GetNamed("InsectJelly");
            // DefDatabase is shared by every test, so the finally block puts the def back even if
            // the press throws.
            DefDatabase<ThingDef>.Remove(jellyDef);
            try
            {
                Host.Press(hive, "立即生产虫胶");
            }
            finally
            {
                DefDatabase<ThingDef>.Add(jellyDef);
            }

            // Log.Lines is never cleared between tests, so only its last line is checked. The one
            // thing left on the map is the hive itself.
            Assert.Equal("Warning: [AutoInsectHiveMod] 找不到 ThingDef: InsectJelly。", Log.Lines.Last());
            Assert.Single(map.things);
        }

        [Fact]
        public void TimersCountOnlyLiveTicksAndButtonsDoNotResetThem()
        {
            ThingWithComps hive = Host.Place(Host.AutoHive, map);
            Host.Tick(1000);
            Host.Press(hive, "立即孵化虫族");
            // Ticking the hive by hand while it is despawned must not move its timers.
            hive.DeSpawn();
            for (int i = 0; i < 5000; i++)
            {
                hive.Tick();
            }

            GenSpawn.Spawn(hive, Host.Center, map);
            // The live ticks add up to 1000 + 1499 = 2499, so the second insect comes on the next
            // tick. It would come later if the press or the despawn had reset the timer.
            Host.Tick(1499);
            Assert.Single(Host.Pawns(map));

            Host.Tick(1);
            Assert.Equal(2, Host.Pawns(map).Length);
        }

        [Fact]
        public void LoadKeepsGuardModeRegistersInsectsAgainAndRestartsAZeroJellyTimer()
        {
            ThingWithComps hive = Host.Place(Host.AutoHive, map);
            Host.Tick(2500);
            Host.Press(hive, "让虫族护巢战斗");
            Pawn stray = Host.MakePawn("Megascarab", Faction.OfPlayer, map, new IntVec3(2, 0, 2));
            Assert.True(PawnUtility.ShouldSendNotificationAbout(stray));

            // The saved XML is edited so that the stray's ID is added to spawnedPawns and
            // ticksUntilJelly is set to 0.
            string saved = Scribe.SaveThing(hive)
                .Replace("</spawnedPawns>", "<li>" + stray.thingIDNumber + "</li></spawnedPawns>");
            saved = Regex.Replace(saved, "<ticksUntilJelly>\\d+</ticksUntilJelly>", "<ticksUntilJelly>0</ticksUntilJelly>");
            hive.Destroy();
            ThingWithComps loaded = (ThingWithComps)Scribe.LoadThing(saved, map);

            // After loading, the text shows 2 insects (the bred one plus the stray), guard mode
            // kept, and the zero jelly timer restarted at a full 24 hours.
            Assert.Equal(
                "状态：护巢战斗\n下次孵化：约 1 小时后\n下次产出虫胶：约 24 小时后\n已生成虫族：2 / 100\n虫族点数：" +
                Host.Pawns(map).Sum(p => p.kindDef.combatPower) + " / 1000",
                loaded.GetInspectString());
            Assert.False(PawnUtility.ShouldSendNotificationAbout(stray));
        }

        [Fact]
        public void NoticesAreMutedOnlyForHiveInsects()
        {
            Host.Place(Host.AutoHive, map);
            Host.Tick(2500);
            Pawn insect = Host.Pawns(map).Single();
            Pawn colonist = Host.MakePawn("Colonist", Faction.OfPlayer, map, new IntVec3(2, 0, 2));
            Assert.True(BELVELIO_HiveInsectRegistry.IsRegistered(insect));

            // Only the colonist's death may reach the log as a notice.
            insect.Kill();
            colonist.Kill();

            string[] notices = Log.Lines.Where(l => l.StartsWith("Notice:")).ToArray();
            Assert.DoesNotContain("Notice: " + insect + " has died.", notices);
            Assert.Contains("Notice: " + colonist + " has died.", notices);
        }
    }
}

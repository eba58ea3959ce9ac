/*
 * Runs the same cases over all three buildings by their def name, then checks the friendly hive's
 * and the obelisk's caps. Each test places the building at the centre of a new map and works in
 * 2500-tick spawn intervals. Results are read from the pawns on the map, the log and the inspect
 * text.
 */
using System;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace Tests
{
    /// <summary>Cases that all three buildings share, and the other two buildings' own jobs.</summary>
    public class BuildingTests
    {
        private readonly Map map = Host.NewMap();

        [Theory]
        [InlineData(Host.AutoHive, "状态：稳定\n下次孵化：约 1 小时后\n下次产出虫胶：约 24 小时后\n已生成虫族：0 / 100\n虫族点数：0 / 1000")]
        [InlineData(Host.FriendlyHive, "下次生成：约 1 小时后\n已生成虫族：0 / 8")]
        [InlineData(Host.Obelisk, "下次生成：约 1 小时后\n已生成实体：0 / 6")]
        public void InspectTextShowsTimersAndCounts(string defName, string expected)
        {
            ThingWithComps building = Host.Place(defName, map);
            // 1250 ticks is half of the 2500-tick interval, so the half hour left shows as about 1
            // hour.
            Host.Tick(1250);

            Assert.Equal(expected, building.GetInspectString());
        }

        [Theory]
        [InlineData(Host.AutoHive, "立即孵化虫族")]
        [InlineData(Host.FriendlyHive, "立即生成虫族")]
        [InlineData(Host.Obelisk, "强制生成")]
        public void ButtonsSpawnAtOnceOnlyOnStandableUnfoggedCells(string defName, string label)
        {
            ThingWithComps building = Host.Place(defName, map);
            IntVec3 free = new IntVec3(17, 0, 15);
            IntVec3 wall = new IntVec3(13, 0, 15);
            // Every cell except free and wall is fogged, and wall is impassable, so free at (17,
            // 0, 15) is the only cell a pawn may use.
            map.fogged.UnionWith(map.AllCells.Where(c => c != free && c != wall));
            map.impassable.Add(wall);

            Host.Press(building, label);
            Assert.Equal(free, Assert.Single(Host.Pawns(map)).Position);

            map.impassable.Add(free);
            Host.Press(building, label);
            Assert.Single(Host.Pawns(map));
        }

        [Theory]
        [InlineData(Host.AutoHive, typeof(AutoInsectHiveMod.CompProperties_AutoInsectHiveSpawner), "[AutoInsectHiveMod] pawnKinds 为空，无法生成虫族。")]
        [InlineData(Host.FriendlyHive, typeof(FriendlyInsectHiveMod.CompProperties_FriendlyInsectHiveSpawner), "[FriendlyInsectHiveMod] pawnKinds 为空。")]
        [InlineData(Host.Obelisk, typeof(TwistedObeliskSpawner.CompProperties_TwistedObeliskSpawner), "[TwistedObeliskSpawner] pawnKinds 为空。")]
        public void NoKindsLogsTheWarningAndSpawnsNothing(string defName, Type propsType, string warning)
        {
            // Props made by their parameterless constructor carry no pawn kinds and replace the
            // def's own settings.
            Host.Place(defName, map, (CompProperties)Activator.CreateInstance(propsType));
            Host.Tick(2500);

            Assert.Equal("Warning: " + warning, Log.Lines.Last());
            Assert.Empty(Host.Pawns(map));
        }

        [Theory]
        [InlineData(Host.AutoHive)]
        [InlineData(Host.FriendlyHive)]
        [InlineData(Host.Obelisk)]
        public void SaveAndLoadKeepTimerAndInsects(string defName)
        {
            ThingWithComps building = Host.Place(defName, map);
            // At tick 3000 one pawn exists and 2000 ticks remain. The loaded copy must keep that:
            // 1999 more ticks bring nothing, and the 2000th brings the second pawn.
            Host.Tick(3000);
            string text = building.GetInspectString();

            string saved = Scribe.SaveThing(building);
            building.Destroy();
            ThingWithComps loaded = (ThingWithComps)Scribe.LoadThing(saved, map);
            Assert.Equal(text, loaded.GetInspectString());

            Host.Tick(1999);
            Assert.Single(Host.Pawns(map));
            Host.Tick(1);
            Assert.Equal(2, Host.Pawns(map).Length);
            Assert.Contains("：2 / ", loaded.GetInspectString());
        }

        [Fact]
        public void FriendlyHiveSpawnsUpToItsCapWithoutFoodOrRestOrMentalState()
        {
            Host.Place(Host.FriendlyHive, map);
            // Nine intervals would give nine insects, so ending with eight shows the cap.
            Host.Tick(2500 * 9);

            Pawn[] insects = Host.Pawns(map);
            Assert.Equal(8, insects.Length);
            Assert.All(insects, p => Assert.Empty(p.needs.AllNeeds));
            Assert.All(insects, p => Assert.Null(p.mindState.mentalStateHandler.CurStateName));
        }

        [Fact]
        public void ObeliskSpawnsPlayerCreaturesUpToItsCap()
        {
            Host.Place(Host.Obelisk, map);
            Host.Tick(2500 * 7);

            Pawn[] creatures = Host.Pawns(map);
            Assert.Equal(6, creatures.Length);
            Assert.All(creatures, p => Assert.Equal(Faction.OfPlayer, p.Faction));
        }
    }
}

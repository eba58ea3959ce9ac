/*
 * Stand-in for the game: saving a building's data to XML and loading it into a new building. A load
 * runs ExposeData three times, in LoadingVars, ResolvingCrossRefs and PostLoadInit, resolves
 * references by thing ID against the map, and then spawns the building with respawningAfterLoad.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Verse
{
    public enum LoadSaveMode
    {
        Inactive,
        Saving,
        LoadingVars,
        ResolvingCrossRefs,
        PostLoadInit
    }

    public enum LookMode
    {
        Reference
    }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XElement curNode;
        internal static Map loadingMap;

        public static string SaveThing(Thing thing)
        {
            curNode = new XElement("thing",
                new XAttribute("def", thing.def.defName),
                new XAttribute("x", thing.Position.x),
                new XAttribute("z", thing.Position.z));
            Run(thing, LoadSaveMode.Saving);
            return curNode.ToString();
        }

        public static Thing LoadThing(string xml, Map map)
        {
            curNode = XElement.Parse(xml);
            loadingMap = map;
            Thing thing = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed((string)curNode.Attribute("def")));
            Run(thing, LoadSaveMode.LoadingVars);
            Run(thing, LoadSaveMode.ResolvingCrossRefs);
            Run(thing, LoadSaveMode.PostLoadInit);
            IntVec3 position = new IntVec3((int)curNode.Attribute("x"), 0, (int)curNode.Attribute("z"));
            return GenSpawn.Spawn(thing, position, map, true);
        }

        private static void Run(Thing thing, LoadSaveMode newMode)
        {
            mode = newMode;
            thing.ExposeData();
            mode = LoadSaveMode.Inactive;
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default(T))
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                Scribe.curNode.Add(new XElement(label, Convert.ToString(value, CultureInfo.InvariantCulture)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement element = Scribe.curNode.Element(label);
                value = element == null ? defaultValue : (T)Convert.ChangeType(element.Value, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }

    public static class Scribe_Collections
    {
        /// <summary>
        /// Saves each thing's ID; a list with no entry in the save loads as null, and an ID not on
        /// the map as a null item.
        /// </summary>
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode) where T : Thing
        {
            if (Scribe.mode == LoadSaveMode.Saving && list != null)
            {
                Scribe.curNode.Add(new XElement(label, list.Select(t => new XElement("li", t?.thingIDNumber.ToString() ?? "null"))));
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                list = Scribe.curNode.Element(label)?.Elements("li")
                    .Select(li => Scribe.loadingMap.things.Find(t => t.thingIDNumber.ToString() == li.Value) as T)
                    .ToList();
            }
        }
    }
}

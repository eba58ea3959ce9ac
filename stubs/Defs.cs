/*
 * Stand-in for the game: defs, the def database, and the host's start-up that loads the host's own
 * defs and each mod's assembly and Defs/ XML, then runs every [StaticConstructorOnStartup] class.
 * The XML loader fills fields by reflection: text, numbers, enums, types, def names, lists as <li>
 * and nested objects, with a Class attribute naming a subclass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using Verse;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
    }

    /// <summary>
    /// Only two ticker types exist here; the game also has Rare and Long.
    /// </summary>
    public enum TickerType
    {
        Never,
        Normal
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public TickerType tickerType;
        public List<CompProperties> comps = new List<CompProperties>();
    }

    public class PawnKindDef : Def
    {
        public ThingDef race;
        public float combatPower;
        /// <summary>A new pawn of this kind starts in this mental state, if any.</summary>
        public string mentalStateOnGenerate;
    }

    public class JobDef : Def
    {
    }

    public class FleckDef : Def
    {
    }

    public class SoundDef : Def
    {
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute
    {
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> defsByName = new Dictionary<string, T>();

        public static void Add(T def)
        {
            defsByName[def.defName] = def;
        }

        public static void Remove(T def)
        {
            defsByName.Remove(def.defName);
        }

        public static T GetNamed(string defName)
        {
            // GetNamed throws here when the name is missing; the game logs an error and returns
            // null.
            return GetNamedSilentFail(defName) ?? throw new InvalidOperationException("No " + typeof(T).Name + " named " + defName);
        }

        public static T GetNamedSilentFail(string defName)
        {
            defsByName.TryGetValue(defName, out T def);
            return def;
        }
    }

    public static class LoadedModManager
    {
        /// <summary>
        /// Each folder under modsFolder is a mod whose assembly has the folder's name.
        /// </summary>
        public static void LoadAll(string modsFolder)
        {
            XmlDefLoader.LoadDefs(XDocument.Load(typeof(Def).Assembly.GetManifestResourceStream("HostDefs.xml")));
            List<Assembly> assemblies = new List<Assembly>();

            foreach (string modFolder in Directory.GetDirectories(modsFolder).OrderBy(f => f))
            {
                assemblies.Add(Assembly.Load(new AssemblyName(Path.GetFileName(modFolder))));

                foreach (string file in Directory.GetFiles(Path.Combine(modFolder, "Defs"), "*.xml"))
                {
                    XmlDefLoader.LoadDefs(XDocument.Load(file));
                }

                Log.Message("Loaded mod " + Path.GetFileName(modFolder));
            }

            foreach (Type type in assemblies.SelectMany(a => a.GetTypes()))
            {
                if (type.IsDefined(typeof(StaticConstructorOnStartup), false))
                {
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                }
            }
        }
    }

    public static class XmlDefLoader
    {
        public static void LoadDefs(XDocument document)
        {
            foreach (XElement element in document.Root.Elements())
            {
                Type type = FindType(element.Name.LocalName);
                object def = Activator.CreateInstance(type);
                ReadFields(def, element);
                typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new[] { def });
            }
        }

        private static object ReadValue(Type type, XElement element)
        {
            XAttribute classAttribute = element.Attribute("Class");
            if (classAttribute != null)
            {
                type = FindType(classAttribute.Value);
            }

            if (type == typeof(string))
            {
                return element.Value;
            }

            if (type == typeof(Type))
            {
                return FindType(element.Value);
            }

            if (type.IsEnum)
            {
                return Enum.Parse(type, element.Value);
            }

            if (type.IsPrimitive)
            {
                return Convert.ChangeType(element.Value, type, CultureInfo.InvariantCulture);
            }

            if (typeof(Def).IsAssignableFrom(type))
            {
                // A def reference is looked up as soon as it is read, so it fails unless the
                // referenced def was loaded earlier. The game resolves cross-references only after
                // all defs have loaded.
                return typeof(DefDatabase<>).MakeGenericType(type).GetMethod("GetNamed").Invoke(null, new object[] { element.Value });
            }

            object result = Activator.CreateInstance(type);
            if (result is IList list)
            {
                foreach (XElement item in element.Elements("li"))
                {
                    list.Add(ReadValue(type.GetGenericArguments()[0], item));
                }

                return list;
            }

            ReadFields(result, element);
            return result;
        }

        private static void ReadFields(object result, XElement element)
        {
            foreach (XElement child in element.Elements())
            {
                FieldInfo field = result.GetType().GetField(child.Name.LocalName) ??
                    throw new InvalidOperationException(result.GetType().Name + " has no field " + child.Name.LocalName);
                field.SetValue(result, ReadValue(field.FieldType, child));
            }
        }

        private static Type FindType(string name)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(name) ?? assembly.GetType("Verse." + name) ?? assembly.GetType("RimWorld." + name);
                if (type != null)
                {
                    return type;
                }
            }

            throw new InvalidOperationException("No type named " + name);
        }
    }
}

namespace RimWorld
{
    public class NeedDef : Def
    {
        public float fallPerTick;
    }

    public static class NeedDefOf
    {
        public static NeedDef Food => DefDatabase<NeedDef>.GetNamed("Food");
        public static NeedDef Rest => DefDatabase<NeedDef>.GetNamed("Rest");
    }

    public static class JobDefOf
    {
        public static JobDef AttackMelee => DefDatabase<JobDef>.GetNamed("AttackMelee");
    }

    public static class FleckDefOf
    {
        public static FleckDef PsycastAreaEffect => DefDatabase<FleckDef>.GetNamed("PsycastAreaEffect");
    }
}

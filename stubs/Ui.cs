/*
 * Stand-in for the game and Unity: effects and sounds, which are only logged, buttons, a blank
 * texture for icons, and the few Unity types and math the mods call.
 */
using System;
using UnityEngine;

namespace Verse
{
    public struct TargetInfo
    {
        public TargetInfo(IntVec3 cell, Map map)
        {
            Cell = cell;
            Map = map;
        }

        public IntVec3 Cell { get; }

        public Map Map { get; }
    }

    public static class FleckMaker
    {
        public static void ThrowDustPuff(Vector3 loc, Map map, float scale)
        {
            Log.Message("Fleck DustPuff at " + loc);
        }

        public static void Static(IntVec3 cell, Map map, FleckDef def, float scale = 1f)
        {
            Log.Message("Fleck " + def.defName + " at " + cell);
        }
    }

    public class Gizmo
    {
    }

    public class Command_Action : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture2D icon;
        public Action action;
    }

    public static class ContentFinder<T> where T : class, new()
    {
        /// <summary>
        /// This stub ignores the path and returns a new blank object, unlike the game, which loads
        /// the texture found at itemPath.
        /// </summary>
        public static T Get(string itemPath, bool reportFailure = true)
        {
            return new T();
        }
    }
}

namespace Verse.Sound
{
    public static class SoundStarter
    {
        public static void PlayOneShot(this SoundDef soundDef, TargetInfo info)
        {
            Log.Message("Sound " + soundDef.defName + " at " + info.Cell);
        }
    }
}

namespace UnityEngine
{
    /// <summary>A blank texture.</summary>
    public class Texture2D
    {
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString()
        {
            return "(" + x + ", " + y + ", " + z + ")";
        }
    }

    public static class Mathf
    {
        public static int CeilToInt(float f)
        {
            return (int)Math.Ceiling(f);
        }

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }
    }
}

/*
 * Once at game startup, the static constructor applies every Harmony patch class found in this
 * assembly.
 */
using System.Reflection;
using HarmonyLib;
using Verse;

namespace StayAwhile;

[StaticConstructorOnStartup]
public static class StayAwhileMod
{
    static StayAwhileMod()
    {
        var harmony = new Harmony("seldatro.StayAwhile");
        harmony.PatchAll(Assembly.GetExecutingAssembly());
    }
}

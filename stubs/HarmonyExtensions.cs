// Stand-in for one member of the loader's own Harmony build that Lib.Harmony (the real Harmony,
// used here) lacks.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}

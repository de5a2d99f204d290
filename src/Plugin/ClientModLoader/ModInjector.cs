/*
 * These Harmony patches add the workshop IDs in Mods to the mods a world downloads and loads. The
 * download prefix appends the IDs to a copy of the world list, and on clients it also fills their
 * dependencies. After a successful download, the postfix records the injected mods and their
 * unlisted dependencies in AdditionalFilledModItems and merges the downloaded data back into the
 * world's own list. Definition loading and script loading then work on copies with those filled
 * items appended.
 */
using System.Collections.Immutable;
using System.Reflection.Emit;
using HarmonyLib;
using NLog;
using Sandbox.Definitions;
using Sandbox.Engine.Networking;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using VRage.Game;
using VRage.GameServices;

namespace Plugin.ClientModLoader;

[HarmonyPatch]
static class ModInjector
{
    private static readonly Logger Log = NLog.LogManager.GetCurrentClassLogger();
    /// <summary>
    /// These are workshop IDs to inject. AppendToList, the download postfix and the patched count
    /// in DownloadModsAsync all read this set.
    /// </summary>
    public static HashSet<ulong> Mods = new();

    /// <summary>
    /// While this list is empty, AppendToList falls back to bare ModItems built from Mods, which
    /// carry no downloaded data.
    /// </summary>
    static readonly List<MyObjectBuilder_Checkpoint.ModItem> AdditionalFilledModItems = [];

    [HarmonyPatch(typeof(MyWorkshop), nameof(MyWorkshop.DownloadWorldModsBlockingInternal))]
    [HarmonyPrefix]
    static void DownloadModsBlockingPrefix(ref List<MyObjectBuilder_Checkpoint.ModItem> mods, ref List<MyObjectBuilder_Checkpoint.ModItem> __state)
    {
        // Clearing here stops filled items from an earlier world download being appended to this
        // one.
        AdditionalFilledModItems.Clear();
        // This keeps the caller's original list, because AppendToList replaces mods with a copy.
        // The postfix uses it to tell world mods from injected ones.
        __state = mods;
        AppendToList(ref mods);

        // Client should fill dependencies of injected mods for Steam to download workshop by request
        if (Sync.IsServer)
            return;

        MyWorkshop.AddModDependencies(mods, []);
    }

    [HarmonyPatch(typeof(MyWorkshop), nameof(MyWorkshop.DownloadWorldModsBlockingInternal))]
    [HarmonyPostfix]
    static void DownloadModsBlockingPostfix(MyWorkshop.ResultData __result, List<MyObjectBuilder_Checkpoint.ModItem> mods, List<MyObjectBuilder_Checkpoint.ModItem> __state)
    {
        // A failed download records nothing, so later loading steps fall back to the bare IDs.
        if (__result.Result != MyGameServiceCallResult.OK)
            return;

        try
        {
            var worldModIds = __state.Select(b => b.PublishedFileId).ToImmutableHashSet();
            // Local mods, which have ID 0, are left out. A duplicate ID would make
            // ToImmutableDictionary throw.
            var downloadedSteamMods = mods.Where(b => b.PublishedFileId != 0).ToImmutableDictionary(b => b.PublishedFileId);

            // Example: if the world lists IDs {1,2} and Mods holds {2,3}, then only mod 3 counts
            // as injected.
            var injectedMods = mods
                .IntersectBy(Mods, b => b.PublishedFileId)
                .ExceptBy(worldModIds, b => b.PublishedFileId)
                .ToDictionary(b => b.PublishedFileId);
            // ...and their dependencies that the world does not list, from the downloaded mods.
            foreach (var dependencyId in injectedMods.Values
                         .SelectMany(b => b.GetModData().Dependencies).Distinct().ToArray())
            {
                if (worldModIds.Contains(dependencyId))
                    continue;
                // The indexer throws if a dependency was not downloaded. TryAdd keeps an entry
                // that is already present.
                injectedMods.TryAdd(dependencyId, downloadedSteamMods[dependencyId]);
            }
            AdditionalFilledModItems.AddRange(injectedMods.Values);

            // The remaining mods are merged into the world list, so the caller sees downloaded
            // data for mods the world already had.
            foreach (var mod in mods.Where(b => !injectedMods.ContainsKey(b.PublishedFileId)))
            {
                // Copy mod properties like basic version, but without data to make Steam engine happy
                var same = __state.FindIndex(b => mod.PublishedFileId != 0
                    ? b.PublishedFileId == mod.PublishedFileId && b.PublishedServiceName == mod.PublishedServiceName
                    : b.Name == mod.Name);
                if (same != -1)
                {
                    var b = __state[same];
                    if (mod.IsModData()) // Mod data is needed for script mods
                        b.SetModData(mod.GetModData());
                    b.FriendlyName = mod.FriendlyName;
                    __state[same] = b;
                }
                else
                {
                    // Add a new one to be able to fill it in later loading steps
                    __state.Add(mod);
                }
            }
        }
        catch (Exception e)
        {
            Log.Error(e, "Failed to inject mods");
            // The exception is rethrown after logging, so the download call fails rather than
            // continuing with a half-merged list.
            throw;
        }
    }

    [HarmonyPatch(typeof(MyWorkshop), nameof(MyWorkshop.DownloadModsAsync))]
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> DownloadModsAsyncTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        // The patch finds the first List.Count getter call and adds Mods.Count to the value it
        // pushes. For example, 5 world mods plus 2 IDs gives 7.
        var getCount = AccessTools.PropertyGetter(typeof(List<MyObjectBuilder_Checkpoint.ModItem>), nameof(List<MyObjectBuilder_Checkpoint.ModItem>.Count));
        var matcher = new CodeMatcher(instructions)
            .SearchForward(b => b.Calls(getCount))
            .Advance(1);
        return matcher.Insert(CodeInstruction.LoadField(typeof(ModInjector), nameof(Mods)), new CodeInstruction(OpCodes.Callvirt, AccessTools.PropertyGetter(typeof(HashSet<ulong>), nameof(HashSet<ulong>.Count))), new CodeInstruction(OpCodes.Add)).Instructions();
    }

    [HarmonyPatch(typeof(MyDefinitionManager), nameof(MyDefinitionManager.LoadData))]
    [HarmonyPrefix]
    static void LoadDefinitionsPrefix(ref List<MyObjectBuilder_Checkpoint.ModItem> mods)
    {
        // Definitions load from an augmented copy, so the caller's list is left unchanged.
        AppendToList(ref mods);
    }

    [HarmonyPatch(typeof(MyScriptManager), nameof(MyScriptManager.LoadData))]
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> LoadScriptsTranspiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        var getStatic = AccessTools.PropertyGetter(typeof(MySession), nameof(MySession.Static));
        var getMods = AccessTools.PropertyGetter(typeof(MySession), nameof(MySession.Mods));
        // A prologue reads MySession.Static.Mods into a local. The label marks the original first
        // instruction, so a null list skips the append, and otherwise AppendToList replaces the
        // local by reference.
        var prepare = new CodeMatcher(instructions, generator)
            .Start()
            .DeclareLocal(typeof(List<MyObjectBuilder_Checkpoint.ModItem>), out var modsLocal)
            .CreateLabel(out var skipMods)
            .InsertAndAdvance(new CodeInstruction(OpCodes.Call, getStatic), new CodeInstruction(OpCodes.Call, getMods), new CodeInstruction(OpCodes.Stloc, modsLocal), new CodeInstruction(OpCodes.Ldloc, modsLocal), new CodeInstruction(OpCodes.Brfalse, skipMods), new CodeInstruction(OpCodes.Ldloca, modsLocal), CodeInstruction.Call(typeof(ModInjector), nameof(AppendToList)));

        return prepare
            .MatchStartForward([
                CodeMatch.Calls(getStatic),
                CodeMatch.Calls(getMods)
            ])
            .Repeat(a =>
            {
                // Each later Static.Mods pair becomes a load of the local plus a nop. This keeps
                // the instruction count the same.
                a.SetAndAdvance(OpCodes.Ldloc, modsLocal).SetAndAdvance(OpCodes.Nop, null);
            })
            .Instructions();
    }

    private static void AppendToList(ref List<MyObjectBuilder_Checkpoint.ModItem> mods)
    {
        // Copying first means the list owned by the caller is never mutated.
        mods = mods.ToList();
        if (AdditionalFilledModItems.Count > 0)
        {
            mods.AddRange(AdditionalFilledModItems);
        }
        else
        {
            // IDs that are already present are skipped. Each missing ID gets a new item with the
            // "Steam" service name.
            foreach (var mod in Mods)
            {
                if (!mods.Exists(m => m.PublishedFileId == mod))
                    mods.Add(new MyObjectBuilder_Checkpoint.ModItem(mod, "Steam"));
            }
        }
    }
}

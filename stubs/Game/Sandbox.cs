// Stand-in for the game's Sandbox assemblies: the workshop download that reads the workshop folder, the
// session, and definitions and scripts that keep the mods they loaded. See README.md.
using System.Runtime.CompilerServices;
using Steamworks;
using VRage.Game;
using VRage.GameServices;
using ModItem = VRage.Game.MyObjectBuilder_Checkpoint.ModItem;

namespace Sandbox.Game.Multiplayer
{
    public static class Sync
    {
        public static bool IsServer { get; set; }
    }
}

namespace Sandbox.Game.World
{
    public class MySession
    {
        public static MySession Static { get; set; } = null!;
        public List<ModItem> Mods { get; set; } = [];
    }

    public static class MyScriptManager
    {
        public static List<ModItem> LoadedMods = [];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadData() => LoadedMods = MySession.Static.Mods.ToList();
    }
}

namespace Sandbox.Definitions
{
    public static class MyDefinitionManager
    {
        public static List<ModItem> LoadedMods = [];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadData(List<ModItem> mods) => LoadedMods = mods;
    }
}

namespace Sandbox.Engine.Networking
{
    using Sandbox.Game.Multiplayer;

    public static class MyWorkshop
    {
        public struct ResultData
        {
            public MyGameServiceCallResult Result;
        }

        /// <summary>Fills each workshop mod's data and friendly name; fails when an item is missing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ResultData DownloadWorldModsBlockingInternal(List<ModItem> mods)
        {
            if (Sync.IsServer)
                AddModDependencies(mods, []);
            for (var i = 0; i < mods.Count; i++)
            {
                var mod = mods[i];
                if (mod.PublishedFileId == 0)
                    continue;
                if (WorkshopItem.Read(mod.PublishedFileId) is not { } item)
                    return new ResultData { Result = MyGameServiceCallResult.Fail };
                mod.SetModData(new MyWorkshopItem { Dependencies = [.. item.Dependencies ?? []] });
                mod.FriendlyName = item.Title;
                mods[i] = mod;
            }
            return new ResultData { Result = MyGameServiceCallResult.OK };
        }

        /// <summary>Appends the missing dependencies of every listed mod, once each.</summary>
        public static void AddModDependencies(List<ModItem> mods, HashSet<ulong> visited)
        {
            for (var i = 0; i < mods.Count; i++)
                foreach (var dependency in WorkshopItem.Read(mods[i].PublishedFileId)?.Dependencies ?? [])
                    if (visited.Add(dependency) && !mods.Exists(m => m.PublishedFileId == dependency))
                        mods.Add(new ModItem(dependency, "Steam"));
        }

        /// <summary>Counts the mods first, then downloads them on a task and reports the total and the result.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task DownloadModsAsync(List<ModItem> mods, Action<int, ResultData> onFinished)
        {
            var total = mods.Count;
            return Task.Run(() => onFinished(total, DownloadWorldModsBlockingInternal(mods)));
        }
    }
}

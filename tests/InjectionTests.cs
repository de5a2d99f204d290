/*
 * Checks that a mod installed through the window joins the mods a world loads, both on a joining
 * client through DownloadModsAsync and on the world's server through
 * DownloadWorldModsBlockingInternal. Each test installs Drill Pack with Game and puts a world's
 * mod list in MySession.Static. It then downloads, loads definitions and scripts, and compares
 * both loaded lists as strings.
 */
using Sandbox.Definitions;
using Sandbox.Engine.Networking;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using VRage.GameServices;
using Xunit;
using ModItem = VRage.Game.MyObjectBuilder_Checkpoint.ModItem;

namespace Plugin.ClientModLoader.Tests;

public class InjectionTests
{
    /// <summary>
    /// The installed pair as it loads after the world's own mods: Drill Pack 1005 depending on
    /// 2001, then the Core Library 2001 with no dependencies.
    /// </summary>
    const string Injected = "1005 Drill Pack [2001], 2001 Core Library []";

    /// <summary>Installs Drill Pack, which needs the Core Library, through the window.</summary>
    static Game InstallDrillPack(bool server)
    {
        // Sync.IsServer is static, so each test sets it instead of inheriting the last test's
        // value.
        Sync.IsServer = server;
        var game = new Game();
        game.Open();
        // The first click selects the row; Install then acts on that selection.
        game.Click("Drill Pack");
        game.Click("Install");
        return game;
    }

    static List<ModItem> World(params ulong[] ids)
    {
        // The returned list is the one the session holds, so changes the download makes to it show
        // in the caller's list.
        MySession.Static = new MySession { Mods = ids.Select(id => new ModItem(id, "Steam")).ToList() };
        return MySession.Static.Mods;
    }

    /// <summary>
    /// Mods carrying mod data print their dependency ids in brackets; others print their service
    /// name, so an unmerged entry reads as "Steam".
    /// </summary>
    static string Show(List<ModItem> mods) => string.Join(", ", mods.Select(m =>
        $"{m.PublishedFileId} {m.FriendlyName}" + (m.IsModData() ? $" [{string.Join(" ", m.GetModData().Dependencies)}]" : $"{m.PublishedServiceName}")));

    /// <summary>Definitions and scripts, which load the same mods.</summary>
    static string Load(List<ModItem> world)
    {
        MyDefinitionManager.LoadData(world);
        MyScriptManager.LoadData();
        Assert.Equal(Show(MyDefinitionManager.LoadedMods), Show(MyScriptManager.LoadedMods));
        return Show(MyScriptManager.LoadedMods);
    }

    [Fact]
    public async Task AClientJoiningAWorldGetsTheInstalledModAndItsDependency()
    {
        using var game = InstallDrillPack(server: false);
        var world = World(3001);
        var total = 0;
        await MyWorkshop.DownloadModsAsync(world, (count, _) => total = count);

        Assert.Equal(2, total);
        Assert.Equal("3001 Planet Pack [3002], 3002 Planet Textures []", Show(world));
        Assert.Equal("3001 Planet Pack [3002], 3002 Planet Textures [], " + Injected, Load(world));
    }

    [Fact]
    public void TheWorldsServerGetsThemToo()
    {
        using var game = InstallDrillPack(server: true);
        var world = World(3001);
        Assert.Equal(MyGameServiceCallResult.OK, MyWorkshop.DownloadWorldModsBlockingInternal(world).Result);
        Assert.Equal("3001 Planet Pack [3002], 3002 Planet Textures [], " + Injected, Load(world));
    }

    [Fact]
    public async Task AFailedDownloadMergesNothingAndLoadsTheInstalledModBare()
    {
        using var game = InstallDrillPack(server: false);
        var world = World(3001, 4040);
        await MyWorkshop.DownloadModsAsync(world, (_, _) => { });

        Assert.Equal("3001 Steam, 4040 Steam", Show(world));
        // After the failed download the world keeps its bare entries and the installed mod is
        // appended without data, so 2001 is never added.
        Assert.Equal("3001 Steam, 4040 Steam, 1005 Steam", Load(world));
    }

    [Fact]
    public async Task AnInstalledModTheWorldListsIsNotAddedTwice()
    {
        using var game = InstallDrillPack(server: false);
        var world = World(1005);
        await MyWorkshop.DownloadModsAsync(world, (_, _) => { });
        Assert.Equal(Injected, Load(world));
    }
}

// The example host: plays the launcher's and the game's part for the plug-in. It reads commands from
// standard input and prints the frame after each. See README.md.
using CringePlugins.Config;
using CringePlugins.Render;
using CringePlugins.Services;
using ImGuiNET;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using Sandbox.Definitions;
using Sandbox.Engine.Networking;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using Steamworks;
using VRage.FileSystem;
using ModItem = VRage.Game.MyObjectBuilder_Checkpoint.ModItem;

// The first argument is the data folder; workshop items, the image cache and config files all live
// under it, and running without an argument throws.
var data = args[0];
LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().WriteToConsole());
SteamUGC.WorkshopFolder = Path.Join(data, "workshop");
MyFileSystem.WorkshopBrowserPath = Path.Join(data, "cache");
// Services are registered before the plug-in is created. The RenderHandler constructor below
// creates the ImGui context and makes itself Current, so both are in place before Init.
GameServicesExtension.Services = new ServiceCollection()
    .AddSingleton(new ConfigHandler(Path.Join(data, "config")))
    .AddSingleton<IImGuiImageService, ImGuiImageService>()
    .BuildServiceProvider();
var render = new RenderHandler();
var plugin = new Plugin.ClientModLoader.Plugin();
plugin.Init(render);

while (Console.ReadLine() is { } line)
{
    // Only the first space splits the command from its argument, so a click or hover label may
    // contain spaces. For type, the label ends at the next space and the text keeps the rest.
    var words = line.Split(' ', 2);
    var rest = words.ElementAtOrDefault(1) ?? "";
    switch (words[0])
    {
        case "open":
            plugin.OpenConfigDialog();
            break;
        case "frame":
            break;
        case "click":
            ImGui.Click(rest);
            break;
        case "type":
            var input = rest.Split(' ', 2);
            ImGui.Type(input[0], input.ElementAtOrDefault(1) ?? "");
            break;
        case "hover":
            ImGui.Hover(rest);
            break;
        // Ids are comma-separated: "host 10,20" loads a world with mods 10 and 20 as its own
        // server. A part that is not a number makes ulong.Parse throw, which ends the host.
        case "join" or "host":
            Join(rest.Split(',').Select(ulong.Parse), words[0] == "host");
            break;
        default:
            Console.WriteLine("commands: open, frame, click LABEL, type LABEL TEXT, hover LABEL, join ID,..., host ID,...");
            // An unknown command only prints the usage; continue skips the two frames and the
            // screen print.
            continue;
    }
    // The input acts in the first frame; the second shows what it changed.
    render.OnFrame();
    render.OnFrame();
    Console.WriteLine($"--- frame after: {line}");
    foreach (var row in ImGui.Screen)
        Console.WriteLine(row);
}

// A world that lists these mods, joined by a client or loaded by its own server.
static void Join(IEnumerable<ulong> ids, bool server)
{
    // This is set first because the stub download appends missing dependencies to the list only
    // when running as server.
    Sync.IsServer = server;
    var mods = ids.Select(id => new ModItem(id, "Steam")).ToList();
    MySession.Static = new MySession { Mods = mods };
    if (server)
        Console.WriteLine($"DownloadWorldModsBlockingInternal: {MyWorkshop.DownloadWorldModsBlockingInternal(mods).Result}");
    else
        MyWorkshop.DownloadModsAsync(mods, (total, result) => Console.WriteLine($"DownloadModsAsync: {total} mods, {result.Result}")).Wait();
    // ModItem is a struct, and the download writes each updated copy back into this same list, so
    // friendly names and dependency data show here.
    Print("world", mods);
    MyDefinitionManager.LoadData(mods);
    Print("definitions", MyDefinitionManager.LoadedMods);
    MyScriptManager.LoadData();
    Print("scripts", MyScriptManager.LoadedMods);
}

static void Print(string step, List<ModItem> mods) => Console.WriteLine($"{step}: " + string.Join(", ", mods.Select(m =>
    $"{m.PublishedFileId} {m.PublishedServiceName} '{m.FriendlyName}' " + (m.IsModData() ? $"needs [{string.Join(" ", m.GetModData().Dependencies)}]" : "no data"))));

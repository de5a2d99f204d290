using System.Net;
using System.Net.Sockets;
using System.Text;
using CringePlugins.Config;
using CringePlugins.Render;
using CringePlugins.Services;
using HarmonyLib;
using ImGuiNET;
using Microsoft.Extensions.DependencyInjection;
using Steamworks;
using VRage.FileSystem;

namespace Plugin.ClientModLoader.Tests;

/// <summary>
/// The launcher and the game around one start of the plug-in, as the example host joins them: the
/// sample's workshop, and a whitelist served on 127.0.0.1 (the sample's mods.json unless given; null
/// answers 404). Config and cache live in Dir, which a later start may share.
/// </summary>
sealed class Game : IDisposable
{
    public static readonly string Data = Path.Join(AppContext.BaseDirectory, "../../../../examples/data");
    public readonly string Dir;
    readonly HttpListener _server = new();
    readonly RenderHandler _render = new();
    public readonly Plugin Plugin = new();

    public Game(string? whitelist = "", string? dir = null)
    {
        Dir = dir ?? Directory.CreateTempSubdirectory().FullName;
        var body = whitelist == "" ? File.ReadAllText(Path.Join(Data, "mods.json")) : whitelist;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server.Prefixes.Add($"http://127.0.0.1:{port}/");
        _server.Start();
        _ = Serve(body);
        Environment.SetEnvironmentVariable("MODS_WHITELIST_URL", $"http://127.0.0.1:{port}/mods.json");

        SteamUGC.WorkshopFolder = Path.Join(Data, "workshop");
        MyFileSystem.WorkshopBrowserPath = Path.Join(Dir, "cache");
        GameServicesExtension.Services = new ServiceCollection()
            .AddSingleton(new ConfigHandler(Path.Join(Dir, "config")))
            .AddSingleton<IImGuiImageService, ImGuiImageService>()
            .BuildServiceProvider();
        // The launcher starts a plug-in once per process; earlier tests' patches go first.
        new Harmony("Plugin.ClientModLoader").UnpatchAll("Plugin.ClientModLoader");
        Plugin.Init(this);
    }

    async Task Serve(string? body)
    {
        while (_server.IsListening)
        {
            var context = await _server.GetContextAsync();
            context.Response.StatusCode = body == null ? 404 : 200;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body ?? ""));
            context.Response.Close();
        }
    }

    public IReadOnlyList<string> Frame()
    {
        _render.OnFrame();
        return ImGui.Screen;
    }

    /// <summary>The frame after the one in which the click acts.</summary>
    public IReadOnlyList<string> Click(string label)
    {
        ImGui.Click(label);
        Frame();
        return Frame();
    }

    /// <summary>Opens the window and draws frames until the list has loaded.</summary>
    public IReadOnlyList<string> Open()
    {
        Plugin.OpenConfigDialog();
        for (var until = DateTime.Now.AddSeconds(10); DateTime.Now < until; Thread.Sleep(20))
            if (!Frame().Contains("Loading..."))
                break;
        return ImGui.Screen;
    }

    public void Dispose() => _server.Close();
}

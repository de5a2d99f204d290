/*
 * On Init, applies every Harmony patch in this assembly, registers a mod-list render component and
 * gives ModInjector that component's installed list.
 */
using System;
using CringePlugins.Render;
using HarmonyLib;
using VRage.Plugins;

namespace Plugin.ClientModLoader;

public class Plugin : IPlugin, IDisposable
{
    ModListComponent? _component;

    public void Dispose()
    {
    }

    public void Init(object gameInstance)
    {
        var harmony = new Harmony("Plugin.ClientModLoader");
        harmony.PatchAll(typeof(Plugin).Assembly);
        RenderHandler.Current.RegisterComponent(_component = new ModListComponent());
        ModInjector.Mods = _component.Installed;
    }

    public void Update()
    {
    }

    public void OpenConfigDialog()
    {
        // Before Init runs, the component is null, so opening the config dialog does nothing.
        if(_component != null)
            _component.Visible = true;
    }
}

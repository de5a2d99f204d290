/*
 * Shows an ImGui window listing whitelisted Steam Workshop mods and lets the user mark each one as
 * installed. On construction it downloads a JSON whitelist, builds the ID array and ID lookup from
 * it, and then queries Steam UGC details for those IDs. The Search button reruns that query. Both
 * the download and each refresh are stored in _searchTask, which OnFrame checks every frame to
 * show loading or error text in place of the list. Each query result becomes a ModItem that merges
 * Steam details with whitelist fields and starts its own thumbnail download, which the detail pane
 * polls until it finishes.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Numerics;
using System.Security.Cryptography;
using CringePlugins.Abstractions;
using CringePlugins.Config;
using CringePlugins.Services;
using ImGuiNET;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using Plugin.ClientModLoader.Utils;
using Steamworks;
using VRage;
using VRage.FileSystem;

namespace Plugin.ClientModLoader;

public class ModListComponent : IRenderComponent
{
    private readonly IImGuiImageService _imageService = GameServicesExtension.Services.GetRequiredService<IImGuiImageService>();
    private readonly ConfigHandler _configHandler = GameServicesExtension.Services.GetRequiredService<ConfigHandler>();
    /// <summary>
    /// Holds installed mod IDs under the "mods" config key; Installed returns this same set, so
    /// edits through Installed change the config value in place.
    /// </summary>
    private readonly ConfigReference<HashSet<ulong>> _config;

    private string _searchQuery = string.Empty;
    /// <summary>
    /// Workshop IDs in whitelist order, sent in full with every UGC details query; this is empty
    /// until the whitelist download finishes.
    /// </summary>
    private PublishedFileId_t[] _mods = [];
    /// <summary>
    /// Whitelist entries keyed by ID, read during refresh to merge the tooltip, author, description
    /// and hidden flag into each Steam result.
    /// </summary>
    private ImmutableDictionary<ulong, WhitelistItem> _whitelist = ImmutableDictionary<ulong, WhitelistItem>.Empty;
    /// <summary>
    /// Replaced as a whole at the end of each successful refresh and never edited in place, so a
    /// frame draws either the old list or the new one.
    /// </summary>
    private List<ModItem> _modList = [];
    /// <summary>
    /// The latest download or refresh task; while it runs, or after it fails, the window shows
    /// status text instead of the list.
    /// </summary>
    private Task? _searchTask;
    /// <summary>
    /// Whether the query that produced _modList was blank; hidden mods are only filtered out of the
    /// table in that case.
    /// </summary>
    private bool _searchEmpty;
    private bool _showHidden;
    private ModItem? _selected;
    public HashSet<ulong> Installed => _config.Value;
    private bool _markdownRenderFailed;
    private bool _visible;

    public bool Visible { get => _visible; set => _visible = value; }

    public ModListComponent()
    {
        _config = _configHandler.RegisterConfig("mods", new HashSet<ulong>());
        // Storing the download in _searchTask makes the first frames show "Loading...", and any
        // download or query exception is printed in the window.
        _searchTask = DownloadWhitelist();
    }

    private async Task DownloadWhitelist()
    {
        using var client = new HttpClient();

        // The environment variable overrides the default whitelist location; a null body leaves
        // _mods and _whitelist empty.
        var whitelist = await client.GetFromJsonAsync<Whitelist>(Environment.GetEnvironmentVariable("MODS_WHITELIST_URL") ?? "https://downloads.example/CringeLauncher/mods.json");

        if (whitelist == null)
            return;
        
        var mods = new List<PublishedFileId_t>();
        var builder = ImmutableDictionary.CreateBuilder<ulong, WhitelistItem>();
        foreach (var item in whitelist.Mods)
        {
            mods.Add(new PublishedFileId_t(item.Id));
            // The builder's Add throws on a duplicate Id, which faults the task, and the window
            // then shows that error.
            builder.Add(item.Id, item);
        }

        _mods = mods.ToArray();
        _whitelist = builder.ToImmutable();
        
        // Runs only after both fields are assigned, because the query sends _mods and the result
        // handling reads _whitelist.
        await RefreshAsync();
    }

    public void OnFrame()
    {
        if(!Visible)
            return;
        
        ImGui.SetNextWindowSize(new Vector2(700, 500), ImGuiCond.FirstUseEver);

        try
        {
            // When Begin returns false, the early return still reaches the finally block, which
            // calls End as ImGui requires after every Begin; the close button clears _visible
            // through the ref.
            if(!ImGui.Begin("Mod List", ref _visible))
                return;
        
            ImGui.InputText("##searchbox", ref _searchQuery, 256);
            ImGui.SameLine();
            if (ImGui.Button("Search"))
            {
                // Ends this frame early; the next frame sees the unfinished task and shows
                // "Loading...".
                _searchTask = RefreshAsync();
                return;
            }

            ImGui.SameLine();
            ImGui.Checkbox("Show Hidden", ref _showHidden);
            
            ImGui.Spacing();

            if (_searchTask is { } task)
            {
                if (!task.IsCompleted)
                {
                    ImGui.TextDisabled("Loading...");
                    return;
                }
                
                if (!task.IsCompletedSuccessfully)
                {
                    ImGui.TextDisabled("Failed to load plugins list");
                    
                    if(_searchTask.Exception == null)
                        return;
                    
                    // A faulted task wraps its errors in an AggregateException, so each inner
                    // exception gets its own line.
                    foreach (var exc in _searchTask.Exception.InnerExceptions)
                    {
                        ImGui.TextWrapped($"{exc.GetType()}: {exc.Message}");
                    }
                    
                    return;
                }
            }

            // Also reached when the whitelist is empty or Steam returned no matching items.
            if (_modList.Count == 0)
            {
                ImGui.TextDisabled("Nothing found");
                return;
            }

            ImGui.BeginChild("List", new Vector2(400, 0), ImGuiChildFlags.Borders | ImGuiChildFlags.ResizeX);

            if (ImGui.BeginTable("AvailableModsTable", 2, ImGuiTableFlags.Resizable
                                                          | ImGuiTableFlags.SizingStretchProp
                                                          | ImGuiTableFlags.ScrollY))
            {
                ImGui.TableSetupColumn("Name", ImGuiTableColumnFlags.None, 0.75f);
                ImGui.TableSetupColumn("Installed", ImGuiTableColumnFlags.None, 0.25f);
                ImGui.TableHeadersRow();

                foreach (var mod in _modList)
                {
                    var installed = Installed.Contains(mod.Id);
                    // Installed mods always show; a hidden, uninstalled mod is skipped only when
                    // the checkbox is off and the query behind the list was blank.
                    if (!installed && !_showHidden && _searchEmpty && mod.Hidden)
                        continue;

                    ImGui.TableNextRow();
                    ImGui.TableNextColumn();

                    // Record equality compares every member, including ThumbnailTask, so an item
                    // from a later refresh never equals the old selection.
                    var selected = _selected == mod;
                    if (ImGui.Selectable(mod.Name, ref selected, ImGuiSelectableFlags.SpanAllColumns))
                    {
                        // Clicking the selected row again clears the selection; resetting the flag
                        // lets the next mod try rich rendering again.
                        _selected = selected ? mod : null;
                        _markdownRenderFailed = false;
                    }

                    if (!string.IsNullOrEmpty(mod.Summary) && ImGui.IsItemHovered(ImGuiHoveredFlags.ForTooltip))
                        ImGui.SetTooltip(mod.Summary);

                    ImGui.TableNextColumn();
                    ImGui.TextColored(installed ? new Vector4(0, 1, 0, 1) : new Vector4(1, 0, 0, 1),
                        installed ? "Installed" : "Not Installed");
                }

                ImGui.EndTable();
            }

            ImGui.EndChild();

            ImGui.SameLine();

            ImGui.BeginGroup();

            // The negative height leaves one framed row below the pane for the Install/Uninstall
            // button.
            ImGui.BeginChild("Mod View", new Vector2(0, -ImGui.GetFrameHeightWithSpacing()));

            if (_selected != null)
            {
                ImGui.Text(_selected.Name);
                ImGui.Separator();

                // Draws the image only after the thumbnail task succeeds with a path; a pending
                // task or a null path draws nothing.
                if (_selected.ThumbnailTask
                    is { IsCompletedSuccessfully: true, Result: not null } thumbnailPathTask)
                {
                    var img = _imageService.GetFromPath(thumbnailPathTask.Result);

                    var size = img.Size;
                    if (size.X > 256 || size.Y > 256)
                    {
                        // Shrinks to fit 256 while keeping the aspect ratio, e.g. 512x256 gives
                        // scale min(0.5, 1) = 0.5 and draws at 256x128.
                        var scale = Math.Min(256 / size.X, 256 / size.Y);
                        size = new Vector2(size.X * scale, size.Y * scale);
                    }

                    ImGui.Image(img, size);
                }

                if (ImGui.BeginTabBar("##ModViewTabs"))
                {
                    // This tab appears only when the whitelist entry has its own description.
                    if (!string.IsNullOrEmpty(_selected.Description) && ImGui.BeginTabItem("Description"))
                    {
                        ImGui.TextWrapped(_selected.Description);
                        ImGui.EndTabItem();
                    }

                    if (ImGui.BeginTabItem("Mod Description"))
                    {
                        var modDesc = string.IsNullOrEmpty(_selected.ModDescription)
                            ? "Nothing."
                            : _selected.ModDescription;

                        // After one markdown failure, the plain text is shown for the rest of this
                        // selection, so the error is not thrown and logged on every frame.
                        if (_markdownRenderFailed)
                        {
                            ImGui.TextDisabled("Failed to render mod description");
                            ImGui.TextWrapped(modDesc);
                        }
                        else
                        {
                            try
                            {
                                SteamRichTextRenderer.Text(modDesc, _imageService);
                            }
                            catch (InvalidMarkdownException e)
                            {
                                Log.Error(e, $"Failed to render mod description for {_selected.Name}");
                                _markdownRenderFailed = true;
                            }
                        }

                        ImGui.EndTabItem();
                    }

                    if (ImGui.BeginTabItem("Details"))
                    {
                        ImGui.TextLinkOpenURL("Mod URL", _selected.Url);
                        ImGui.Text("Author:");
                        ImGui.SameLine();
                        ImGui.TextWrapped(_selected.Author);
                        ImGui.Text("Created:");
                        ImGui.SameLine();
                        // Created and Updated are Unix seconds, formatted with the "g" short date
                        // and time pattern of the current culture.
                        ImGui.TextWrapped(DateTimeOffset.FromUnixTimeSeconds(_selected.Created).ToString("g"));
                        ImGui.Text("Updated:");
                        ImGui.SameLine();
                        ImGui.TextWrapped(DateTimeOffset.FromUnixTimeSeconds(_selected.Updated).ToString("g"));

                        ImGui.EndTabItem();
                    }

                    ImGui.EndTabBar();
                }
            }

            ImGui.EndChild();

            if (_selected != null)
            {
                var installed = Installed.Contains(_selected.Id);
                // Toggles the ID in the shared set, then Save pushes the set back through the
                // config reference.
                if (ImGui.Button(installed ? "Uninstall" : "Install"))
                {
                    if (installed)
                        Installed.Remove(_selected.Id);
                    else
                        Installed.Add(_selected.Id);

                    Save();
                }
            }

            ImGui.EndGroup();
        }
        finally
        {
            ImGui.End();
        }
    }

    /// <summary>
    /// ThumbnailTask starts during refresh and is only checked when drawing. The image appears once
    /// the task has completed with a path.
    /// </summary>
    private record ModItem(
        ulong Id,
        string Name,
        string Summary,
        string Description,
        string ModDescription,
        string Url,
        long Created,
        long Updated,
        string Author,
        Task<string?> ThumbnailTask,
        bool Hidden);

    private void Save()
    {
        // Installed already returns _config.Value, so this assigns the same set instance back
        // through the setter after the in-place change.
        _config.Value = Installed;
    }

    private async Task RefreshAsync()
    {
        // The query covers exactly the whitelist IDs; ulong.MaxValue is Steam's invalid query
        // handle, and throwing here faults the refresh task.
        var handle = SteamUGC.CreateQueryUGCDetailsRequest(_mods, (uint)_mods.Length);
        if (handle.m_UGCQueryHandle == ulong.MaxValue)
            throw new Exception("Failed to create UGC request");

        // These are captured before the await, so the local filter and _searchEmpty match the query
        // that was actually sent, even if the text box changes during the request.
        var searchQuery = _searchQuery;
        // The name filter below uses IsNullOrEmpty, but this flag uses IsNullOrWhiteSpace, so a
        // query of only spaces still counts as blank for hiding.
        var searchEmpty = string.IsNullOrWhiteSpace(searchQuery);

        try
        {
            SteamUGC.SetSearchText(handle, searchQuery);
            SteamUGC.SetReturnLongDescription(handle, true);
            SteamUGC.SetLanguage(handle, MapLanguage(MyLanguage.CurrentLanguage));

            var result = await CallResultAsync<SteamUGCQueryCompleted_t>.Create(SteamUGC.SendQueryUGCRequest(handle));

            var newModList = new List<ModItem>((int)result.m_unNumResultsReturned);
            for (uint i = 0; i < result.m_unNumResultsReturned; i++)
            {
                // Stops at the first index Steam cannot read, and skips single entries whose own
                // result is not OK.
                if (!SteamUGC.GetQueryUGCResult(handle, i, out var details))
                    break;
                
                if(details.m_eResult != EResult.k_EResultOK)
                    continue;

                var name = details.m_rgchTitle;
                // Narrows Steam's search results further to titles containing the query, ignoring
                // case; for example, "weld" matches "Better Welder".
                if (!string.IsNullOrEmpty(searchQuery) &&
                    !name.Contains(searchQuery, StringComparison.OrdinalIgnoreCase))
                    continue;

                // The dictionary indexer throws if Steam returns an ID that is not in the
                // whitelist, which would fault the whole refresh.
                var whitelist = _whitelist[details.m_nPublishedFileId.m_PublishedFileId];
                // Normalizes the line endings and ensures a trailing newline before the text is
                // used as the mod description.
                var description = details.m_rgchDescription.ReplaceLineEndings();
                if (!description.EndsWith(Environment.NewLine))
                    description += Environment.NewLine;

                // The summary is the whitelist tooltip if present; otherwise the whitelist
                // description, or the Steam description, cut to 255 characters, so a 400-character
                // description keeps its first 255.
                newModList.Add(new ModItem(
                    details.m_nPublishedFileId.m_PublishedFileId,
                    name,
                    string.IsNullOrEmpty(whitelist.Tooltip)
                        ? (string.IsNullOrEmpty(whitelist.Description)
                            ? description[..Math.Min(description.Length, 255)]
                            : whitelist.Description[..Math.Min(whitelist.Description.Length, 255)])
                        : whitelist.Tooltip,
                    whitelist.Description,
                    description,
                    $"https://steamcommunity.com/sharedfiles/filedetails/?id={details.m_nPublishedFileId.m_PublishedFileId}",
                    details.m_rtimeCreated,
                    details.m_rtimeUpdated,
                    whitelist.Author,
                    GetThumbnailImageAsync(details.m_hPreviewFile),
                    whitelist.Hidden));
            }

            // The list and flag are published together only after the loop, so a failed query
            // leaves both as they were.
            _modList = newModList;
            _searchEmpty = searchEmpty;
        }
        finally
        {
            // Releases the query handle whether the query succeeded or threw.
            SteamUGC.ReleaseQueryUGCRequest(handle);
        }
    }

    private static async Task<string?> GetThumbnailImageAsync(UGCHandle_t handle)
    {
        var cachePath = MyFileSystem.WorkshopBrowserPath;
        if (!Directory.Exists(cachePath))
            Directory.CreateDirectory(cachePath);
        // Cached thumbnails are named after the preview file's UGC handle inside the game's
        // workshop browser folder.
        var path = Path.Join(cachePath, $"{handle.m_UGCHandle}.png");

        if (File.Exists(path))
        {
            // A cached file older than ten minutes is deleted and downloaded again; for example, a
            // file written twelve minutes ago expired two minutes ago.
            if (File.GetLastWriteTimeUtc(path) + TimeSpan.FromMinutes(10) < DateTime.UtcNow)
                File.Delete(path);
            else
                return path;
        }

        var result = await CallResultAsync<RemoteStorageDownloadUGCResult_t>.Create(SteamRemoteStorage.UGCDownloadToLocation(handle, path, 0));

        // Returns null on a failed download, a result for a different handle, or a missing file,
        // and the pane then shows no image.
        if (result.m_eResult != EResult.k_EResultOK || result.m_hFile != handle || !File.Exists(path))
            return null;

        // Restarts the ten-minute cache window from the moment the download finished.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow);

        return path;
    }

    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    private static string MapLanguage(MyLanguagesEnum lang)
    {
        // Maps the game's language to Steam's API language names; any language not listed falls
        // back to "english".
        return lang switch {
            MyLanguagesEnum.Czech => "czech",
            MyLanguagesEnum.German => "german",
            MyLanguagesEnum.Russian => "russian",
            MyLanguagesEnum.Spanish_Spain => "spanish",
            MyLanguagesEnum.French => "french",
            MyLanguagesEnum.Italian => "italian",
            MyLanguagesEnum.Danish => "danish",
            MyLanguagesEnum.Dutch => "dutch",
            MyLanguagesEnum.Polish => "polish",
            MyLanguagesEnum.Finnish => "finnish",
            MyLanguagesEnum.Hungarian => "hungarian",
            MyLanguagesEnum.Portuguese_Brazil => "brazilian",
            MyLanguagesEnum.Norwegian => "norwegian",
            MyLanguagesEnum.Spanish_HispanicAmerica => "latam",
            MyLanguagesEnum.Swedish => "swedish",
            MyLanguagesEnum.Romanian => "romanian",
            MyLanguagesEnum.Ukrainian => "ukrainian",
            MyLanguagesEnum.Turkish => "turkish",
            MyLanguagesEnum.ChineseChina => "schinese",
            MyLanguagesEnum.Japanese => "japanese",
            _ => "english"
        };
    }
    
    /// <summary>
    /// Shape of the downloaded JSON whitelist, deserialized by GetFromJsonAsync.
    /// </summary>
    private record Whitelist(ImmutableArray<WhitelistItem> Mods);
    /// <summary>
    /// Tooltip and Description may be null; Id must be unique, because it keys both the lookup and
    /// the query.
    /// </summary>
    private record WhitelistItem(ulong Id, string? Tooltip, string Author, string? Description, bool Hidden);
}

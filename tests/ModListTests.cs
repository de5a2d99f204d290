/*
 * Drives the plug-in's mod list window through Game and checks the rows each frame reports. It
 * covers start-up patches, opening and closing, the whitelisted items in the game's language, load
 * failures, search and hidden items, the detail headers, install state kept in a shared Dir, and
 * thumbnail caching. In the rows, "> " marks the selected item, brackets a button, "== X ==" an
 * open header and "-- X --" a closed one.
 */
using HarmonyLib;
using ImGuiNET;
using VRage;
using Xunit;

namespace Plugin.ClientModLoader.Tests;

public class ModListTests
{
    [Fact]
    public void StartPatchesTheGameAndRegistersTheWindowHidden()
    {
        using var game = new Game();
        // Init patches four methods, the two LoadData ones being those InjectionTests' Load calls;
        // the empty frame shows the window is registered but not drawn until opened.
        Assert.Equal(["DownloadModsAsync", "DownloadWorldModsBlockingInternal", "LoadData", "LoadData"],
            Harmony.GetAllPatchedMethods().Select(m => m.Name).Order());
        Assert.Empty(game.Frame());
    }

    [Fact]
    public void OpenShowsTheWindowAndItsCloseButtonHidesIt()
    {
        using var game = new Game();
        Assert.Equal("=== Mod List === [#CLOSE]", game.Open()[0]);
        Assert.Empty(game.Click("#CLOSE"));
    }

    [Fact]
    public void ListShowsTheWhitelistedWorkshopItemsInTheGamesLanguage()
    {
        // The language is static, so it is set before the start and put back right after Open; the
        // hover is set first so the loaded frame already has Drill Pack's German tooltip.
        MyLanguage.CurrentLanguage = MyLanguagesEnum.German;
        using var game = new Game();
        ImGui.Hover("Drill Pack");
        var screen = game.Open();
        MyLanguage.CurrentLanguage = MyLanguagesEnum.English;

        Assert.Equal(
            ["Name | Installed", "Better Thrusters | Not Installed", "Rich Docs | Not Installed", "Broken Page | Not Installed",
             "Drill Pack | Not Installed", "tooltip: Bohrer auf der Kernbibliothek.\n"],
            screen.Skip(2));
    }

    [Theory]
    [InlineData(null, "System.Net.Http.HttpRequestException: Response status code does not indicate success: 404 (Not Found).")]
    [InlineData("""{"mods":[{"id":1001,"author":"a"},{"id":1001,"author":"b"}]}""",
        "System.ArgumentException: An element with the same key but a different value already exists. Key: '1001'")]
    public void AWhitelistThatCantBeLoadedShowsTheException(string? whitelist, string error)
    {
        using var game = new Game(whitelist);
        var screen = game.Open();
        Assert.Equal("Failed to load plugins list", screen[2]);
        Assert.Equal(error, string.Join(" ", screen.Skip(3)));
    }

    [Fact]
    public void SearchQueriesAgainAndFiltersTitles()
    {
        using var game = new Game();
        game.Open();
        ImGui.Type("##searchbox", "drill");
        // Only Drill Pack's title contains "drill"; the search text stays in its box on the first
        // row.
        Assert.Equal(["[drill] [Search] [ ] Show Hidden", "Name | Installed", "Drill Pack | Not Installed"], game.Click("Search").Skip(1));

        // Only Drill Pack's description has the word.
        ImGui.Type("##searchbox", "core");
        Assert.Equal("Nothing found", game.Click("Search")[2]);
    }

    [Fact]
    public void HiddenModsShowWithShowHiddenAfterASearchOrWhenInstalled()
    {
        const string hidden = "Debug Overlay | Not Installed";
        using var game = new Game();
        Assert.DoesNotContain(hidden, game.Open());
        Assert.Contains(hidden, game.Click("Show Hidden"));

        game.Click("Debug Overlay");
        game.Click("Install");
        // This click turns Show Hidden off again, yet the installed hidden mod still shows; once
        // uninstalled it drops out.
        Assert.Contains("> Debug Overlay | Installed", game.Click("Show Hidden"));
        Assert.DoesNotContain("> " + hidden, game.Click("Uninstall"));

        ImGui.Type("##searchbox", "overlay");
        // A search lists the hidden mod with Show Hidden off; the row may carry the selection
        // mark, so only its end is matched.
        Assert.Contains(game.Click("Search"), row => row.EndsWith(hidden));
    }

    [Fact]
    public void SelectingARowShowsItsDetailsAndSelectingItAgainClearsThem()
    {
        using var game = new Game();
        game.Open();
        // Skip(3) drops the title, search and header rows; the details pane shows the title, a
        // 41-dash rule, the 256x128 thumbnail and the Description header open.
        Assert.Equal(
            ["> Better Thrusters | Not Installed", "Rich Docs | Not Installed", "Broken Page | Not Installed", "Drill Pack | Not Installed",
             "Better Thrusters", new string('-', 41), "[image 1 256x128]", "== Description ==", "Rebalances every thruster in the game.",
             "-- Mod Description --", "-- Details --", "[Install]"],
            game.Click("Better Thrusters").Skip(3));
        // Opening Details closes Description; Skip(10) skips the four list rows and the pane's
        // title, rule and image.
        Assert.Equal(
            ["-- Description --", "-- Mod Description --", "== Details ==",
             "Mod URL <https://steamcommunity.com/sharedfiles/filedetails/?id=1001>", "Author: Kestrel",
             $"Created: {DateTimeOffset.FromUnixTimeSeconds(1700000000):g}", $"Updated: {DateTimeOffset.FromUnixTimeSeconds(1710000000):g}",
             "[Install]"],
            game.Click("Details").Skip(10));
        Assert.Equal("Drill Pack | Not Installed", game.Click("Better Thrusters")[^1]);
    }

    [Fact]
    public void ModDescriptionDrawsRichTextAndFallsBackToPlainTextWhenBroken()
    {
        using var game = new Game();
        game.Open();
        game.Click("Rich Docs");
        Assert.Equal(
            ["[image 1 128x128]", "== Mod Description ==", "(24px) Rich Docs", "A  bold  page.", "", "* first", "* second", "", "",
             "[spoilerButton0]", "", "Project site <https://example.com>", "", "-- Details --"],
            game.Click("Mod Description").Skip(9).SkipLast(1));

        game.Click("Broken Page");
        // Mod Description stays open across selection, so the next frame shows Broken Page's
        // unclosed [b] as a failure message above the raw text.
        Assert.Equal(
            ["-- Description --", "== Mod Description ==", "Failed to render mod description", "Starts [b]bold and never ends.", ""],
            game.Frame().Skip(9).Take(5));
    }

    [Fact]
    public void InstallAndUninstallAreSavedAndReadBackAtTheNextStart()
    {
        string dir;
        using (var game = new Game())
        {
            game.Open();
            game.Click("Better Thrusters");
            Assert.Contains("> Better Thrusters | Installed", game.Click("Install"));
            dir = game.Dir;
        }
        using (var game = new Game(dir: dir))
        {
            Assert.Contains("Better Thrusters | Installed", game.Open());
            game.Click("Better Thrusters");
            Assert.Contains("> Better Thrusters | Not Installed", game.Click("Uninstall"));
        }
        using (var game = new Game(dir: dir))
            Assert.Contains("Better Thrusters | Not Installed", game.Open());
    }

    [Fact]
    public void ThumbnailIsReusedForTenMinutesThenDownloadedAgain()
    {
        using var game = new Game();
        game.Open();
        // A cached file of another size shows whether it was reused.
        var cached = Path.Join(game.Dir, "cache", "1001.png");
        File.Copy(Path.Join(Game.Data, "workshop", "1003.png"), cached, true);
        // Nine minutes old is within the ten-minute reuse window, and Search reloads the list
        // before the thumbnail is drawn again.
        File.SetLastWriteTimeUtc(cached, DateTime.UtcNow.AddMinutes(-9));
        game.Click("Search");
        Assert.Contains("[image 1 128x128]", game.Click("Better Thrusters"));

        // At eleven minutes the cached copy is too old and Better Thrusters' own 256x128 image is
        // fetched again.
        File.SetLastWriteTimeUtc(cached, DateTime.UtcNow.AddMinutes(-11));
        game.Click("Search");
        Assert.Contains("[image 1 256x128]", game.Click("Better Thrusters"));
    }
}

/*
 * Draws Steam workshop markup with SteamRichTextRenderer inside one ImGui window per frame and
 * compares the rows it yields. The cases are the supported tags, broken or over-deep markup, and
 * spoiler state across frames. Tests run one at a time because ImGui input and the game objects
 * the tests set are process-wide statics.
 */
using System.Numerics;
using CringePlugins.Services;
using ImGuiNET;
using Plugin.ClientModLoader.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.ClientModLoader.Tests;

public class RichTextTests
{
    /// <summary>One frame of a window 40 characters wide that draws the text.</summary>
    static IReadOnlyList<string> Frame(string text)
    {
        ImGui.NewFrame();
        var open = true;
        ImGui.SetNextWindowSize(new Vector2(280, 500), ImGuiCond.Always);
        ImGui.Begin("Rich", ref open);
        // The window is ended and rendered even when the renderer throws, so a failing case leaves
        // the next frame's window stack balanced.
        try
        {
            SteamRichTextRenderer.Text(text.ReplaceLineEndings(), new ImGuiImageService());
        }
        finally
        {
            ImGui.End();
            ImGui.Render();
        }
        return ImGui.Screen;
    }

    [Fact]
    public void DrawsTheWorkshopMarkup()
    {
        // Hovering the linked image adds its link's tooltip as the last row; the hover is cleared
        // afterwards so it doesn't carry into other tests.
        ImGui.Hover("https://example.com/b.png");
        var screen = Frame("""
            [h1]Title[/h1]
            Some [b]bold[/b] and [i]italic[/i]
            [list]
            [*]first item that is long enough to wrap here
            [*]second
            [/list]
            [olist]
            [*]one
            [*]two
            [/olist]
            [url=https://example.com]site[/url]
            [img]https://example.com/a.png[/img]
            [url=https://example.com/big][img]https://example.com/b.png[/img][/url]
            [spoiler]secret[/spoiler]
            [hr][/hr]
            [foo] stays
            [bar][b]tag[/b] after
            """);
        ImGui.Hover(null);

        // Headings draw at 24px and styled runs are set off by two spaces. A long list item wraps
        // at 40 characters with a two-space indent, the rule is 40 dashes, and unknown tags stay
        // as text.
        Assert.Equal(
            ["(24px) Title", "Some  bold  and  italic", "", "* first item that is long enough to wrap", "  here", "* second",
             "", "", "", "1. one", "2. two", "", "", "site <https://example.com>", "", "[image 0 1x1]", "",
             "[https://example.com/b.png: image 0 1x1]", "", "[spoilerButton0]", "", new string('-', 40), "", "foo  stays", "bar tag  after",
             "tooltip: Open 'https://example.com/big'"],
            screen.Skip(1));
    }

    [Fact]
    public void BrokenMarkupThrowsAndUndoesItsFormatting()
    {
        // Unclosed tags, a cut-off tag and a mismatched close all throw, and the font size back at
        // 13 shows the heading's larger font was undone.
        Assert.Throws<InvalidMarkdownException>(() => Frame("[b]never closed"));
        Assert.Throws<InvalidMarkdownException>(() => Frame("text [b"));
        Assert.Throws<InvalidMarkdownException>(() => Frame("[h1]big [b]unclosed[/h1]"));
        Assert.Equal(13, ImGui.GetFontSize());

        string[] tags = ["spoiler", "h1", "h2", "h3", "b", "i", "u", "strike", "noparse", "url", "list", "olist", "code", "table", "tr", "td", "quote"];
        static string Nest(string[] tags) => string.Concat(tags.Select(t => $"[{t}]")) + "x" + string.Concat(tags.Reverse().Select(t => $"[/{t}]"));
        // Seventeen nested tags exceed the limit; the same chain without spoiler draws, the
        // innermost heading h3 giving 16px.
        Assert.Equal("Too nested", Assert.Throws<Exception>(() => Frame(Nest(tags))).Message);
        Assert.Contains("(16px) x", Frame(Nest(tags[1..])));
    }

    [Fact]
    public void SpoilerStaysRevealedWhileItsTextIsShown()
    {
        const string text = "[spoiler]secret[/spoiler] [spoiler]other[/spoiler]";
        ImGui.Hover("spoilerButton0");
        // Spoilers are numbered in draw order; hovering one shows the reveal tooltip.
        Assert.Equal(["[spoilerButton0]", " [spoilerButton1]", "tooltip: Click to reveal"], Frame(text).Skip(1));
        ImGui.Hover(null);

        ImGui.Click("spoilerButton0");
        // The click reveals the first spoiler, and it stays revealed in the following frame too.
        Assert.Equal(["[spoilerButton0]", "secret   [spoilerButton1]"], Frame(text).Skip(1));
        Assert.Equal(["[spoilerButton0]", "secret   [spoilerButton1]"], Frame(text).Skip(1));

        Frame("other text");
        // A frame drawing other text resets the spoiler to hidden.
        Assert.Equal(["[spoilerButton0]", " [spoilerButton1]"], Frame(text).Skip(1));
    }
}

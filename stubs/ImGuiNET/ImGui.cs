// Stand-in for the ImGuiNET binding that the launcher ships (not served). Nothing is drawn: each frame
// is kept as text lines, one per row, and input is fed by label (Click, Type, Hover) to act in the
// next frame. See README.md.
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;

namespace ImGuiNET;

public enum ImGuiCond { None = 0, Always = 1, FirstUseEver = 4 }
[Flags] public enum ImGuiChildFlags { None = 0, Borders = 1, ResizeX = 4 }
[Flags] public enum ImGuiTableFlags { None = 0, Resizable = 1, SizingStretchProp = 3 << 13, ScrollY = 1 << 25 }
[Flags] public enum ImGuiTableColumnFlags { None = 0 }
[Flags] public enum ImGuiSelectableFlags { None = 0, SpanAllColumns = 2 }
[Flags] public enum ImGuiHoveredFlags { None = 0, ForTooltip = 1 << 12 }
public enum ImGuiCol { Text = 0, TextDisabled = 1 }
public enum ImGuiMouseCursor { Arrow = 0, Hand = 7 }
public enum ImGuiLayoutType { Horizontal = 0, Vertical = 1 }

public struct ImFont { }
public unsafe struct ImFontPtr(ImFont* nativePtr) { public ImFont* NativePtr = nativePtr; }
public struct ImGuiWindowTempData { public ImGuiLayoutType LayoutType; }
public struct ImGuiWindow { public ImGuiWindowTempData DC; }
public unsafe struct ImGuiWindowPtr(ImGuiWindow* nativePtr)
{
    public ImGuiWindow* NativePtr = nativePtr;
    /// <summary>
    /// The window is zero-filled memory, so its layout type always reads Horizontal, unlike Dear
    /// ImGui, whose windows lay out vertically by default.
    /// </summary>
    public ref ImGuiWindowTempData DC => ref NativePtr->DC;
}
public struct ImDrawListPtr
{
    public void AddRectFilled(Vector2 pMin, Vector2 pMax, uint col) { }
}

public static unsafe class ImGuiNative
{
    public static byte* ImFont_CalcWordWrapPosition(ImFont* font, float size, byte* text, byte* textEnd, float wrapWidth)
    {
        var str = Encoding.UTF8.GetString(text, (int)(textEnd - text));
        return text + Encoding.UTF8.GetByteCount(str.AsSpan(0, ImGui.WrapAt(str, wrapWidth)));
    }

    public static void igTextUnformatted(byte* text, byte* textEnd) =>
        ImGui.Item(null, Encoding.UTF8.GetString(text, (int)(textEnd - text)));
}

public static unsafe class ImGui
{
    /// <summary>Every character is this wide, and items on one row are this far apart.</summary>
    const float CharWidth = 7, ItemSpacing = 7, BaseFontSize = 13;

    static readonly ImFont* Font = (ImFont*)NativeMemory.AllocZeroed((nuint)sizeof(ImFont));
    static readonly ImGuiWindow* Window = (ImGuiWindow*)NativeMemory.AllocZeroed((nuint)sizeof(ImGuiWindow));
    static readonly List<string> Lines = [], Tooltips = [], Columns = [];
    static readonly Stack<float> FontSizes = new();
    static readonly Stack<(float Origin, float Right, float Indent)> Regions = new();
    static readonly Dictionary<string, float> WindowWidths = [];
    static readonly Dictionary<string, string> OpenTabs = [];
    static readonly Dictionary<string, List<string>> TabLabels = [];
    static (Vector2 Size, ImGuiCond Cond)? _nextWindowSize;
    static string? _click, _hover, _typeLabel, _typeText, _lastItem, _tabBar;
    static string _separator = " ";
    static float _origin, _right, _indent, _x, _lastEnd;
    static bool _sameLine;
    static int _column;

    /// <summary>The rows of the last frame, tooltips last.</summary>
    public static IReadOnlyList<string> Screen => Lines;

    /// <summary>The item with this label (the whole id or the part before ##) acts in the next frame.</summary>
    public static void Click(string label) => _click = label;

    public static void Type(string label, string text) => (_typeLabel, _typeText) = (label, text);

    /// <summary>The mouse stays over the item with this label until another hover.</summary>
    public static void Hover(string? label) => _hover = label;

    /// <summary>A fresh context: no input, tabs or window sizes kept from before.</summary>
    public static void CreateContext()
    {
        WindowWidths.Clear();
        OpenTabs.Clear();
        TabLabels.Clear();
        _click = _hover = _typeLabel = _typeText = null;
    }

    public static void NewFrame()
    {
        Lines.Clear();
        Tooltips.Clear();
        FontSizes.Clear();
        Regions.Clear();
    }

    public static void Render()
    {
        Lines.AddRange(Tooltips.Select(t => "tooltip: " + t));
        _click = _typeLabel = _typeText = null;
    }

    static string Shown(string id) => id.IndexOf("##", StringComparison.Ordinal) is var i and >= 0 ? id[..i] : id;

    static bool Matches(string? id, string? label) => id != null && label != null && (id == label || Shown(id) == label);

    static bool Clicked(string id) => Matches(id, _click);

    /// <summary>Draws an item: on the current row after SameLine, else on new rows at the indent.</summary>
    internal static void Item(string? id, string text)
    {
        _lastItem = id ?? text;
        if (GetFontSize() != BaseFontSize)
            text = $"({GetFontSize()}px) {text}";
        var rows = text.Split('\n');
        var start = _sameLine && Lines.Count > 0 ? _x : _indent;
        for (var i = 0; i < rows.Length; i++)
        {
            if (i == 0 && _sameLine && Lines.Count > 0)
                Lines[^1] += (Lines[^1].Trim().Length == 0 ? "" : _separator) + rows[i];
            else
            {
                Lines.Add(new string(' ', (int)((_indent - _origin) / CharWidth)) + rows[i]);
                start = _indent;
            }
        }
        _lastEnd = start + rows[^1].Length * CharWidth;
        _sameLine = false;
        _separator = " ";
    }

    /// <summary>How many characters of text fit in width, broken at the last space that fits.</summary>
    internal static int WrapAt(ReadOnlySpan<char> text, float width)
    {
        var fit = Math.Max(0, (int)(width / CharWidth));
        if (text.Length <= fit)
            return text.Length;
        var space = text[..(fit + 1)].LastIndexOf(' ');
        return space > 0 ? space : fit;
    }

    public static void SetNextWindowSize(Vector2 size, ImGuiCond cond) => _nextWindowSize = (size, cond);

    /// <summary>
    /// Always returns true, unlike Dear ImGui, which returns false when the window is collapsed or
    /// clipped.
    /// </summary>
    public static bool Begin(string name, ref bool open)
    {
        if (_nextWindowSize is var (size, cond) && (cond != ImGuiCond.FirstUseEver || !WindowWidths.ContainsKey(name)))
            WindowWidths[name] = size.X;
        _nextWindowSize = null;
        (_origin, _indent, _right, _sameLine) = (0, 0, WindowWidths.GetValueOrDefault(name, 400), false);
        Lines.Add($"=== {Shown(name)} ===");
        SameLine();
        Item("#CLOSE", "[#CLOSE]");
        if (Clicked("#CLOSE"))
            open = false;
        return true;
    }

    public static void End() => _sameLine = false;

    public static void SameLine()
    {
        _sameLine = true;
        _x = _lastEnd + ItemSpacing;
    }

    public static void NewLine()
    {
        if (!_sameLine)
            Lines.Add("");
        _sameLine = false;
    }

    public static void Spacing() => _sameLine = false;

    public static void Separator() => Item(null, new string('-', (int)((_right - _indent) / CharWidth)));

    /// <summary>
    /// Indent(0) adds nothing here, unlike Dear ImGui, where 0 means the style's indent spacing.
    /// </summary>
    public static void Indent(float width) => _indent += width;

    public static void Unindent(float width) => _indent -= width;

    public static Vector2 GetContentRegionAvail() => new(_right - (_sameLine ? _x : _indent), 0);

    public static Vector2 GetCursorScreenPos() => new(_sameLine ? _x : _indent, Lines.Count * BaseFontSize);

    public static Vector2 CalcTextSize(ReadOnlySpan<char> text) => new(text.Length * CharWidth, GetFontSize());

    public static float GetFrameHeightWithSpacing() => GetFontSize() + 10;

    public static float GetFontSize() => FontSizes.Count > 0 ? FontSizes.Peek() : BaseFontSize;

    public static ImFontPtr GetFont() => new(Font);

    public static void PushFont(ImFontPtr font, float size) => FontSizes.Push(size);

    public static void PopFont() => FontSizes.Pop();

    public static ImGuiWindowPtr GetCurrentWindow() => new(Window);

    public static ImDrawListPtr GetWindowDrawList() => new();

    public static uint GetColorU32(ImGuiCol col) => col == ImGuiCol.Text ? 0xFFFFFFFF : 0xFF808080;

    /// <summary>
    /// Always false because no mouse position is kept, unlike Dear ImGui, which tests the real
    /// cursor against the rectangle.
    /// </summary>
    public static bool IsMouseHoveringRect(Vector2 min, Vector2 max) => false;

    public static void SetMouseCursor(ImGuiMouseCursor cursor) { }

    /// <summary>
    /// The flags are ignored; hovering is only a match of the last item's id or shown label against
    /// the label given to Hover.
    /// </summary>
    public static bool IsItemHovered(ImGuiHoveredFlags flags = ImGuiHoveredFlags.None) => Matches(_lastItem, _hover);

    public static void SetTooltip(string text) => Tooltips.Add(text);

    public static void SetItemTooltip(string text)
    {
        if (IsItemHovered(ImGuiHoveredFlags.ForTooltip))
            SetTooltip(text);
    }

    public static void Text(string text) => Item(null, text);

    public static void TextDisabled(string text) => Item(null, text);

    /// <summary>
    /// The color is dropped, so the row reads the same as plain Text.
    /// </summary>
    public static void TextColored(Vector4 color, string text) => Item(null, text);

    /// <summary>Each paragraph wraps at the available width; the first row may continue the current one.</summary>
    public static void TextWrapped(ReadOnlySpan<char> text)
    {
        var id = text.ToString();
        foreach (var paragraph in id.Split('\n'))
        {
            var rest = paragraph.AsSpan();
            do
            {
                var n = Math.Max(WrapAt(rest, GetContentRegionAvail().X), Math.Min(1, rest.Length));
                Item(id, rest[..n].ToString());
                rest = rest[n..].StartsWith(" ") ? rest[(n + 1)..] : rest[n..];
            } while (!rest.IsEmpty);
        }
    }

    /// <summary>
    /// This ends the row's same-line state, unlike Dear ImGui, whose Bullet keeps the cursor on the
    /// same line. The next item therefore starts a new row unless SameLine follows.
    /// </summary>
    public static void Bullet() => Item(null, "*");

    public static bool Button(string label)
    {
        Item(label, $"[{Shown(label)}]");
        return Clicked(label);
    }

    /// <summary>
    /// Shown as a labelled button, unlike Dear ImGui, where an invisible button draws nothing; the
    /// size is ignored.
    /// </summary>
    public static bool InvisibleButton(string id, Vector2 size) => Button(id);

    public static bool Checkbox(string label, ref bool value)
    {
        if (Clicked(label))
            value = !value;
        Item(label, $"[{(value ? "x" : " ")}] {Shown(label)}");
        return Clicked(label);
    }

    public static bool InputText(string label, ref string input, uint maxLength)
    {
        var typed = Matches(label, _typeLabel);
        if (typed)
            input = _typeText![..Math.Min(_typeText!.Length, (int)maxLength)];
        Item(label, $"[{input}] {Shown(label)}".TrimEnd());
        return typed;
    }

    public static bool Selectable(string label, ref bool selected, ImGuiSelectableFlags flags)
    {
        if (Clicked(label))
            selected = !selected;
        Item(label, selected ? $"> {Shown(label)}" : Shown(label));
        return Clicked(label);
    }

    public static void Image(nint textureId, Vector2 size) => Item(null, $"[image {textureId} {size.X}x{size.Y}]");

    public static bool ImageButton(string id, nint textureId, Vector2 size)
    {
        Item(id, $"[{Shown(id)}: image {textureId} {size.X}x{size.Y}]");
        return Clicked(id);
    }

    public static bool TextLinkOpenURL(string label, ReadOnlySpan<char> url)
    {
        Item(label, $"{Shown(label)} <{url}>");
        // Only reports the click, unlike Dear ImGui, which also opens the URL when the link is
        // clicked.
        return Clicked(label);
    }

    static void BeginRegion(float right)
    {
        var start = _sameLine ? _x : _indent;
        Regions.Push((_origin, _right, _indent));
        (_origin, _indent, _right, _sameLine) = (start, start, right, false);
    }

    static void EndRegion()
    {
        _lastEnd = _right;
        (_origin, _right, _indent) = Regions.Pop();
        _sameLine = false;
    }

    /// <summary>A width of 0 or less is the rest of the row less that much.</summary>
    public static bool BeginChild(string id, Vector2 size, ImGuiChildFlags flags = ImGuiChildFlags.None)
    {
        BeginRegion(size.X > 0 ? (_sameLine ? _x : _indent) + size.X : _right + size.X);
        return true;
    }

    public static void EndChild() => EndRegion();

    public static void BeginGroup() => BeginRegion(_right);

    public static void EndGroup() => EndRegion();

    /// <summary>
    /// Column count and flags are ignored and it always returns true, unlike Dear ImGui, which
    /// returns false for a table that is not visible.
    /// </summary>
    public static bool BeginTable(string id, int columns, ImGuiTableFlags flags)
    {
        Columns.Clear();
        _sameLine = false;
        return true;
    }

    public static void TableSetupColumn(string label, ImGuiTableColumnFlags flags, float weight) => Columns.Add(label);

    public static void TableHeadersRow() => Item(null, string.Join(" | ", Columns.Select(Shown)));

    public static void TableNextRow()
    {
        _column = -1;
        _sameLine = false;
    }

    public static bool TableNextColumn()
    {
        if (++_column > 0)
        {
            SameLine();
            _separator = " | ";
        }
        return true;
    }

    public static void EndTable() => _sameLine = false;

    /// <summary>A click on a tab of the last frame opens it; until then the first tab is open.</summary>
    public static bool BeginTabBar(string id)
    {
        _tabBar = id;
        if (TabLabels.GetValueOrDefault(id)?.Find(l => Clicked(l)) is { } clicked)
            OpenTabs[id] = clicked;
        TabLabels[id] = [];
        return true;
    }

    public static bool BeginTabItem(string label)
    {
        TabLabels[_tabBar!].Add(label);
        var open = OpenTabs.TryAdd(_tabBar!, label) || OpenTabs[_tabBar!] == label;
        Item(label, open ? $"== {Shown(label)} ==" : $"-- {Shown(label)} --");
        return open;
    }

    public static void EndTabItem() { }

    public static void EndTabBar()
    {
        if (!TabLabels[_tabBar!].Contains(OpenTabs.GetValueOrDefault(_tabBar!)!))
            OpenTabs.Remove(_tabBar!);
    }
}

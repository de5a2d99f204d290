using System;
using System.Diagnostics;
using System.Text;
using CringePlugins.Services;
using ImGuiNET;

namespace Plugin.ClientModLoader.Utils;

public static partial class SteamRichTextRenderer
{
    /// <summary>
    /// Spoiler states by spoiler number; they belong to the last rendered text and are cleared when
    /// another text is rendered.
    /// </summary>
    static bool[] _spoilerStates = [];
    static string? _lastText;

    /// <summary>
    /// Renders Steam rich text; broken markup throws InvalidMarkdownException after the formatting
    /// pushed so far is undone.
    /// </summary>
    public static void Text(string text, IImGuiImageService imageService)
    {
        if (text != _lastText)
        {
            _lastText = text;
            _spoilerStates = new bool[text.AsSpan().Count("[spoiler]")];
        }

        Span<FormattingType> stack = stackalloc FormattingType[MaxDepth + 1];
        Span<int> spoilerIds = stackalloc int[MaxDepth + 1];
        var ctx = new Context(stack, _spoilerStates, imageService) { SpoilerIds = spoilerIds };
        try
        {
            WriteInternal(text, ref ctx);
        }
        catch
        {
            while (ctx.Stack.Length > 0)
                ctx.Pop();
            throw;
        }
    }

    /// <summary>
    /// Encodes the text as UTF-8 for RenderWrappedUtf8; empty text draws nothing.
    /// </summary>
    static unsafe void RenderWrapped(ref Context ctx, ReadOnlySpan<char> str, bool indent)
    {
        if (str.IsEmpty)
            return;
        var utf8 = new byte[Encoding.UTF8.GetByteCount(str)];
        Encoding.UTF8.GetBytes(str, utf8);
        fixed (byte* text = utf8)
            RenderWrappedUtf8(ref ctx, text, text + utf8.Length, indent);
    }

    static void OpenUrl(string url)
    {
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    ref partial struct Context
    {
        /// <summary>
        /// The number of the open spoiler at each level; spoilers are numbered in the order they open.
        /// </summary>
        public Span<int> SpoilerIds;
        int _spoilerCount;

        /// <summary>
        /// Records the type and does what Pop undoes: a font for headers, bold and italic, the next
        /// spoiler level with the spoiler's number, or a bullet or the next number before a list
        /// item, on the same line.
        /// </summary>
        public void Push(FormattingType type, ReadOnlySpan<char> arg)
        {
            _stackSpan[_stackCount++] = type;
            Formatting |= type;
            if (!arg.IsEmpty)
                Arg = arg;
            switch (type)
            {
                case FormattingType.Header1:
                    ImGui.PushFont(ImGui.GetFont(), Header1FontScale);
                    break;
                case FormattingType.Header2:
                    ImGui.PushFont(ImGui.GetFont(), Header2FontScale);
                    break;
                case FormattingType.Header3:
                    ImGui.PushFont(ImGui.GetFont(), Header3FontScale);
                    break;
                case FormattingType.Bold or FormattingType.Italic:
                    ImGui.PushFont(ImGui.GetFont(), ImGui.GetFontSize());
                    break;
                case FormattingType.Spoiler:
                    SpoilerIds[++SpoilerIndex] = _spoilerCount++;
                    break;
                case FormattingType.Bullet:
                    // The innermost list decides between a bullet and a number.
                    var ordered = false;
                    foreach (var t in Stack)
                        if (t is FormattingType.List or FormattingType.OrderedList)
                            ordered = t == FormattingType.OrderedList;
                    if (ordered)
                        ImGui.Text($"{++Order}.");
                    else
                        ImGui.Bullet();
                    ImGui.SameLine();
                    break;
            }
        }
    }
}

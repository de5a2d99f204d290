/*
 * Renders Steam-style bracket markup such as [b], [url=...], [list] and [spoiler] with ImGui.
 * WriteInternal scans a span for '[' and maps each tag name to a FormattingType flag with
 * ParseFormattingType. It then finds the matching closing tag from ToClosingTag and pushes the
 * flag onto the Context. The inner text is drawn through FormatWrite, or by recursing when it
 * holds more tags, and the flag is then popped. Context is passed by ref through the recursion. It
 * carries the active flags, the tag argument, spoiler state, the ID counter, the indent and the
 * nesting depth. Malformed input throws InvalidMarkdownException.
 */
using System;
using CringePlugins.Services;
using ImGuiNET;

namespace Plugin.ClientModLoader.Utils;

public static partial class SteamRichTextRenderer
{
    const int Header1FontScale = 24;
    const int Header2FontScale = 20;
    const int Header3FontScale = 16;
    /// <summary>
    /// Number of nested WriteInternal levels that Enter allows before it throws.
    /// </summary>
    const int MaxDepth = 16;
        
    /// <summary>
    /// Walks str once, switching between plain runs and tags. index holds the position of the next
    /// '[', or str.Length when none is left. i jumps past each piece that has been consumed.
    /// </summary>
    private static void WriteInternal(ReadOnlySpan<char> str, ref Context ctx)
    {
        var index = str.IndexOf('[');
        // Text with no '[' at all is drawn as one wrapped paragraph, without touching the depth
        // counter.
        if (index == -1)
        {
            ImGui.TextWrapped(str);
            return;
        }
            
        ctx.Enter();
            
        for(var i = 0; i < str.Length; i++)
        {
            if (index == i)
            {
                // Searching from index finds the ']' that ends this tag. A '[' with no ']' after
                // it throws.
                var end = str[index..].IndexOf(']');
                if (end == -1) throw new InvalidMarkdownException("Invalid markdown");
                end += index;
                // i moves past the ']' now; it is overwritten below, past the closing tag of a known
                // tag or back onto the ']' of an unknown one.
                i = end + 1;
                // The text between the brackets. For "[url=x]" it is "url=x", which parses as Url
                // with the argument "x".
                var rawTag = str[(index + 1)..end];
                var tag = ParseFormattingType(rawTag, out var arg);

                if (tag != FormattingType.None)
                {
                    var rawClosingTag = ToClosingTag(tag);
                    // The first occurrence of the closing tag after the opening tag is used.
                    var indexClosingTag = str[i..].IndexOf(rawClosingTag);
                    if (indexClosingTag == -1)
                    {
                        // Only a bullet's closing tag is a line break, so a last bullet item with
                        // no line break after it runs to the end of str. Any other unclosed tag
                        // throws.
                        if (rawClosingTag.SequenceEqual(Environment.NewLine.AsSpan()))
                        {
                            indexClosingTag = str[i..].Length;
                        }
                        else
                        {
                            throw new InvalidMarkdownException("Invalid markdown");
                        }
                    }

                    // Turns the offset, which is relative to i, into a position in str.
                    indexClosingTag += i;      

                    var inner = str[i..indexClosingTag];
                    
                    // Trim removes leading and trailing line-break characters from the drawn text,
                    // so a newline at either edge is turned into an explicit ImGui line break
                    // instead.
                    if(inner.StartsWith(Environment.NewLine.AsSpan()))
                        ImGui.NewLine();

                    var rawInner = inner.Trim(Environment.NewLine.AsSpan());
                    var innerFormatStart = rawInner.IndexOf('[');
                        
                    ctx.Push(tag, arg);
                    // When the inner text holds more tags, the text before the first one is drawn
                    // with this tag's formatting. The rest recurses with the same Context, so the
                    // pushed flag still applies to the nested output.
                    if (innerFormatStart != -1) // format inner parts differently based on the present format inserts
                    {
                        if (innerFormatStart != 0) // leading unformatted text
                            FormatWrite(ref ctx, tag, rawInner[..innerFormatStart]);
                        // The nested level starts its own Order from 0, and the outer value is
                        // restored afterwards.
                        var lastOrder = ctx.Order;
                        ctx.Order = 0;
                        WriteInternal(rawInner[innerFormatStart..], ref ctx);
                        ctx.Order = lastOrder;
                    }
                    else
                        FormatWrite(ref ctx, tag, rawInner);
                    
                    ctx.Pop();
                    
                    if(inner.EndsWith(Environment.NewLine.AsSpan()))
                        ImGui.NewLine();
                    
                    // Sets i to the last character of the closing tag so that the loop's i++
                    // resumes right after it. For "[/b]" found at 10, i becomes 13 and scanning
                    // continues at 14.
                    i = indexClosingTag + rawClosingTag.Length - 1;
                }
                else
                {
                    // An unknown tag is drawn as plain text without its brackets, so "[B]" shows
                    // "B", since tag names match case-sensitively.
                    UnformattedText(ref ctx, str[(index + 1)..end]);
                    // The loop's i++ then lands just after the ']'.
                    i = end;
                }
                // The character at i is never '[' here, so the next tag lies after the position
                // the loop moves to. When no tag is left, index becomes str.Length, which sends
                // the rest of str to the plain-text branch.
                index = i < str.Length ? str[i..].IndexOf('[') : -1;
                if(index == -1) 
                    index = str.Length;
                else 
                    index += i;
            }
            else
            {
                // Draws the plain run up to the next '['. Setting i to index - 1 makes the loop's
                // increment land on that '['. With index at str.Length, this ends the loop.
                UnformattedText(ref ctx, str[i..(index < i ? str.Length : index)]);
                i = index - 1;
            }
        }
        ctx.Leave();
    }

    /// <summary>
    /// Splits the text on Environment.NewLine, drawing each line and then an ImGui line break. The
    /// text after the last break is drawn with no break after it. An empty line between two breaks
    /// draws no text but still adds its break, giving a blank line.
    /// </summary>
    private static void UnformattedText(ref Context ctx, ReadOnlySpan<char> rawInner)
    {
        while (true)
        {
            var newLineIndex = rawInner.IndexOf(Environment.NewLine.AsSpan());
            if(newLineIndex == -1) 
                break;
            var s = rawInner[..newLineIndex];
            if(!s.IsEmpty)
                RenderWrapped(ref ctx, s, false);
            ImGui.NewLine();
            rawInner = rawInner[(newLineIndex + Environment.NewLine.Length)..];
        }
        RenderWrapped(ref ctx, rawInner, false);
    }
    
    /// <summary>
    /// Draws the UTF-8 bytes from text to textEnd so that they continue on the current line. The
    /// first chunk is wrapped to the width left after the cursor. Later chunks are wrapped to the
    /// full width available once ImGui has moved to a new line. Layout is forced vertical while
    /// drawing so each chunk goes on its own line. SameLine at the end lets the next output follow
    /// the last chunk.
    /// </summary>
    static unsafe void RenderWrappedUtf8(ref Context ctx, byte* text, byte* textEnd, bool indent)
    {
        ref var dc = ref ImGui.GetCurrentWindow().DC;
        var oldLayoutType = dc.LayoutType;
        dc.LayoutType = ImGuiLayoutType.Vertical;

        var lineAdvance = ImGui.GetFontSize();
        var font = ImGui.GetFont();
        var wrapWidth = ImGui.GetContentRegionAvail().X;
        // Returns the byte position where the line must break for the chunk to fit in wrapWidth.
        var s = ImGuiNative.ImFont_CalcWordWrapPosition(font.NativePtr, lineAdvance, text, textEnd, wrapWidth);
        ImGuiNative.igTextUnformatted(text, s);

        if (indent)
        {
            // After the first chunk, the cursor is back at the start of the line. The width gained
            // is how far right the first chunk began. For example, with 400 available at the line
            // start and 380 after the cursor, later lines are indented by 20. ctx.Indent adds this
            // up so that Pop can undo it.
            var indentWidth = ImGui.GetContentRegionAvail().X - wrapWidth;
            if (indentWidth > 0)
            {
                ImGui.Indent(indentWidth);
                ctx.Indent += indentWidth;
            }
        }

        // render rest of text in similar way
        wrapWidth = ImGui.GetContentRegionAvail().X;
        // Each pass skips one leading space so that wrapped lines do not start with it.
        while (s < textEnd) {
            text = s;
            if (*text == ' ')
                text += 1;

            s = ImGuiNative.ImFont_CalcWordWrapPosition(font.NativePtr, lineAdvance, text, textEnd, wrapWidth);

            // When not even one character fits, one byte is forced out so the loop always moves
            // forward.
            if (text == s)
                s += 1;
            ImGuiNative.igTextUnformatted(text, s);
        }

        dc.LayoutType = oldLayoutType;
        ImGui.SameLine();
    }
    
    /// <summary>
    /// Draws one run of text for the current tag under the accumulated flags. The checks run in
    /// this order: spoiler cover, separator, image, link, then plain wrapped text. An unrevealed
    /// spoiler therefore hides any of the others.
    /// </summary>
    static void FormatWrite(ref Context ctx, FormattingType formattingType, ReadOnlySpan<char> str)
    {
        if(ctx.Formatting.HasFlag(FormattingType.Spoiler))
        {
            var size = ImGui.CalcTextSize(str);
            var rectMin = ImGui.GetCursorScreenPos();
            var drawList = ImGui.GetWindowDrawList();
            ref var state = ref ctx.SpoilerState;
            // The cover is drawn in the normal text colour while hovered and still hidden, and in
            // the disabled colour otherwise.
            var color = ImGui.IsMouseHoveringRect(rectMin, rectMin + size) && !state ? ImGui.GetColorU32(ImGuiCol.Text) : ImGui.GetColorU32(ImGuiCol.TextDisabled);
            drawList.AddRectFilled(rectMin, rectMin + size, color);
            // The button ID includes the spoiler's number so that each spoiler gets its own button.
            if (ImGui.InvisibleButton($"spoilerButton{ctx.SpoilerIds[ctx.SpoilerIndex]}", size))
            {
                // Clicking sets this spoiler's entry in the state span that Context was given.
                state = true;
            }

            if (!state)
            {
                // While hidden, only the cover and the tooltip are shown, and the text itself is
                // never drawn.
                if(ImGui.IsItemHovered(ImGuiHoveredFlags.ForTooltip))
                    ImGui.SetTooltip("Click to reveal");
                return;
            }
        }

        if (formattingType == FormattingType.Separator)
        {
            ImGui.Separator();
            return;
        }
        
        if (formattingType == FormattingType.Image)
        {
            // When a URL tag is active with an argument, ctx.Arg is the link target, so the image
            // address comes from the trimmed inner text. Otherwise a non-empty Arg is used as the
            // address.
            var arg = !ctx.Arg.IsEmpty && !ctx.Formatting.HasFlag(FormattingType.Url) ? ctx.Arg : str.Trim();
            // An address that is not an absolute URI makes the Uri constructor throw.
            var image = ctx.ImageService.GetFromUrl(new Uri(arg.ToString()));
            if (ctx.Formatting.HasFlag(FormattingType.Url) && !ctx.Arg.IsEmpty)
            {
                // ImGui hides the text after "##" but uses it in the ID, so IdCounter keeps
                // repeated labels distinct.
                if (ImGui.ImageButton($"{str}##{ctx.IdCounter++}", image, image))
                {
                    OpenUrl(ctx.Arg.ToString());
                }
                if(ImGui.IsItemHovered(ImGuiHoveredFlags.ForTooltip))
                    ImGui.SetItemTooltip($"Open '{ctx.Arg}'");
                if(ImGui.IsItemHovered())
                    ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);
            }
            else
                ImGui.Image(image, image);
            return;
        }

        if (ctx.Formatting.HasFlag(FormattingType.Url) && !ctx.Arg.IsEmpty)
        {
            ImGui.TextLinkOpenURL($"{str}##{ctx.IdCounter++}", ctx.Arg);
            return;
        }
        
        RenderWrapped(ref ctx, str, ctx.Formatting.HasFlag(FormattingType.Bullet));
    }
    
    /// <summary>
    /// Maps a single flag to the text that closes it. A bullet closes at a line break. None and
    /// combined flags throw.
    /// </summary>
    static ReadOnlySpan<char> ToClosingTag(FormattingType type)
    {
        string tag = type switch
        {
            FormattingType.Header1  => "[/h1]",
            FormattingType.Header2  => "[/h2]",
            FormattingType.Header3  => "[/h3]",
            FormattingType.Bold          => "[/b]",
            FormattingType.Underline     => "[/u]",
            FormattingType.Italic        => "[/i]",
            FormattingType.Strikethrough => "[/strike]",
            FormattingType.Spoiler       => "[/spoiler]",
            FormattingType.NoParse       => "[/noparse]",
            FormattingType.Separator     => "[/hr]",
            FormattingType.Url           => "[/url]",
            FormattingType.List          => "[/list]",
            FormattingType.OrderedList   => "[/olist]",
            FormattingType.Bullet        => Environment.NewLine,
            FormattingType.Code          => "[/code]",
            FormattingType.Table         => "[/table]",
            FormattingType.TableRow      => "[/tr]",
            FormattingType.TableCell     => "[/td]",
            FormattingType.Quote         => "[/quote]",
            FormattingType.Image         => "[/img]",
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };

        return tag.AsSpan();
    }

    /// <summary>
    /// Tag names match exactly and case-sensitively. Only quote=, "table " and url= take an
    /// argument, which is the rest of the tag. Anything else returns None.
    /// </summary>
    static FormattingType ParseFormattingType(ReadOnlySpan<char> str, out ReadOnlySpan<char> arg)
    {
        arg = default;

        switch (str)
        {
            case "*":
                return FormattingType.Bullet;
            case "b":
                return FormattingType.Bold;
            case "i":
                return FormattingType.Italic;
            case "u":
                return FormattingType.Underline;
            case "h1":
                return FormattingType.Header1;
            case "h2":
                return FormattingType.Header2;
            case "h3":
                return FormattingType.Header3;
            case "hr":
                return FormattingType.Separator;
            case "tr":
                return FormattingType.TableRow;
            case "td":
                return FormattingType.TableCell;
            case "img":
                return FormattingType.Image;
            case "url":
                return FormattingType.Url;
            case "code":
                return FormattingType.Code;
            case "list":
                return FormattingType.List;
            case "olist":
                return FormattingType.OrderedList;
            case "quote":
                return FormattingType.Quote;
            case "table":
                return FormattingType.Table;
            case "strike":
                return FormattingType.Strikethrough;
            case "spoiler":
                return FormattingType.Spoiler;
            case "noparse":
                return FormattingType.NoParse;
        }

        // At least one character must follow the separator: "url=x" (length 5) passes the check
        // against 4, while "url=" returns None.
        if (str.Length > "quote".Length + 1 && str[..5].SequenceEqual("quote".AsSpan()) && str[5] == '=')
        {
            arg = str[("quote".Length + 1)..];
            return FormattingType.Quote;
        }
        if (str.Length > "table".Length + 1 && str[..5].SequenceEqual("table".AsSpan()) && str[5] == ' ')
        {
            arg = str[("table".Length + 1)..];
            return FormattingType.Table;
        }
        if (str.Length > "url".Length + 1 && str[..3].SequenceEqual("url".AsSpan()) && str[3] == '=')
        {
            arg = str[("url".Length + 1)..];
            return FormattingType.Url;
        }
        return FormattingType.None;
    }
    
    /// <summary>
    /// Each value is a distinct bit so that Context.Formatting can hold several active tags at
    /// once. Pop's font range relies on Header1 through Italic being the lowest values.
    /// </summary>
    [Flags]
    enum FormattingType
    {
        None = 0,
        Header1 = 1,
        Header2 = 2,
        Header3 = 4,
        Bold = 8,
        Italic = 16,
        Underline = 32,
        Strikethrough = 64,
        Spoiler = 128,
        NoParse = 256,
        Separator = 512,
        Url = 1024,
        List = 2048,
        OrderedList = 4096,
        Bullet = 8192,
        Quote = 16384,
        Code = 32768,
        Table = 65536,
        TableRow = 131072,
        TableCell = 262144,
        Image = 524288,
    }

    ref partial struct Context
    {
        /// <summary>
        /// Storage for the open-tag stack, supplied by the caller. Stack exposes only the first
        /// _stackCount entries.
        /// </summary>
        readonly Span<FormattingType> _stackSpan;
        int _stackCount;
        /// <summary>
        /// Nesting depth of WriteInternal, counted by Enter and Leave.
        /// </summary>
        int _depth;
        public FormattingType Formatting;
        /// <summary>
        /// Position in SpoilerIds of the innermost open spoiler, or -1 when none is open. Pop
        /// decrements it.
        /// </summary>
        public int SpoilerIndex;
        /// <summary>
        /// Reveal flags indexed by spoiler ID, read and written through SpoilerState.
        /// </summary>
        readonly Span<bool> _spoilerStates;
        public ReadOnlySpan<char> Arg;
        public readonly IImGuiImageService ImageService;
        /// <summary>
        /// Incremented for each link and image button so that ImGui IDs stay unique during a
        /// render.
        /// </summary>
        public int IdCounter;
        /// <summary>
        /// Indent added by bullet wrapping, which Pop removes when a bullet closes.
        /// </summary>
        public float Indent;
        public int Order;

        public Context(Span<FormattingType> stack, Span<bool> spoilerStates, IImGuiImageService imageService)
        {
            _depth = 0;
            Formatting = FormattingType.None;
            IdCounter = 0;
            Indent = 0f;
            _stackSpan = stack;
            _stackCount = 0;
            SpoilerIndex = -1;
            _spoilerStates = spoilerStates;
            Arg = default;
            ImageService = imageService;
            Order = 0;
        }

        public Span<FormattingType> Stack => _stackSpan[.._stackCount];
        /// <summary>
        /// Valid only while SpoilerIndex is 0 or more, that is, inside a spoiler.
        /// </summary>
        public ref bool SpoilerState => ref _spoilerStates[SpoilerIds[SpoilerIndex]];

        /// <summary>
        /// Removes the innermost tag, clears its flag and undoes its side effects. Arg is reset
        /// only once the stack is empty.
        /// </summary>
        public void Pop()
        {
            _stackCount--;
            if (_stackCount == 0)
                Arg = default;
            var type = _stackSpan[_stackCount];
            Formatting &= ~type;
            if (type == FormattingType.None) return;
            switch (type)
            {
                // Header1 through Italic, values 1 to 16, are the types that pop a font.
                case > FormattingType.None and <= FormattingType.Italic:
                    ImGui.PopFont();
                    break;
                case FormattingType.Spoiler:
                    SpoilerIndex--;
                    break;
                case FormattingType.Bullet:
                    if (Indent > 0)
                        ImGui.Unindent(Indent);
                    Indent = 0f;
                    ImGui.NewLine();
                    break;
            }
        }

        public void Enter()
        {
            // Post-increment: depths 0 to 15 pass, so the 17th nested Enter throws, after _depth
            // has already been incremented.
            if (_depth++ >= MaxDepth)
                throw new Exception("Too nested");
        }

        public void Leave()
        {
            // Clamps at 0 so an extra Leave cannot make the depth negative.
            _depth = Math.Max(0, _depth - 1);
        }
    }
}

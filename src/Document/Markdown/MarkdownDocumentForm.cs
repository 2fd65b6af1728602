/*
 * Shows a Markdown file as rendered RTF in a read-only RichTextBox and as raw text in a second
 * tab. RenderMarkdownToRtf works line by line: fences toggle code mode, blank lines end
 * paragraphs, and each other line becomes a heading, rule, list item or quote, or joins the
 * current paragraph. RenderInline applies code, bold, italic and link formatting with the Inline
 * regex and recurses into bold and italic text. Escape makes every text run RTF-safe. The renderer
 * is public and static, so it is usable without a form.
 */
using System.Text;
using System.Text.RegularExpressions;
using ImageSystem.Document.Common;
using ImageSystem.Services.TaskProcessing;

namespace ImageSystem.Document.Markdown;

/// <summary>Shows a Markdown file rendered and as source; its renderer also renders every document's manual.</summary>
public sealed class MarkdownDocumentForm : SharedFileDocumentForm
{
    /// <summary>
    /// Alternatives are tried in order at each position: code span, bold with ** or __, italic with
    /// * or _, [text](url) with any title dropped, then &lt;http(s)://...&gt;. Because ** comes
    /// before *, bold wins. Underscore italics need a non-word character on both sides, so
    /// snake_case stays plain. Several groups share the names bold, italic and url.
    /// </summary>
    private static readonly Regex Inline = new(
        @"`(?<code>[^`]+)`|\*\*(?<bold>.+?)\*\*|__(?<bold>.+?)__|\*(?<italic>[^*\s][^*]*?)\*|(?<![\w])_(?<italic>[^_\s][^_]*?)_(?![\w])|\[(?<text>[^\]]*)\]\((?<url>[^)\s]*)[^)]*\)|<(?<url>https?://[^>\s]+)>",
        RegexOptions.Compiled);

    /// <summary>
    /// Captures leading whitespace, then a -, * or + bullet or a number ending in . or ), then at
    /// least one space before the text.
    /// </summary>
    private static readonly Regex ListItem = new(@"^(?<indent>\s*)(?:(?<bullet>[-*+])|(?<number>\d+)[.)])\s+(?<text>.*)$", RegexOptions.Compiled);

    public MarkdownDocumentForm(string path, BackgroundTaskQueue taskQueue, Action<Exception, string> reportFailure)
        : base(path, taskQueue, reportFailure)
    {
        var preview = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, DetectUrls = true, BorderStyle = BorderStyle.None, BackColor = Color.White };
        var source = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font(FontFamily.GenericMonospace, 9.5F) };
        var tabs = CreateTabs();
        tabs.TabPages.Add(new TabPage("Preview") { Controls = { preview } });
        tabs.TabPages.Add(new TabPage("Source") { Controls = { source } });
        InitializeDocument(tabs, "Markdown", markdown =>
        {
            preview.Rtf = RenderMarkdownToRtf(markdown);
            // TextBox line breaks need the platform newline, so bare \n endings are converted.
            source.Text = markdown.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            Status.Text = $"{markdown.Length:N0} characters";
        });
    }

    /// <summary>Renders Markdown (headings, emphasis, lists, quotes, code, links as text) to plain RTF.</summary>
    public static string RenderMarkdownToRtf(string markdown)
    {
        ArgumentNullException.ThrowIfNull(markdown);
        // Font 0 is the body font and font 1 the code font. Colour 1 is body text, 2 link blue,
        // and 3 grey for rules and quotes. \fs20 is 10 pt, since RTF sizes are half-points.
        var rtf = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0\fswiss Segoe UI;}{\f1\fmodern Consolas;}}")
            .Append(@"{\colortbl;\red32\green33\blue36;\red0\green102\blue204;\red90\green90\blue90;}\f0\fs20\cf1 ");
        string[] lines = markdown.Replace("\r\n", "\n").Split('\n');
        var paragraph = new List<string>();
        bool inCode = false;

        // Plain lines gathered since the last block are joined with spaces into one paragraph,
        // with 6 pt (\sa120 twips) after it.
        void FlushParagraph()
        {
            if (paragraph.Count == 0) return;
            rtf.Append(@"\pard\sa120 ").Append(RenderInline(string.Join(" ", paragraph))).Append(@"\par").AppendLine();
            paragraph.Clear();
        }

        foreach (string raw in lines)
        {
            string line = raw.TrimEnd();
            // Either fence marker both opens and closes code mode, and any text after the marker
            // is ignored.
            if (line.TrimStart().StartsWith("```", StringComparison.Ordinal) || line.TrimStart().StartsWith("~~~", StringComparison.Ordinal))
            {
                FlushParagraph();
                inCode = !inCode;
                continue;
            }

            if (inCode)
            {
                // Code lines use raw, so their indentation survives. They render in the code font
                // at 9 pt, indented a quarter inch, and the body font is restored before \par.
                rtf.Append(@"\pard\li360\sa0\f1\fs18 ").Append(Escape(raw)).Append(@"\f0\fs20\par").AppendLine();
                continue;
            }

            string trimmed = line.TrimStart();
            if (trimmed.Length == 0)
            {
                FlushParagraph();
                continue;
            }

            // A heading needs one to six leading # characters followed by a space or the end of
            // the line. "#tag" and "#######" become paragraph text.
            int level = trimmed.TakeWhile(c => c == '#').Count();
            Match item;
            if (level is > 0 and <= 6 && (trimmed.Length == level || trimmed[level] == ' '))
            {
                FlushParagraph();
                // Levels 1 to 3 get 18, 15 and 13 pt; levels 4 to 6 all get 11 pt.
                int size = level switch { 1 => 36, 2 => 30, 3 => 26, _ => 22 };
                // Closing hashes are dropped: "## Title ##" renders as "Title".
                rtf.Append(@"\pard\sb160\sa80\b\fs").Append(size).Append(' ')
                    .Append(RenderInline(trimmed.Substring(level).Trim().TrimEnd('#').TrimEnd()))
                    .Append(@"\b0\fs20\par").AppendLine();
            }
            else if (Regex.IsMatch(trimmed, @"^([-*_])(\s*\1){2,}$"))
            {
                FlushParagraph();
                rtf.Append(@"\pard\sa120\cf3 ").Append(new string('_', 40)).Append(@"\cf1\par").AppendLine();
            }
            else if ((item = ListItem.Match(line)).Success)
            {
                FlushParagraph();
                // A tab counts as four spaces, and each two spaces add one 360-twip level. Four
                // spaces give 360 + 2 * 360 = 1080, and three spaces give 720 because of integer
                // division.
                int indent = 360 + item.Groups["indent"].Value.Replace("\t", "    ").Length / 2 * 360;
                // Bullets become U+2022. Numbers keep their value but always get a period, even
                // after ")".
                string marker = item.Groups["bullet"].Success ? @"\u8226?" : item.Groups["number"].Value + ".";
                // The negative first-line indent hangs the marker left of the text, and \tab moves
                // to the text column.
                rtf.Append(@"\pard\li").Append(indent).Append(@"\fi-240\sa40 ").Append(marker).Append(@"\tab ")
                    .Append(RenderInline(item.Groups["text"].Value)).Append(@"\par").AppendLine();
            }
            else if (trimmed.StartsWith(">", StringComparison.Ordinal))
            {
                FlushParagraph();
                // All leading > characters are stripped, so nested quotes render as one level of
                // grey italics.
                rtf.Append(@"\pard\li360\sa80\i\cf3 ").Append(RenderInline(trimmed.TrimStart('>').Trim()))
                    .Append(@"\i0\cf1\par").AppendLine();
            }
            else
            {
                paragraph.Add(trimmed);
            }
        }

        // Flushes text that was not followed by a blank line at the end of the input.
        FlushParagraph();
        return rtf.Append('}').ToString();
    }

    /// <summary>
    /// Copies escaped text between matches and formats each match. Bold and italic recurse, so they
    /// can contain code or links; code content is only escaped, so it stays literal.
    /// </summary>
    private static string RenderInline(string text)
    {
        var rtf = new StringBuilder();
        int position = 0;
        foreach (Match match in Inline.Matches(text))
        {
            rtf.Append(Escape(text.Substring(position, match.Index - position)));
            position = match.Index + match.Length;
            if (match.Groups["code"].Success)
                rtf.Append(@"{\f1\fs18 ").Append(Escape(match.Groups["code"].Value)).Append('}');
            else if (match.Groups["bold"].Success)
                rtf.Append(@"{\b ").Append(RenderInline(match.Groups["bold"].Value)).Append('}');
            else if (match.Groups["italic"].Success)
                rtf.Append(@"{\i ").Append(RenderInline(match.Groups["italic"].Value)).Append('}');
            else
            {
                // An autolink has no text group, so its label is empty and only the URL is shown.
                // "[docs](guide.md)" renders as "docs" followed by "(guide.md)" in blue.
                string label = match.Groups["text"].Success ? match.Groups["text"].Value : string.Empty;
                string url = match.Groups["url"].Value;
                if (label.Length > 0 && !label.Equals(url, StringComparison.Ordinal))
                    rtf.Append(RenderInline(label)).Append(' ').Append(@"{\cf2 (").Append(Escape(url)).Append(")}");
                else
                    rtf.Append(@"{\cf2 ").Append(Escape(url)).Append('}');
            }
        }

        return rtf.Append(Escape(text.Substring(position))).ToString();
    }

    private static string Escape(string text)
    {
        var escaped = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            if (c is '\\' or '{' or '}')
                escaped.Append('\\').Append(c);
            else if (c == '\t')
                escaped.Append(@"\tab ");
            else if (c > 127)
                escaped.Append(@"\u").Append((short)c).Append('?');
            else
                escaped.Append(c);
        }

        return escaped.ToString();
    }
}

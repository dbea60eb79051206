/*
 * Turns a Markdown document into a payload of page title, heading tree and per-section HTML for an
 * admin page. BuildPayload first collects headings outside fenced code, then cuts the text into
 * one section per level-2 or level-3 heading and renders each body through ToHtml. ToHtml walks
 * the lines once, keeping flags for an open code block, list and table, and closes them before
 * starting any other block. Inline escapes HTML first and only then adds code, bold and link tags,
 * so only those added tags reach the output as markup.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace RvtMcp.Server.Admin;

/// <summary>
/// Minimal Markdown-to-HTML renderer plus heading index. Text is HTML-escaped
/// before inline markup is applied.
/// </summary>
internal static class Markdown
{
    /// <summary>
    /// Group 1 is the run of hashes, and its length is the level; group 2 is the text. A closing
    /// run of hashes after a space and trailing spaces are dropped, so "## Setup ##" gives level 2
    /// and "Setup", while "## C#" keeps "C#".
    /// </summary>
    private static readonly Regex Heading = new(@"^(#{1,6})\s+(.+?)(?:\s+#+)?\s*$", RegexOptions.Compiled);
    private static readonly Regex Fence = new(@"^\s*(```|~~~)", RegexOptions.Compiled);

    internal static object BuildPayload(string markdown)
    {
        var sections = new Dictionary<string, object>();
        var tree = new List<object>();
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        var heads = new List<(int level, string title, int line)>();
        var fenced = false;
        for (var i = 0; i < lines.Length; i++)
        {
            // Every fence line flips the flag, so headings between an opening and a closing fence
            // are not indexed.
            if (Fence.IsMatch(lines[i])) { fenced = !fenced; continue; }
            if (fenced) continue;
            var match = Heading.Match(lines[i]);
            if (match.Success) heads.Add((match.Groups[1].Value.Length, match.Groups[2].Value.Trim(), i));
        }
        // Used only when no level-1 heading exists; otherwise the first level-1 heading wins.
        var title = "RVT-MCP 文档";
        foreach (var h in heads)
        {
            if (h.level == 1) { title = h.title; break; }
        }
        for (var i = 0; i < heads.Count; i++)
        {
            var h = heads[i];
            if (h.level != 2 && h.level != 3) continue;
            var end = lines.Length;
            for (var j = i + 1; j < heads.Count; j++) if (heads[j].level <= h.level) { end = heads[j].line; break; }
            var body = string.Join("\n", lines.Skip(h.line + 1).Take(end - h.line - 1)).Trim('\n');
            // Ids are numbered in document order, counting level-2 and level-3 headings only.
            var id = "sec-" + (sections.Count + 1);
            var node = new Dictionary<string, object>
            {
                ["id"] = id,
                ["title"] = h.title.Replace("`", ""),
                ["level"] = h.level,
                ["children"] = new List<object>(),
            };
            sections[id] = ToHtml(body);
            if (h.level == 2)
            {
                tree.Add(node);
            }
            else if (tree.Count > 0)
            {
                // A level-3 heading attaches to the most recent level-2 node; one that comes
                // before any level-2 heading becomes a top-level node instead.
                var parent = (Dictionary<string, object>)tree[^1];
                ((List<object>)parent["children"]).Add(node);
            }
            else tree.Add(node);
        }
        return new { title, tree, sections };
    }

    internal static string ToHtml(string markdown)
    {
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        var html = new StringBuilder();
        var inCode = false;
        var inList = false;
        var inTable = false;
        var tableRows = new List<string[]>();
        void CloseTable()
        {
            if (!inTable) return;
            html.AppendLine("</table>");
            inTable = false;
            tableRows.Clear();
        }
        void CloseList()
        {
            if (!inList) return;
            html.AppendLine("</ul>");
            inList = false;
        }
        foreach (var raw in lines)
        {
            var line = raw ?? string.Empty;
            if (Fence.IsMatch(line))
            {
                CloseTable();
                CloseList();
                if (inCode) { html.AppendLine("</code></pre>"); inCode = false; }
                else { html.AppendLine("<pre><code>"); inCode = true; }
                continue;
            }
            if (inCode)
            {
                html.AppendLine(WebUtility.HtmlEncode(line));
                continue;
            }
            if (string.IsNullOrWhiteSpace(line))
            {
                CloseTable(); CloseList(); continue;
            }
            var heading = Heading.Match(line);
            if (heading.Success)
            {
                CloseTable(); CloseList();
                var level = heading.Groups[1].Value.Length;
                html.AppendLine($"<h{level}>{Inline(heading.Groups[2].Value)}</h{level}>");
                continue;
            }
            if (line.TrimStart().StartsWith("|", StringComparison.Ordinal))
            {
                CloseList();
                var cells = line.Trim().Trim('|').Split('|').Select(value => value.Trim()).ToArray();
                // Alignment rows such as |---|:---:| are skipped and never counted as rows.
                if (cells.All(value => Regex.IsMatch(value, @"^:?-{3,}:?$"))) continue;
                tableRows.Add(cells);
                if (!inTable) { html.AppendLine("<table>"); inTable = true; }
                // Only the first row kept since the table opened becomes <th> cells; tableRows is
                // cleared on close, so the next table starts with its own header.
                html.AppendLine("<tr>" + string.Join(string.Empty, cells.Select(cell => (tableRows.Count == 1 ? "<th>" : "<td>") + Inline(cell) + (tableRows.Count == 1 ? "</th>" : "</td>"))) + "</tr>");
                continue;
            }
            CloseTable();
            if (line.StartsWith("> ", StringComparison.Ordinal))
            {
                CloseList();
                html.AppendLine("<blockquote>" + Inline(line[2..]) + "</blockquote>");
            }
            else if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal))
            {
                if (!inList) { html.AppendLine("<ul>"); inList = true; }
                html.AppendLine("<li>" + Inline(line[2..]) + "</li>");
            }
            else
            {
                CloseList();
                html.AppendLine("<p>" + Inline(line) + "</p>");
            }
        }
        // An unterminated fence is closed at the end of the input.
        if (inCode) html.AppendLine("</code></pre>");
        CloseTable(); CloseList();
        return html.ToString();
    }

    private static string Inline(string text)
    {
        var escaped = WebUtility.HtmlEncode(text);
        escaped = Regex.Replace(escaped, @"`([^`]+)`", "<code>$1</code>");
        escaped = Regex.Replace(escaped, @"\*\*([^*]+)\*\*", "<strong>$1</strong>");
        escaped = Regex.Replace(escaped, @"\[([^\]]+)\]\(([^)]+)\)", "<a href=\"$2\">$1</a>");
        return escaped;
    }
}

/*
 * Renders an AnalysisReport either as indented JSON or as a Markdown document. The Markdown puts a
 * title, verdict, score and identity table first, then behaviors, protections, every finding as a
 * table row, flagged strings, native imports, resources and references. Behaviors, protections,
 * flagged strings, imports and resources are written only when they have entries, while the
 * findings table and references always appear. Esc keeps pipes and backticks in report text from
 * splitting table cells or closing code spans.
 */
namespace InspectSpy.Core;

using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

public static class ReportWriter
{
    public static string Json(AnalysisReport r)
    {
        var opts = new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new JsonStringEnumConverter() },
        };
        return JsonSerializer.Serialize(r, opts);
    }

    public static string Markdown(AnalysisReport r)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"# Inspect-Spy · {r.FileName}");
        sb.AppendLine();
        // The two trailing spaces force a Markdown line break, so the Arabic verdict line sits
        // directly under the score.
        sb.AppendLine($"**Verdict:** `{r.Verdict}` · **Score:** {r.Score}/100  ");
        sb.AppendLine(r.VerdictArabic);
        sb.AppendLine();
        // An empty header row produces a two-column table with no visible headings.
        sb.AppendLine("| | |");
        sb.AppendLine("|---|---|");
        foreach (var kv in r.Identity)
            sb.AppendLine($"| {kv.Key} | `{Esc(kv.Value)}` |");
        sb.AppendLine($"| SHA1 | `{r.Sha1}` |");
        sb.AppendLine($"| ANALYZED | {r.AnalyzedAt:yyyy-MM-dd HH:mm} |");
        sb.AppendLine();

        // Behaviors first, they are what actually matters.
        if (r.Behaviors.Count > 0)
        {
            sb.AppendLine("## Behaviors");
            foreach (var b in r.Behaviors)
            {
                sb.AppendLine($"- **[{b.SeverityText}] {b.Title}**, {b.Description}");
                if (b.Evidence.Length > 0) sb.AppendLine($"  - evidence: `{b.Evidence}`");
            }
            sb.AppendLine();
        }

        if (r.Protections.Count > 0)
        {
            sb.AppendLine("## Protections");
            foreach (var p in r.Protections)
                sb.AppendLine($"- **{p.Name}**, {Esc(p.Evidence)}");
            sb.AppendLine();
        }

        // Keep every finding as a table row so the report is complete on its own.
        sb.AppendLine($"## Findings ({r.Findings.Count})");
        sb.AppendLine("| Severity | Category | Finding | Location | Evidence |");
        sb.AppendLine("|---|---|---|---|---|");
        foreach (var f in r.Findings)
            sb.AppendLine(
                $"| {f.SeverityText} | {f.Category} | {Esc(f.Title)} | `{Esc(f.Location)}` | `{Esc(NameUtil.Shorten(f.Evidence, 140))}` |");
        sb.AppendLine();

        // Only flagged strings are listed. Each value passes through NameUtil.Visible and is cut
        // to 200 characters, and a decoded form, cut to 160, is appended after an arrow only when
        // present.
        var iocs = r.Strings.Where(s => s.IsFlagged).ToList();
        if (iocs.Count > 0)
        {
            sb.AppendLine($"## Flagged strings / IOCs ({iocs.Count})");
            foreach (var s in iocs)
                sb.AppendLine(
                    $"- `[{s.Flag}]` `{Esc(NameUtil.Shorten(NameUtil.Visible(s.Value), 200))}`" +
                    (s.Decoded.Length > 0 ? " → `" + Esc(NameUtil.Shorten(s.Decoded, 160)) + "`" : ""));
            sb.AppendLine();
        }

        if (r.Imports.Count > 0)
        {
            sb.AppendLine($"## Native imports ({r.Imports.Count})");
            foreach (var im in r.Imports)
                sb.AppendLine($"- `{im.Dll}!{im.Function}`" + (im.Note.Length > 0 ? ", " + im.Note : ""));
            sb.AppendLine();
        }

        if (r.Resources.Count > 0)
        {
            sb.AppendLine($"## Resources ({r.Resources.Count})");
            foreach (var res in r.Resources)
                sb.AppendLine($"- `{Esc(res.Name)}` · {res.SizeText} · {res.Kind} · entropy {res.EntropyText} {res.Note}");
            sb.AppendLine();
        }

        sb.AppendLine("## References");
        foreach (var url in r.References) sb.AppendLine($"- `{url}`");
        return sb.ToString();
    }

    /// <summary>
    /// Null becomes empty, a pipe becomes \| so it does not end a table cell, and a backtick
    /// becomes an apostrophe so it cannot close the surrounding code span.
    /// </summary>
    private static string Esc(string s) => (s ?? "").Replace("|", "\\|").Replace("`", "'");
}

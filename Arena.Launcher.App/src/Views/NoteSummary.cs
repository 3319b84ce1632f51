/*
 * Turns release-notes text into a title, one lead paragraph and a list of bulleted items. Lines
 * are read one by one after carriage returns are removed. Blank lines and lines starting with "!["
 * are skipped, and the first heading sets the title. Each bullet becomes an item with an optional
 * tag from a fixed list, and the first plain line seen before any bullet becomes the lead.
 */
namespace Arena.Launcher.App.Views;

// Sürüm notlarının özeti: başlık, giriş paragrafı ve etiketli maddeler.
public sealed class NoteSummary
{
    /// <summary>
    /// Only Parse sets these, through its object initializer.
    /// </summary>
    public string Title { get; private init; } = string.Empty;
    public string Lead { get; private init; } = string.Empty;

    public static readonly IReadOnlyList<string> Tags = ["Yeni", "İyileştirme", "Düzeltme", "Denge"];
    public List<(string Tag, string Text)> Items { get; } = [];

    public static NoteSummary Parse(string notes)
    {
        string title = string.Empty, lead = string.Empty;
        var items = new List<(string Tag, string Text)>();

        foreach (var raw in notes.Replace("\r", string.Empty).Split('\n'))
        {
            // Trimming lets indented bullets and headings match too.
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("![", StringComparison.Ordinal)) continue;
            if (line.StartsWith('#'))
            {
                if (title.Length == 0)
                {
                    title = line.TrimStart('#', ' ');
                    // "# Sürüm Notları — vX.Y" biçiminde başlıkta yalnız tireden sonrası alınıyor.
                    var dash = title.IndexOf(" — ", StringComparison.Ordinal);
                    // The dash must come after some text. "# Notes — v1.2" gives "v1.2", and a
                    // heading with no dash keeps its whole text.
                    if (dash > 0) title = title[(dash + 3)..].Trim();
                }
                // Only the first heading is used, and all later headings are dropped.
                continue;
            }
            if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal))
            {
                var body = line[2..].Trim();
                var tag = string.Empty;
                if (body.StartsWith('['))
                {
                    var end = body.IndexOf(']');
                    // Requiring end > 1 rules out an empty "[]" tag.
                    if (end > 1)
                    {
                        var candidate = body[1..end].Trim();
                        // Matching is exact and case-sensitive. "- [Yeni] Map added" gives tag
                        // "Yeni" and text "Map added", while an unknown tag such as "[Beta]" stays
                        // in the text and the tag is empty.
                        if (Tags.Contains(candidate, StringComparer.Ordinal))
                        {
                            tag = candidate;
                            body = body[(end + 1)..].Trim();
                        }
                    }
                }
                items.Add((tag, body));
                continue;
            }
            // Madde olmayan ilk düz metin giriş paragrafı: giriş ile ilk maddenin karışmaması için.
            if (lead.Length == 0 && items.Count == 0)
                lead = line;
        }

        var summary = new NoteSummary { Title = title, Lead = lead };
        summary.Items.AddRange(items);
        return summary;
    }
}

/*
 * Turns a map of positive counts keyed by string into measured rich-text display text. Build sorts
 * the keys into one-time, external and personal sections and writes two parallel newline-separated
 * strings, names and numbers, in which a header line has an empty number line. Arrange parses
 * those strings back into sections and lays each section's entries out column by column, using the
 * caller's em-width measure. It returns the positioned text with its row count and width. HiddenX
 * and ShownX give horizontal positions, and SharedNames lists labels that several keys share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SharedUpgradesFix
{
    internal static class GroupedDisplayPolicy
    {
        /// <summary>
        /// Build puts this prefix before each entry name and Parse strips it off again, because
        /// Arrange places entries with pos tags instead.
        /// </summary>
        private const string Indent = "<space=0.7em>";
        /// <summary>
        /// These are in em units, to match the suffix Em appends. EntryIndent applies only when
        /// some section has a title.
        /// </summary>
        private const float EntryIndent = 0.4f;
        private const float CountGap = 0.45f;
        private const float ColumnGap = 1f;

        /// <summary>
        /// columns must be positive. Each section gets ceil(count/columns) rows, filled down each
        /// column first: 5 entries in 2 columns give 3 rows, with entries 0-2 in column 0 and 3-4
        /// in column 1.
        /// </summary>
        internal static Layout Arrange(string names, string numbers, int columns, string countColor,
                Func<string, float> em)
        {
            var sections = Parse(names, numbers);
            float countWidth = 0f, titleWidth = 0f;
            var cellWidths = new float[columns];
            int rows = 0;
            foreach (var s in sections)
            {
                if (s.Title != null) titleWidth = Math.Max(titleWidth, em(s.Title));
                int sectionRows = (s.Entries.Count + columns - 1) / columns;
                for (int i = 0; i < s.Entries.Count; i++)
                {
                    countWidth = Math.Max(countWidth, em(s.Entries[i].Value));
                    // i / sectionRows is the column index, and it stays below columns because
                    // sectionRows*columns is at least the entry count.
                    cellWidths[i / sectionRows] = Math.Max(cellWidths[i / sectionRows], em(s.Entries[i].Key));
                }
            }
            float entryIndent = sections.Any(s => s.Title != null) ? EntryIndent : 0f;
            float nameIndent = entryIndent + countWidth + CountGap;
            var starts = new float[columns];
            float width = 0f;
            // Example: a titled section with countWidth 1, cellWidths [5,3] and titleWidth 8 gives
            // nameIndent 1.85. Column 0 spans 0 to 8 once the title width is applied, and column 1
            // starts at 9 and ends at 13.85.
            for (int i = 0; i < columns; i++)
            {
                starts[i] = i == 0 ? 0f : width + ColumnGap;
                width = starts[i] + (cellWidths[i] > 0f ? nameIndent + cellWidths[i] : 0f);
                if (i == 0) width = Math.Max(width, titleWidth);
            }
            var sb = new StringBuilder();
            foreach (var s in sections)
            {
                if (s.Title != null) { sb.Append(s.Title).Append('\n'); rows++; }
                int sectionRows = (s.Entries.Count + columns - 1) / columns;
                for (int local = 0; local < sectionRows; local++)
                {
                    for (int column = 0; column < columns; column++)
                    {
                        // This uses the same index formula as the measuring pass, so each entry
                        // lands in the column whose width it set.
                        int i = local + column * sectionRows;
                        if (i >= s.Entries.Count) continue;
                        var e = s.Entries[i];
                        sb.Append("<pos=").Append(Em(starts[column] + entryIndent)).Append("><color=#")
                          .Append(countColor).Append('>').Append(e.Value).Append("</color>")
                          .Append("<pos=").Append(Em(starts[column] + nameIndent)).Append('>')
                          .Append(e.Key);
                    }
                    // Every row ends its line, even when its later columns are empty.
                    sb.Append('\n');
                    rows++;
                }
            }
            return new Layout { Text = sb.ToString(), Rows = rows, Width = width };
        }

        /// <summary>
        /// Puts the text's right edge margin beyond screenLeft, so screenLeft 0, margin 10,
        /// textLeft 5 and width 200 give -215. Math.Min keeps the result at or left of nativeX, and
        /// a NaN or infinite result falls back to nativeX.
        /// </summary>
        internal static float HiddenX(float nativeX, float screenLeft, float textLeft, float width, float margin)
        {
            float hidden = screenLeft - margin - textLeft - width;
            if (float.IsNaN(hidden) || float.IsInfinity(hidden))
                return nativeX;
            return Math.Min(nativeX, hidden);
        }

        /// <summary>
        /// Puts the left edge margin inside screenLeft, so 0+10-5 gives 5, capped at nativeX.
        /// </summary>
        internal static float ShownX(float nativeX, float screenLeft, float textLeft, float margin)
        {
            float shown = screenLeft + margin - textLeft;
            if (float.IsNaN(shown) || float.IsInfinity(shown))
                return nativeX;
            return Math.Min(nativeX, shown);
        }

        /// <summary>
        /// Groups keys with positive counts by label, ignoring case, and reports only labels held
        /// by more than one key, as Label: "a"=1, "b"=2.
        /// </summary>
        internal static string[] SharedNames(IDictionary<string, int> levels, Func<string, string> displayName)
        {
            return levels.Where(kv => kv.Value > 0)
                .GroupBy(kv => Label(displayName(kv.Key) ?? kv.Key), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key + ": " + string.Join(", ",
                    g.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => "\"" + kv.Key + "\"=" + kv.Value)))
                .ToArray();
        }

        /// <summary>
        /// This removes only an exact, case-sensitive " (Team)" suffix of seven characters.
        /// </summary>
        private static string Label(string name) =>
            name.EndsWith(" (Team)", StringComparison.Ordinal)
                ? name.Substring(0, name.Length - 7)
                : name;

        /// <summary>
        /// The invariant culture keeps '.' as the decimal separator inside the tags, so 1.85
        /// becomes "1.85em".
        /// </summary>
        private static string Em(float value) =>
            value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "em";

        private static List<Section> Parse(string names, string numbers)
        {
            var result = new List<Section>();
            var nameLines = (names ?? "").Split('\n');
            var numberLines = (numbers ?? "").Split('\n');
            for (int i = 0; i < nameLines.Length; i++)
            {
                string name = nameLines[i];
                // A numbers string with fewer lines gives an empty number, which turns that name
                // into a title.
                string number = i < numberLines.Length ? numberLines[i] : "";
                if (name.Length == 0) continue;
                if (number.Length == 0) { result.Add(new Section { Title = name }); continue; }
                // Entries that come before any title go into an untitled section.
                if (result.Count == 0) result.Add(new Section());
                if (name.StartsWith(Indent, StringComparison.Ordinal)) name = name.Substring(Indent.Length);
                result[result.Count - 1].Entries.Add(
                    new KeyValuePair<string, string>(name, number));
            }
            return result;
        }

        /// <summary>
        /// Build returns this, and its Names and Numbers are the inputs Arrange expects.
        /// </summary>
        internal sealed class Text
        {
            internal string Names;
            internal string Numbers;
            internal int Rows;
        }

        internal sealed class Layout
        {
            internal string Text;
            internal int Rows;
            internal float Width;
        }

        private sealed class Section
        {
            internal string Title;
            internal readonly List<KeyValuePair<string, string>> Entries = new List<KeyValuePair<string, string>>();
        }

        internal static Text Build(IDictionary<string, int> levels, Func<string, string> displayName,
                                   Func<string, bool> external, Func<string, bool> oneTime = null)
        {
            var names = new StringBuilder();
            var numbers = new StringBuilder();
            int rows = 0;
            // Take(256) runs before sorting, so which keys are kept depends on the dictionary's
            // enumeration order.
            var entries = levels.Where(kv => kv.Value > 0).Take(256)
                .Select(kv => new { Key = kv.Key, Count = kv.Value,
                    Name = displayName(kv.Key) ?? kv.Key,
                    Section = (oneTime != null && oneTime(kv.Key)) ? 0 : (external(kv.Key) ? 1 : 2) })
                .ToArray();
            // Sections always appear in the order one-time, external, personal.
            foreach (int section in new[] { 0, 1, 2 })
            {
                var items = entries.Where(e => e.Section == section)
                    .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(e => e.Key, StringComparer.Ordinal).ToArray();
                if (items.Length == 0) continue;
                names.Append("<b>").Append(section == 0 ? "One-Time Use"
                    : (section == 1 ? "External Map" : "Personal")).Append("</b>\n");
                // The empty number line is what marks the header for Parse.
                numbers.Append('\n');
                rows++;
                foreach (var e in items)
                {
                    string name = e.Name;
                    // The " (Team)" suffix is stripped only in the external section.
                    if (section == 1 && name.EndsWith(" (Team)", StringComparison.Ordinal))
                        name = name.Substring(0, name.Length - 7);
                    names.Append(Indent).Append(name).Append("\n");
                    numbers.Append("<b>").Append(e.Count).Append("</b>\n");
                    rows++;
                }
            }
            return new Text { Names = names.ToString(), Numbers = numbers.ToString(), Rows = rows };
        }
    }
}

/*
 * Turns upgrade levels into two newline-aligned strings, one of names and one of counts, and lays
 * them out as rich text in columns. Build groups positive levels into an External Map section and
 * a Personal section, each headed by a bold title whose count line is empty. Arrange reads the
 * strings back through Parse, where an empty count marks a title, measures the parts with the
 * supplied em function and writes pos and color tags that fill each section's columns top to
 * bottom.
 */
namespace SharedUpgradesFix;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

internal static class GroupedDisplayPolicy
{
    internal sealed class Text { internal string Names, Numbers; internal int Rows; }
    internal sealed class Layout { internal string Text; internal int Rows; internal float Width; }
    private sealed class Section { internal string Title; internal readonly List<KeyValuePair<string,string>> Entries=new List<KeyValuePair<string,string>>(); }

    /// <summary>
    /// Build puts this prefix on entry names and Parse strips it again, so it does not enter
    /// measured width.
    /// </summary>
    private const string Indent="<space=0.7em>";
    /// <summary>
    /// Widths in em: the count indent under titles, the gap from count to name and the gap between
    /// columns.
    /// </summary>
    private const float EntryIndent=0.4f; private const float CountGap=0.45f; private const float ColumnGap=2f;

    internal static Layout Arrange(string names,string numbers,int columns,string countColor,Func<string,float> em)
    {
        List<Section> sections=Parse(names,numbers);
        float count=0f, title=0f;
        float[] nameWidth=new float[columns];
        int rows=0;
        foreach(Section section in sections)
        {
            if(section.Title!=null) title=Math.Max(title,em(section.Title));
            // Depth is rows per column, rounded up: 5 entries in 2 columns give 3.
            int depth=(section.Entries.Count+columns-1)/columns;
            for(int i=0;i<section.Entries.Count;i++)
            {
                count=Math.Max(count,em(section.Entries[i].Value));
                // Entry i lands in column i/depth, the same column-major fill used when writing.
                nameWidth[i/depth]=Math.Max(nameWidth[i/depth],em(section.Entries[i].Key));
            }
        }
        // Counts are indented only when some section has a title.
        float titleIndent=sections.Any(s=>s.Title!=null)?EntryIndent:0f;
        float entry=titleIndent+count+CountGap;
        float[] start=new float[columns];
        float right=0f;
        for(int i=0;i<columns;i++)
        {
            // Column 0 starts at 0 and is widened to the widest title, and later columns start
            // ColumnGap after the previous right edge. With titles, counts 1 wide and first-column
            // names 5 wide, entry is 1.85, right is 6.85 and the second column starts at 8.85.
            start[i]=i==0?0f:right+ColumnGap;
            // A column that holds no names adds no width.
            right=start[i]+(nameWidth[i]>0f?entry+nameWidth[i]:0f);
            if(i==0) right=Math.Max(right,title);
        }
        StringBuilder sb=new StringBuilder();
        foreach(Section section in sections)
        {
            if(section.Title!=null) { sb.Append(section.Title).Append('\n'); rows++; }
            int depth=(section.Entries.Count+columns-1)/columns;
            for(int line=0;line<depth;line++)
            {
                for(int column=0;column<columns;column++)
                {
                    // With depth 3, column 1 starts at entry 3; positions past the end are
                    // skipped.
                    int index=line+column*depth;
                    if(index>=section.Entries.Count) continue;
                    KeyValuePair<string,string> e=section.Entries[index];
                    sb.Append("<pos=").Append(Em(start[column]+titleIndent)).Append("><color=#").Append(countColor).Append('>').Append(e.Value)
                      .Append("</color><pos=").Append(Em(start[column]+entry)).Append('>').Append(e.Key);
                }
                sb.Append('\n'); rows++;
            }
        }
        return new Layout{Text=sb.ToString(),Rows=rows,Width=right};
    }

    /// <summary>
    /// The invariant culture keeps a dot separator inside tags: 1.85 prints as 1.85em and 2 as 2em.
    /// </summary>
    private static string Em(float value) { return value.ToString("0.##",CultureInfo.InvariantCulture)+"em"; }

    private static List<Section> Parse(string names,string numbers)
    {
        List<Section> sections=new List<Section>();
        string[] ns=(names??"").Split('\n'), vs=(numbers??"").Split('\n');
        for(int i=0;i<ns.Length;i++)
        {
            string name=ns[i], value=i<vs.Length?vs[i]:"";
            // Empty name lines are skipped, including the one after the final newline.
            if(name.Length==0) continue;
            if(value.Length==0) { sections.Add(new Section{Title=name}); continue; }
            if(sections.Count==0) sections.Add(new Section()); // legacy unheaded rows remain one dense column
            if(name.StartsWith(Indent,StringComparison.Ordinal)) name=name.Substring(Indent.Length);
            sections[sections.Count-1].Entries.Add(new KeyValuePair<string,string>(name,value));
        }
        return sections;
    }
    // Authored entries are encoded as {name,count,display,external}. Display may be
    // localized, but grouping and order remain ordinal inside this explicit policy.
    internal static Text Build(IDictionary<string,int> levels,Func<string,string> displayName,Func<string,bool> external)
    {
        StringBuilder names=new StringBuilder(), numbers=new StringBuilder();
        int rows=0;
        // Only positive levels are shown, at most 256 taken before sorting; a null display name
        // falls back to the key.
        var authored=levels.Where(kv=>kv.Value>0).Take(256).Select(kv=>new{kv.Key,Count=kv.Value,Name=displayName(kv.Key)??kv.Key,External=external(kv.Key)}).ToArray();
        foreach(bool map in new[]{true,false})
        {
            // Sorts by display name ignoring case, then by key ordinally, so equal names keep a
            // fixed order.
            var section=authored.Where(e=>e.External==map).OrderBy(e=>e.Name,StringComparer.OrdinalIgnoreCase).ThenBy(e=>e.Key,StringComparer.Ordinal).ToArray();
            if(section.Length==0) continue;
            names.Append("<b>").Append(map?"External Map":"Personal").Append("</b>\n"); numbers.Append('\n'); rows++;
            foreach(var e in section)
            {
                // Strips the 7-character " (Team)" suffix only in the External Map section.
                string display=e.Name;if(map&&display.EndsWith(" (Team)",StringComparison.Ordinal))display=display.Substring(0,display.Length-7);
                names.Append(Indent).Append(display).Append("\n");
                numbers.Append("<b>").Append(e.Count).Append("</b>\n");
                rows++;
            }
        }
        return new Text{Names=names.ToString(),Numbers=numbers.ToString(),Rows=rows};
    }
}

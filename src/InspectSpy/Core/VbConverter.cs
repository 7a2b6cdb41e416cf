/*
 * Converts displayed C# to Visual Basic through ICSharpCode.CodeConverter, using the given
 * metadata references and blocking on the async call. Before conversion, checked/unchecked block
 * keywords are stripped, and single members are wrapped in a temporary class placed after their
 * leading using lines. After conversion, Unwrap pulls the members back out while keeping their
 * Imports, and classes tagged StandardModule are rewritten as Modules. An empty result becomes VB
 * comment lines that carry the converter's messages.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ICSharpCode.CodeConverter;
using Microsoft.CodeAnalysis;

namespace InspectSpy.Core;

/// <summary>
/// يحوّل C# المعروض إلى Visual Basic.
///
/// العناصر المفردة تُغلَّف بصنف مؤقت قبل التحويل، ثم يُفكّ الغلاف من النتيجة.
/// </summary>
public static class VbConverter
{
    private const string Wrap = "InspectSpyVbWrap";

    public static string Convert(string csharp, bool member, IReadOnlyCollection<PortableExecutableReference> refs, CancellationToken ct)
    {
        // نزيل كلمتي checked / unchecked من رؤوس الكتل قبل التحويل ونُبقي الكتلة نفسها.
        csharp = Regex.Replace(csharp, @"\b(un)?checked(\s*\{)", "$2");

        var source = csharp;

        if (member)
        {
            // العناصر المفردة (توقيعات/مجالات) ليست ملفًا مستقل الترجمة، فنغلّفها بصنف.
            var lines = csharp.Replace("\r\n", "\n").Split('\n');
            int i = 0;
            var head = new StringBuilder();
            while (i < lines.Length && (lines[i].StartsWith("using ", StringComparison.Ordinal) || lines[i].Trim().Length == 0)) head.Append(lines[i++]).Append('\n');
            source = head + "class " + Wrap + "\n{\n" + string.Join("\n", lines.Skip(i)) + "\n}\n";
        }

        var res = CodeConverter.ConvertAsync(
            new CodeWithOptions(source)
                .SetFromLanguage("C#")
                .SetToLanguage("Visual Basic")
                .WithTypeReferences(refs),
            ct).GetAwaiter().GetResult();

        var vb = res.ConvertedCode ?? "";
        // Whitespace-only output is replaced by an apostrophe-prefixed message followed by one
        // comment line per reported exception.
        if (vb.Trim().Length == 0)
            return "' " + Lang.L("ما قدرت أحوّل هذا الكود إلى Visual Basic.", "Couldn't convert this code to Visual Basic.") + "\n' " + string.Join("\n' ", res.Exceptions ?? new List<string>());

        vb = vb.Replace("\r\n", "\n");

        if (member) vb = Unwrap(vb);

        // الأصناف الموسومة <StandardModule> أصناف static محضة — فنرجعها وحدات Module.
        vb = Regex.Replace(vb,
            @"<StandardModule>\s*\n(\s*)(?:Friend |Public )?NotInheritable Class (\w+)([\s\S]*?)\n\1End Class",
            m => m.Groups[1].Value + "Module " + m.Groups[2].Value + m.Groups[3].Value.Replace(" Shared ", " ") + "\n" + m.Groups[1].Value + "End Module");

        return vb.TrimEnd() + "\n";
    }

    private static string Unwrap(string vb)
    {
        var lines = vb.Split('\n').ToList();
        // If the wrapper line is missing, or the last End Class does not come after it, the text
        // is returned unchanged. Otherwise only Imports lines before the wrapper are kept, and one
        // four-space indent is removed from each body line.
        int start = lines.FindIndex(l => l.Contains("Class " + Wrap, StringComparison.Ordinal));
        if (start < 0) return vb;
        int end = lines.FindLastIndex(l => l.Trim() == "End Class");
        if (end <= start) return vb;

        var result = new StringBuilder();
        foreach (var l in lines.Take(start).Where(l => l.TrimStart().StartsWith("Imports ", StringComparison.Ordinal)))
            result.Append(l).Append('\n');
        if (result.Length > 0) result.Append('\n');

        foreach (var l in lines.Skip(start + 1).Take(end - start - 1))
            result.Append(l.StartsWith("    ", StringComparison.Ordinal) ? l[4..] : l).Append('\n');

        return result.ToString().Trim('\n');
    }
}

using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.CSharp.OutputVisitor;
using ICSharpCode.Decompiler.Disassembler;
using ICSharpCode.Decompiler.Metadata;
using ICSharpCode.Decompiler.TypeSystem;
using AssemblyReference = ICSharpCode.Decompiler.Metadata.AssemblyReference;

namespace InspectSpy.Core;

/// <summary>
/// C# / IL / VB nezet az ICSharpCode.Decompiler-rel.
/// Teljes resolver-rel: automatikusan megtalalja a referencia-assembly-ket
/// (.NET Core/5+ mappak, Framework v4 + WPF, Reference Assemblies).
/// </summary>
public sealed class DecompilerService : IDisposable
{
    /// <summary>
    /// Read-only PE view over the caller's byte array; this instance owns it and releases it in
    /// Dispose.
    /// </summary>
    private readonly PEFile pe;
    private readonly CSharpDecompiler cs;
    private readonly UniversalAssemblyResolver resolver;
    /// <summary>
    /// Kept so that CSharpRich writes with the same options and VisualBasic can clone them.
    /// </summary>
    private readonly DecompilerSettings settings;
    /// <summary>
    /// Raw image bytes, needed later to give Roslyn a reference to the inspected assembly itself.
    /// </summary>
    private readonly byte[] bytes;
    private readonly object gate = new();

    /// <summary>Az assembly target framework azonositoja (pl. `.NETCoreApp,Version=v8.0`) – ennek alapjan talaljuk meg a Core-mappat.</summary>
    public string TargetFramework { get; }

    /// <summary>A betoltott assembly referenciainak tenyleges fajljai (a VB-konverzio Roslyn-referenciaihoz).</summary>
    public List<string> ReferenceFiles()
    {
        // Keyed by assembly simple name, ignoring case, so each name maps to one file and a name
        // already found in a framework folder is not looked up again.
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only managed DLLs count, and TryAdd keeps the first file seen for a name.
        void AddDirectory(string? dir)
        {
            if (dir is null) return;
            foreach (var f in Directory.GetFiles(dir, "*.dll"))
                if (IsManaged(f)) files.TryAdd(Path.GetFileNameWithoutExtension(f), f);
        }
        var refs = pe.AssemblyReferences.ToList();
        int major = CoreMajor(refs);
        // Core folders are searched only when a major version is known; desktop and ASP.NET Core
        // shared folders are added only when matching references exist.
        if (major > 0)
        {
            AddDirectory(CoreDirectory("Microsoft.NETCore.App", major));
            if (refs.Any(r => r.Name is "PresentationFramework" or "PresentationCore" or "WindowsBase" or "System.Xaml" or "System.Windows.Forms"))
                AddDirectory(CoreDirectory("Microsoft.WindowsDesktop.App", major));
            if (refs.Any(r => r.Name.StartsWith("Microsoft.AspNetCore", StringComparison.Ordinal)))
                AddDirectory(CoreDirectory("Microsoft.AspNetCore.App", major));
        }
        // Each remaining reference is resolved on its own; a resolver exception just leaves that
        // reference out of the list.
        foreach (var r in refs)
        {
            if (files.ContainsKey(r.Name)) continue;
            string? found = null;
            try { found = resolver.FindAssemblyFile(r); } catch { }
            if (found is not null) files[r.Name] = found;
        }
        return files.Values.ToList();
    }

    /// <summary>.NETCoreApp,Version=v8.0 → 8; egyebkent a System.Runtime/CoreLib hivatkozas fuggvenyeben tippelunk.</summary>
    private int CoreMajor(List<AssemblyReference> refs)
    {
        // For example ".NETCoreApp,Version=v8.0" leaves "8.0", which splits to "8" and returns 8.
        if (TargetFramework.StartsWith(".NETCoreApp,Version=v", StringComparison.Ordinal)
            && int.TryParse(TargetFramework[".NETCoreApp,Version=v".Length..].Split('.')[0], out var fromTarget))
            return fromTarget;
        // Fallback: the major version of a System.Private.CoreLib reference, or of System.Runtime
        // only when its major is 5 or higher; returning 0 disables the Core folder search.
        var runtime = refs.FirstOrDefault(r => r.Name == "System.Private.CoreLib")
                      ?? refs.FirstOrDefault(r => r.Name == "System.Runtime" && r.Version?.Major >= 5);
        return runtime?.Version?.Major ?? 0;
    }

    private static string? CoreDirectory(string framework, int major)
    {
        // Candidate install roots are DOTNET_ROOT when set, then the 64-bit and 32-bit Program
        // Files dotnet folders; empty values are dropped.
        var roots = new[] {
            Environment.GetEnvironmentVariable("DOTNET_ROOT"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "dotnet")
        }.Where(r => !string.IsNullOrEmpty(r)).ToList();
        // Picks the highest-versioned subfolder whose name starts with the major and a dot.
        // Versions compare numerically, so "8.0.11" beats "8.0.2"; any "-suffix" is cut before
        // parsing, and unparsable names rank as 0.0.
        string? Newest(string parent)
        {
            if (!Directory.Exists(parent)) return null;
            return Directory.GetDirectories(parent)
                .Where(d => Path.GetFileName(d).StartsWith(major + ".", StringComparison.Ordinal))
                .OrderByDescending(d => Version.TryParse(Path.GetFileName(d).Split('-')[0], out var v) ? v : new Version(0, 0))
                .FirstOrDefault();
        }
        // Reference packs come first: each root's packs/<framework>.Ref, then the lowercased
        // package folder in the user's NuGet cache; the first subfolder under the pack's ref
        // folder is returned.
        var nuget = roots.Select(r => Path.Combine(r!, "packs", framework + ".Ref")).ToList();
        nuget.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages", (framework + ".Ref").ToLowerInvariant()));
        foreach (var parent in nuget)
        {
            try {
                var pack = Newest(parent);
                var dir = pack is not null && Directory.Exists(Path.Combine(pack, "ref"))
                    ? Directory.GetDirectories(Path.Combine(pack, "ref")).FirstOrDefault() : null;
                if (dir is not null) return dir;
            }
            catch { }
        }
        // Without a reference pack, the newest matching runtime folder under shared/<framework> is
        // used.
        foreach (var r in roots)
        {
            try { var d = Newest(Path.Combine(r!, "shared", framework)); if (d is not null) return d; }
            catch { }
        }
        // Null is ignored by AddDirectory, so that framework contributes no files.
        return null;
    }

    /// <summary>
    /// A file counts as managed only when it opens as a PE image that has metadata; unreadable or
    /// native files give false.
    /// </summary>
    private static bool IsManaged(string file)
    {
        try {
            using var pe = new PEReader(File.OpenRead(file));
            return pe.HasMetadata;
        }
        catch { return false; }
    }

    // VB-nezethez: kulon CSharpDecompiler (lusta), ugyanazzal a resolverrel;
    // a C# kimenetet a VbConverter alakitja VB-re Roslyn-referenciakkal.
    private CSharpDecompiler? vbSource;       // lazy, cs-tel azonos resolverrel, mas nyelvi verzioval
    /// <summary>
    /// Roslyn references for VB conversion, built once by VbReferences under gate.
    /// </summary>
    private List<Microsoft.CodeAnalysis.PortableExecutableReference>? vbRefs;
    private readonly Dictionary<uint, string> vbCache = new();   // VB-fordítás tokenenként (lassú: Roslyn parse+emit)

    public DecompilerService(string path, byte[] bytes)
    {
        // PrefetchEntireImage reads the whole image up front from a non-writable stream over the
        // caller's array.
        pe = new PEFile(path, new PEReader(new MemoryStream(bytes, writable: false),
            PEStreamOptions.PrefetchEntireImage));
        // When no target framework is detected, a metadata version such as "v4.0.30319" maps to
        // ".NETFramework,Version=v4.0", "v2…" maps to v2.0, and anything else stays empty.
        TargetFramework = pe.DetectTargetFrameworkId() ?? "";
        if (TargetFramework.Length == 0)
        {
            // .NET Framework alapból nem ír targetframework jelleget; a metaverzióból tippelünk.
            var mv = pe.Metadata.MetadataVersion ?? "";
            TargetFramework = mv.StartsWith("v2") ? ".NETFramework,Version=v2.0"
                : mv.StartsWith("v4") ? ".NETFramework,Version=v4.0" : "";
        }
        // throwOnError false lets unresolved references fail quietly; the framework id steers
        // which runtime folders the resolver prefers.
        resolver = new UniversalAssemblyResolver(path, throwOnError: false, TargetFramework);
        // For .NETCoreApp and .NETStandard targets, the Windows .NET Framework folders are not
        // added as search paths.
        foreach (var d in FrameworkDirectories(TargetFramework.StartsWith(".NETCoreApp", StringComparison.Ordinal)
                                               || TargetFramework.StartsWith(".NETStandard", StringComparison.Ordinal)))
            resolver.AddSearchDirectory(d);

        // ThrowOnAssemblyResolveErrors = false: ha egy referenciát mégsem talál meg, nem omlik össze a UI.
        // RemoveDeadCode / RemoveDeadStores: szandekosan kikapcsolva.
        var settings = new DecompilerSettings(LanguageVersion.Latest)
        {
            ThrowOnAssemblyResolveErrors = false,
            ShowXmlDocumentation = false,
            RemoveDeadCode = false,
            RemoveDeadStores = false,
        };
        cs = new CSharpDecompiler(pe, resolver, settings);
        this.settings = settings;
        this.bytes = bytes;
    }

    public string CSharp(uint token)
    {
        // The raw token, for example 0x06000001, becomes a handle whose kind comes from the table
        // byte (here MethodDefinition, row 1).
        var h = MetadataTokens.EntityHandle((int)token);
        lock (gate) return cs.DecompileAsString(h);
    }

    /// <summary>Szintaxis-kiemeles: a dekompilalt C#-ot token-folyamkent a CodeOutput-ba irja
    /// (opcionalis fejleccel), hogy a nezetben kulcsszo/tipus/szoveg/komment/szam mas szinnel jelenjen meg.</summary>
    public RenderedCode CSharpRich(uint token, string? header)
    {
        var h = MetadataTokens.EntityHandle((int)token);
        var output = new CodeOutput(pe);
        if (!string.IsNullOrEmpty(header))
            output.Write(header!);
        lock (gate)
        {
            // The tree must be changed by the parentheses visitor before the output visitor walks
            // it; otherwise the inserted parentheses never reach the text.
            var st = cs.Decompile(h);
            // Zarojelek beszurasa az olvashatosag kedveert.
            st.AcceptVisitor(new InsertParenthesesVisitor { InsertParenthesesForReadability = true });
            // a settings-szel dolgozo writer a CodeOutput-ba irja a tokeneket
            var writer = new TextTokenWriter(output, settings);
            st.AcceptVisitor(new CSharpOutputVisitor(writer, settings.CSharpFormattingOptions));
        }
        // Result is collected outside the lock because output is local to this call.
        return output.Result();
    }

    /// <summary>IL dekompilalas szintaxis-kiemelessel: a ReflectionDisassembler-t a CodeOutput-ra irja,
    /// igy a kulcsszavak/opkodok/metaadat-tokenek/szamok/megjegyzesek a nezetben szinesek.</summary>
    public RenderedCode ILRich(uint token, CancellationToken ct)
    {
        var h = MetadataTokens.EntityHandle((int)token);
        var output = new CodeOutput(pe);
        // Uses the same disassembler options as IL(), but writes into the highlighting output;
        // cancellation goes to the disassembler.
        var dis = new ReflectionDisassembler(output, ct) { DetectControlStructure = true, ShowSequencePoints = false, ShowMetadataTokens = true };
        lock (gate)
        {
            switch (h.Kind)
            {
                case HandleKind.MethodDefinition: dis.DisassembleMethod(pe, (MethodDefinitionHandle)h); break;
                case HandleKind.TypeDefinition: dis.DisassembleType(pe, (TypeDefinitionHandle)h); break;
                case HandleKind.FieldDefinition: dis.DisassembleField(pe, (FieldDefinitionHandle)h); break;
                case HandleKind.PropertyDefinition: dis.DisassembleProperty(pe, (PropertyDefinitionHandle)h); break;
                case HandleKind.EventDefinition: dis.DisassembleEvent(pe, (EventDefinitionHandle)h); break;
                // Handles of other kinds, such as references, yield a single comment line instead
                // of an exception.
                default: output.Write("// no IL for this item"); break;
            }
        }
        return output.Result();
    }

    /// <summary>Visual Basic nezet: a C# 7.3 szintu dekompilalt kodot a VbConverter alakitja VB-re
    /// a Roslyn-referenciakkal; az eredmeny tokenenkent gyorsitotarazva.</summary>
    public string VisualBasic(uint token, CancellationToken ct)
    {
        lock (vbCache) { if (vbCache.TryGetValue(token, out var cached)) return cached; }
        var h = MetadataTokens.EntityHandle((int)token);
        string csharp;
        lock (gate)
        {
            if (vbSource is null)
            {
                var vbSettings = settings.Clone();
                vbSettings.SetLanguageVersion(LanguageVersion.CSharp7_3);
                vbSource = new CSharpDecompiler(pe, resolver, vbSettings);
            }
            csharp = vbSource.DecompileAsString(h);    // IL -> C#
        }
        ct.ThrowIfCancellationRequested();  // lehessen megszakítani mielőtt a lassú Roslyn elindul
        var vb = VbConverter.Convert(csharp, h.Kind != HandleKind.TypeDefinition, VbReferences(), ct);   // teljes C#->VB
        // Two concurrent requests for the same token can both convert; the later write simply
        // replaces the earlier entry.
        lock (vbCache) vbCache[token] = vb;
        return vb;
    }

    /// <summary>A Roslyn-referenciak egyszer epulnek fel: a dekompilalando assembly bajtjaibol
    /// es a ReferenceFiles() altal talalt fajlokbol.</summary>
    private List<Microsoft.CodeAnalysis.PortableExecutableReference> VbReferences()
    {
        lock (gate)
        {
            // After the first successful build, every later call returns the same list.
            if (vbRefs is not null) return vbRefs;
            var refs = new List<Microsoft.CodeAnalysis.PortableExecutableReference>();
            // The inspected assembly comes first, built from its in-memory bytes; any image or
            // file Roslyn cannot load is skipped silently.
            try { refs.Add(Microsoft.CodeAnalysis.MetadataReference.CreateFromImage(bytes)); } catch { }
            foreach (var rf in ReferenceFiles())
                try { refs.Add(Microsoft.CodeAnalysis.MetadataReference.CreateFromFile(rf)); } catch { }
            return vbRefs = refs;
        }
    }

    public string CSharpType(string reflectionName)
    {
        // Expects a reflection-style full type name, which FullTypeName parses.
        lock (gate) return cs.DecompileTypeAsString(new FullTypeName(reflectionName));
    }

    public string AssemblyAttributes()
    {
        lock (gate) return cs.DecompileModuleAndAssemblyAttributesToString();
    }

    public string IL(uint token, CancellationToken ct)
    {
        var h = MetadataTokens.EntityHandle((int)token);
        // Same disassembly as ILRich, collected as plain text.
        var output = new PlainTextOutput();
        var dis = new ReflectionDisassembler(output, ct) { DetectControlStructure = true, ShowSequencePoints = false, ShowMetadataTokens = true };
        lock (gate)
        {
            switch (h.Kind)
            {
                case HandleKind.MethodDefinition: dis.DisassembleMethod(pe, (MethodDefinitionHandle)h); break;
                case HandleKind.TypeDefinition: dis.DisassembleType(pe, (TypeDefinitionHandle)h); break;
                case HandleKind.FieldDefinition: dis.DisassembleField(pe, (FieldDefinitionHandle)h); break;
                case HandleKind.PropertyDefinition: dis.DisassembleProperty(pe, (PropertyDefinitionHandle)h); break;
                case HandleKind.EventDefinition: dis.DisassembleEvent(pe, (EventDefinitionHandle)h); break;
                // Returns directly, so the empty text output is never used.
                default: return "// no IL for this item";
            }
        }
        return output.ToString();
    }

    /// <summary>WPF/WinForms/System.* referencia-assemblyk tipikus helyei, a resolver keresesi mappainak.
    /// A nem letezo mappakat kihagyjuk.</summary>
    private static IEnumerable<string> FrameworkDirectories(bool core)
    {
        var list = new List<string>();
        string windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // For Framework targets, version folders under Framework64 and then Framework are added,
        // each in descending name order and each followed by its WPF subfolder when present.
        foreach (var sub in core ? Array.Empty<string>() : new[] { "Framework64", "Framework" })
        {
            var root = Path.Combine(windir, "Microsoft.NET", sub);
            if (Directory.Exists(root))
            {
                foreach (var v in Directory.GetDirectories(root, "v*").OrderByDescending(d => d))
                {
                    list.Add(v);
                    // WPF runtime-assembly-k
                    var wpf = Path.Combine(v, "WPF");
                    if (Directory.Exists(wpf)) list.Add(wpf);
                }
            }
        }
        // Both Program Files roots are scanned: Framework reference assemblies only for non-Core
        // targets, and dotnet shared runtime folders for every target.
        foreach (var root in new[] {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) })
        {
            if (string.IsNullOrEmpty(root)) continue;
            // .NET Framework referencia-assemblyk – Core-os assemblynel kihagyjuk,
            // ott csak a .NET Core/5+ mappakat hasznaljuk.
            var vs = Path.Combine(root, "Reference Assemblies", "Microsoft", "Framework");
            if (!core && Directory.Exists(vs))
            {
                var fw = Path.Combine(vs, ".NETFramework");
                if (Directory.Exists(fw)) list.AddRange(Directory.GetDirectories(fw, "v*").OrderByDescending(d => d));
                foreach (var sub in new[] { "v3.5", "v3.0" })
                    if (Directory.Exists(Path.Combine(vs, sub))) list.Add(Path.Combine(vs, sub));
            }
            // .NET (Core/5+) telepitesek: {dotnet-root}\shared\{framework}\x.y.z
            var shared = Path.Combine(root, "dotnet", "shared");
            if (Directory.Exists(shared))
                foreach (var rt in Directory.GetDirectories(shared))
                    list.AddRange(Directory.GetDirectories(rt).OrderByDescending(d => d));
        }
        // Drops repeated folders ignoring case, for example when both Program Files values point
        // to the same path; first occurrences keep their order.
        return list.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    public void Dispose() => pe.Dispose();
}

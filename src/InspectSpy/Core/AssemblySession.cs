using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using dnlib.DotNet;
using InspectSpy.Core.Native;

namespace InspectSpy.Core;

public sealed class AssemblySession : IDisposable
{
    public string Path { get; private init; } = "";
    /// <summary>
    /// Stays null for native sessions because LoadNative never sets it; RenderRich and ExportSource
    /// test IsNative before they use it.
    /// </summary>
    public ModuleDefMD Module { get; private init; } = null!;
    public AnalysisReport Report { get; private init; } = null!;
    public TreeNode Root { get; private init; } = null!;
    public DecompilerService? Decompiler { get; private set; }
    public string? DecompilerError { get; private set; }
    /// <summary>
    /// Maps a metadata token to its tree node and is filled only on the managed path; native
    /// sessions leave it empty and use AddrMap instead.
    /// </summary>
    public Dictionary<uint, TreeNode> Map { get; } = new();
    /// <summary>
    /// Holds every tree node in one flat list and is filled on both load paths.
    /// </summary>
    public List<TreeNode> AllNodes { get; } = new();
    public TimeSpan Elapsed { get; private set; }

    public NativeSession? Native { get; private init; }             // C/C++ : PE طبيعي
    public bool IsNative => Native != null;
    /// <summary>
    /// Address-to-node lookup for native functions; it is null whenever the session is managed.
    /// </summary>
    public Dictionary<ulong, TreeNode>? AddrMap => Native?.FunctionNodes;
    public byte[]? Bytes { get; private set; }      // raw file bytes, kept so the overview can read the PE timestamp

    /// <summary>
    /// Reads the whole file into memory and hands the bytes to the other overload, so later work
    /// never goes back to the disk file.
    /// </summary>
    public static AssemblySession Load(string path, IProgress<string>? progress, ReadMode mode = ReadMode.Auto)
    {
        progress?.Report("reading file");
        return Load(path, System.IO.File.ReadAllBytes(path), progress, mode);
    }

    /// Same as Load but from bytes in memory, for the embedded-PE extractor.
    public static AssemblySession Load(string path, byte[] bytes, IProgress<string>? progress, ReadMode mode = ReadMode.Auto)
    {
        // Bytes is assigned here rather than inside LoadCore, so both managed and native sessions
        // keep the raw image for AssemblyRich's timestamp line.
        var s = LoadCore(path, bytes, progress, mode);
        s.Bytes = bytes;
        return s;
    }

    private static AssemblySession LoadCore(string path, byte[] bytes, IProgress<string>? progress, ReadMode mode)
    {
        var sw = Stopwatch.StartNew();

        PeImage? pe = null;
        try
        {
            // A BadImageFormatException means the bytes are not a PE at all and ends the load. Any
            // other parse exception is swallowed and leaves pe null, so Native mode rejects the
            // file while Auto and DotNet modes still try dnlib below.
            pe = PeImage.Parse(bytes);
        }
        catch (BadImageFormatException ex)
        {
            throw new InvalidOperationException(Lang.L(
                    "هذا مو ملف PE (exe / dll / sys), ",
                    "This is not a PE file (exe / dll / sys), ") + ex.Message);
        }
        catch { }   // parse error, handled further below

        // ── C/C++ read as PE ──────────────────────────────────────────────
        if (mode == ReadMode.Native)
        {
            if (pe == null)
                throw new InvalidOperationException(Lang.L(
                        "ما قدرت أقرأ هيدر الـ PE عشان القراءة كـ C/C++ (Native).",
                        "Couldn't read the PE header to read it as C/C++ (native)."));
            return LoadNative(path, bytes, pe, progress, sw);
        }
        // DotNet mode refuses only when the header parsed and shows no managed metadata; if the
        // header failed to parse, dnlib still gets its chance.
        if (mode == ReadMode.DotNet && pe != null && !pe.IsDotNet)
            throw new InvalidOperationException(Lang.L(
                    "نوع القراءة .NET: هذا الملف C/C++ (Native) وما فيه ميتاداتا .NET, غيّر نوع القراءة إلى تلقائي أو C++ من الإعدادات.",
                    ".NET reading mode: this file is C/C++ (native) and has no .NET metadata, " +
                    "switch the reading mode to Auto or C++ in Settings."));

        // PE but not .NET (C/C++ / native). Parse its headers + imports but refuse to
        // run unpacking or decompilation on native code, that path is completely different.
        if (pe != null && !pe.IsDotNet)
            return LoadNative(path, bytes, pe, progress, sw);

        progress?.Report("parsing .NET metadata");
        ModuleDefMD module;
        try
        {
            // PDB lookup on disk is turned off, so no symbol file beside the path is read and the
            // module comes only from the supplied bytes.
            module = ModuleDefMD.Load(bytes, new ModuleCreationOptions { TryToLoadPdbFromDisk = false });
        }
        catch (BadImageFormatException)
        {
            // Either no valid PE (placeholder file) or native and packed, say which
            // so the user hits the right fix instead of a misleading "C++" one.
            throw new InvalidOperationException(Lang.L(
                    "هذا الملف مو برنامج .NET (ممكن يكون C++ / Native أو مضغوط بـ Packer نيتف مثل UPX/Themida).",
                    "This file isn't a .NET program (it may be C++ / native or packed " +
                    "with a native packer like UPX/Themida)."));
        }

        // Analysis runs before tree building because TreeBuilder takes the finished report as
        // input.
        var report = Analyzer.Run(module, path, bytes, progress);
        progress?.Report("building explorer tree");

        var tokenMap = new Dictionary<uint, TreeNode>();
        var allNodes = new List<TreeNode>();
        // TreeBuilder fills tokenMap and allNodes while it builds. They are copied into the
        // session afterwards because Map and AllNodes are get-only collections created with the
        // object.
        var root = TreeBuilder.Build(module, report, tokenMap, allNodes);
        // The PE header node goes in at index 0 so it is the first child, ahead of everything
        // TreeBuilder produced.
        root.Children.Insert(0, PeInfo.Build(bytes, root));

        var session = new AssemblySession { Path = path, Module = module, Report = report, Root = root };
        foreach (var (k, v) in tokenMap) session.Map[k] = v;
        session.AllNodes.AddRange(allNodes);

        progress?.Report("starting decompiler engine");
        try { session.Decompiler = new DecompilerService(path, bytes); }
        catch (Exception ex) { session.DecompilerError = ex.Message; }

        session.Elapsed = sw.Elapsed;
        return session;
    }

    private static AssemblySession LoadNative(string path, byte[] bytes, PeImage pe, IProgress<string>? progress, Stopwatch sw)
    {
        // Native analysis gets CancellationToken.None, so this path cannot be cancelled from here.
        var nr = NativeAnalyzer.Run(path, bytes, pe, progress, CancellationToken.None);
        progress?.Report("building explorer tree");

        var session = new NativeSession(nr);
        var all = new List<TreeNode>();
        var root = session.BuildTree(all);

        var s = new AssemblySession { Path = path, Report = nr.Report, Root = root, Native = session };
        s.AllNodes.AddRange(all);            // فهرس البحث
        s.Elapsed = sw.Elapsed;
        return s;
    }

    // ════════════════════════════════════════════════════════════════════════
    //                            RENDERING A NODE
    // ════════════════════════════════════════════════════════════════════════

    /// Native: mode 0 is pseudo-C, 1 the listing and 2 hex. Managed: mode 1 is IL.
    public string Render(TreeNode n, int mode, CancellationToken ct)
    { return IsNative ? Native!.Render(n, mode, ct) : Render(n, mode == 1, ct); }

    public string Render(TreeNode n, bool il, CancellationToken ct)
    {
        switch (n.Kind)
        {
            case NodeKind.Assembly:
                return AssemblyOverview();

            case NodeKind.Namespace:
                return NamespaceOverview(n);

            case NodeKind.ReferenceFolder:
                return "// " + n.Name + $"  ({n.Children.Count})\n\n" +
                       string.Join("\n", n.Children.Select(c => "//   " + c.Name));

            case NodeKind.Reference:
                return "// " + n.FullName;

            case NodeKind.Folder:
                return "// " + n.Name + "\n\n" +
                       string.Join("\n", n.Children.Select(c => "//   " + c.Name));

            case NodeKind.Section when n.Payload is PeStruct ps:
                return ps.Render();

            case NodeKind.ResourceFolder:
                return "// embedded resources\n\n" +
                       string.Join("\n", Report.Resources.Select(r =>
                           $"//   {r.Name,-60} {r.SizeText,10}   {r.Kind,-16} entropy {r.EntropyText}   {r.Note}"));

            case NodeKind.Resource:
                return ResourceView((ResourceEntry)n.Payload!);
        }

        if (Decompiler == null)
            return "// decompiler unavailable: " + DecompilerError;

        ct.ThrowIfCancellationRequested();

        try
        {
            // CSharp takes no token argument, so once started only the IL call can be cancelled.
            return il ? Decompiler.IL(n.Token, ct) : Decompiler.CSharp(n.Token);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Some methods (obfuscated, extreme control flow, generator state machines...)
            // make the decompiler throw  show the error instead of emptiness, and fall back
            // to the IL which always works.
            if (il)
                return "// IL disassembly failed: " + ex.Message;

            // If C# failed, try showing the IL with the error on top
            string ilText;
            // If the IL also fails, the body is empty, so the user still sees the C# error text
            // instead of a second exception.
            try { ilText = Decompiler.IL(n.Token, ct); } catch { ilText = ""; }
            // Each line of the exception message gets the comment prefix, so "a\nb" becomes "//
            // a" and "//   b" and the whole block stays a comment.
            return "// C# decompilation failed (likely obfuscated / control-flow mangled):\n" +
                   "//   " + ex.Message.Replace("\n", "\n//   ") + "\n" +
                   "// showing IL instead ↓\n\n" + ilText;
        }
    }

    /// [RVA] [File Offset] [Token] [RID], hovering any line shows a tooltip.
    public RenderedCode RenderRich(TreeNode n, int mode, CancellationToken ct)
    {
        // The PE explorer overview: highlight the entry point in it too, so following
        // the entry-point link lands on it.
        if (n.Kind == NodeKind.Assembly && !IsNative)
            return AssemblyRich(mode == 3 ? "'" : "//", Render(n, mode, ct));

        // A reference node with a token: find the usages of it in this assembly.
        if (!IsNative && n.Kind == NodeKind.Reference && n.Token != 0)
            return UsageFinder.Render(Module, n.Token, ct);

        if (IsNative || Decompiler == null || n.Token == 0)
            return RenderedCode.Plain(Render(n, mode, ct));
        ct.ThrowIfCancellationRequested();
        try
        {
            // Mode 1 is IL. Mode 3 is Visual Basic, with an apostrophe comment prefix and no
            // clickable references. Any other mode is C#, with the token header passed in for the
            // rich renderer to place.
            if (mode == 1) return Decompiler.ILRich(n.Token, ct);
            if (mode == 3) return RenderedCode.Plain(Header(n.Token, "'") + Decompiler.VisualBasic(n.Token, ct));
            return Decompiler.CSharpRich(n.Token, Header(n.Token, "//"));
        }
        catch (OperationCanceledException) { throw; }
        catch (System.Exception ex)
        {
            if (mode == 1) return RenderedCode.Plain("// IL disassembly failed: " + ex.Message);

            // Obfuscated methods (extreme control flow, generator state machines,
            // async) often crash the decompiler  show why, then fall back to the IL
            // which always works. The IL header row is span-relative, so it has to be
            // shifted past the message line we prepend here.
            RenderedCode il;
            try { il = Decompiler.ILRich(n.Token, ct); } catch { il = RenderedCode.Plain(""); }

            // The comment prefix follows the output language: an apostrophe for Visual Basic, //
            // otherwise.
            string c = mode == 3 ? "'" : "//";
            string pre = c + " " + Lang.L(
                    "فشل فك الكود (غالبًا مشفّر / Control-flow مخربط):",
                    "decompilation failed (likely obfuscated / control-flow mangled):") + "\n" +
                c + "   " + ex.Message.Replace("\n", "\n" + c + "   ") + "\n" +
                c + " " + Lang.L("هذا الـ IL بداله:", "showing IL instead:") + "\n\n";

            // Refs and folds from the IL are offsets into il.Text, so each one is shifted by
            // pre.Length. With a 120-character prefix, a reference at 10 moves to 130; without the
            // shift, links and folds would land inside the error message.
            var outc = new RenderedCode { Text = pre + il.Text };
            foreach (var r in il.Refs)
                outc.Refs.Add(new CodeRef
                {
                    Start = r.Start + pre.Length, Length = r.Length, Token = r.Token,
                    Key = r.Key, Display = r.Display, IsDefinition = r.IsDefinition, IsLocal = r.IsLocal,
                });
            foreach (var (fs, fe) in il.Folds)
                outc.Folds.Add((fs + pre.Length, fe + pre.Length));
            return outc;
        }
    }

    /// The PE overview page, with the entry point as a navigable link.
    private RenderedCode AssemblyRich(string c, string rest)
    {
        // Builds the overview page from its own header lines, then appends rest, the plain
        // overview text, after a blank line.
        var rc = new RenderedCode();
        var sb = new StringBuilder();

        sb.Append(c).Append(' ').Append(Path).Append('\n');
        // Uses the module name when the module has no assembly manifest.
        sb.Append(c).Append(' ').Append(Module.Assembly?.FullName ?? Module.Name.String).Append("\n\n");

        // Entry point as a link when there is one.
        var ep = Module.EntryPoint;
        sb.Append(c).Append(" Entry point: ");
        if (ep != null)
        {
            var t = NameUtil.Clean(ep.DeclaringType?.FullName + "." + ep.Name);
            // Start is read from sb.Length before the name is appended, and nothing is later put
            // ahead of sb, so it is the exact offset of the name in rc.Text. The key is "t:" plus
            // the 8-digit hex token, so 0x06000001 gives "t:06000001".
            rc.Refs.Add(new CodeRef
            {
                Start = sb.Length, Length = t.Length, Token = ep.MDToken.Raw,
                Key = "t:" + ep.MDToken.Raw.ToString("X8"), Display = t,
            });
            sb.Append(t);
        }
        else sb.Append("-");
        sb.Append('\n');

        // Timestamp straight from the file header.
        if (Bytes != null)
            sb.Append(c).Append(" Timestamp: ").Append(PeInfo.Timestamp(Bytes)).Append('\n');

        sb.Append('\n').Append(rest);

        rc.Text = sb.ToString();
        return rc;
    }

    /// "Type name, Token, RID, RVA, File Offset", written in whatever the comment char is.
    public string Header(uint token, string c)
    {
        IMemberDef d;
        // A resolve failure, or a token that is not a member definition, gives an empty string, so
        // callers can prepend the result without checking it.
        try { d = Module.ResolveToken(token) as IMemberDef; } catch { return ""; }
        if (d == null) return "";

        var sb = new StringBuilder();
        // For a type, the header names the type itself; for any other member it names the
        // declaring type.
        string fqn = (d is TypeDef td ? td.FullName : d.DeclaringType?.FullName) ?? "";
        sb.Append(c).Append(' ').Append(NameUtil.Clean(fqn)).Append('\n');
        // The RID is the low 24 bits of the token: 0x06000012 gives RID 18.
        sb.Append(c).Append($" Token: 0x{token:X8} RID: {token & 0xFFFFFF}");

        if (d is MethodDef m && m.RVA != 0)
        {
            sb.Append($" RVA: 0x{(uint)m.RVA:X8}");
            // The file offset is added only for methods. If the RVA cannot be mapped to a file
            // offset, that part is dropped and the rest of the header stays.
            try { sb.Append($" File Offset: 0x{(uint)Module.Metadata.PEImage.ToFileOffset(m.RVA):X8}"); } catch { }
        }
        else if (d is FieldDef f && f.RVA != 0)
            sb.Append($" RVA: 0x{(uint)f.RVA:X8}");

        sb.Append('\n');
        return sb.ToString();
    }

    private string AssemblyOverview()
    {
        var r = Report;
        var sb = new StringBuilder();
        sb.AppendLine("// ─────────────────────────────────────────────────────────────");
        sb.AppendLine("//  INSPECT-SPY  ·  " + r.FileName);
        sb.AppendLine("// ─────────────────────────────────────────────────────────────");
        foreach (var (k, v) in r.Identity)
            sb.AppendLine($"//  {k,-10} {v}");
        sb.AppendLine("//  SHA1       " + r.Sha1);
        sb.AppendLine("//");
        if (TreeNode.ShowFlags)   // Settings → "local-detection flags": users who don't want InspectSpy's own flags leave this off
        {
            sb.AppendLine($"//  VERDICT    {r.Verdict}  ·  score {r.Score}/100");
            foreach (var c in r.Behaviors)
                sb.AppendLine($"//    [{c.SeverityText}] {c.Title}");
        }
        // Protections are listed whatever ShowFlags says; only the verdict, score and behaviour
        // list depend on it.
        foreach (var p in r.Protections)
            sb.AppendLine($"//    protection: {p.Name}, {p.Evidence}");
        sb.AppendLine("// ─────────────────────────────────────────────────────────────");
        sb.AppendLine();

        // If AssemblyAttributes throws, its message goes into the page instead of aborting the
        // overview.
        if (Decompiler != null)
        {
            // Clean, recognisable attribute list (just the ones worth calling out).
            try { sb.AppendLine(Decompiler.AssemblyAttributes()); }
            catch (Exception ex) { sb.AppendLine("// attributes: " + ex.Message); }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Writes each child of the namespace node as an empty declaration; any kind other than
    /// interface, struct, enum or delegate is written as class.
    /// </summary>
    private static string NamespaceOverview(TreeNode n)
    {
        var sb = new StringBuilder();
        sb.AppendLine("namespace " + n.Name);
        sb.AppendLine("{");
        foreach (var c in n.Children)
        {
            string kind = c.Kind switch
            {
                NodeKind.Interface => "interface",
                NodeKind.Struct => "struct",
                NodeKind.Enum => "enum",
                NodeKind.Delegate => "delegate",
                _ => "class",
            };
            // Flag is nullable, and a null flag compares false with Medium, so .Value is read only
            // when a flag exists. Medium and above get a trailing marker; a High flag, for
            // example, shows HIGH.
            string flag = c.Flag >= Severity.Medium ? "    // ⚑ " + c.Flag.Value.ToString().ToUpperInvariant() : "";
            sb.AppendLine($"    {kind} {c.Name} {{ }}{flag}");
        }
        sb.AppendLine("}");
        return sb.ToString();
    }
    /// <summary>
    /// Starts with a header giving size, kind and entropy, then chooses the body by content rather
    /// than by declared type. Image and PE data get a hint line and then fall through to the hex
    /// dump; only text returns early with the decoded content.
    /// </summary>
    internal static string ResourceView(ResourceEntry r)
    {
        var sb = new StringBuilder();
        sb.AppendLine("// resource  " + r.Name);
        sb.AppendLine($"// size      {r.SizeText}   kind {r.Kind}   entropy {r.EntropyText}");
        if (r.Note.Length > 0) sb.AppendLine("// note      " + r.Note);
        sb.AppendLine();

        // Without data, only the header is shown.
        if (r.Data == null) return sb.ToString();

        // Actual image magic  don't trust the resource's declared type.
        if (LooksLikeImage(r.Data))
        {
            sb.AppendLine("// image, preview shown below the editor toolbar; right-click → Save resource to extract it\n");
        }
        else if (IsPe(r.Data))
        {
            // Embedded assembly: a multi-file app stores its dependencies
            // as resources. Don't dump MZ bytes, open it.
            sb.AppendLine("// " + Lang.L(
                    "برنامج (EXE/DLL) داخل الريسورس: دبل كلك أو كلك يمين ← «افتحه كبرنامج» عشان تتصفح كوده.",
                    "program (EXE/DLL) inside the resource: double-click or right-click → \"Open as assembly\" to browse its code.") + "\n");
        }
        else if (LooksLikeText(r.Data, out var txt))
        {
            sb.AppendLine("// text content ↓  (right-click the resource → Save / Replace)\n");
            // Text longer than 256 * 1024 = 262,144 characters is cut at that length and ends with
            // a truncation marker.
            sb.Append(txt.Length > 256 * 1024 ? txt[..(256 * 1024)] + "\n\n// … truncated" : txt);
            return sb.ToString();
        }

        // The dump covers at most the first 4096 bytes, 16 per row, so at most 256 rows. A 40-byte
        // resource gives 3 rows, and the last one holds 8 bytes.
        int show = Math.Min(r.Data.Length, 4096);
        for (int off = 0; off < show; off += 16)
        {
            sb.Append(off.ToString("X8")).Append("  ");
            var ascii = new StringBuilder();
            for (int k = 0; k < 16; k++)
            {
                // Positions past the end are padded with three spaces (four at the group gap), so
                // the ASCII column of a short last row lines up with full rows.
                if (off + k < show)
                {
                    byte b = r.Data[off + k];
                    // An extra space after the eighth byte splits each row into two groups of
                    // eight.
                    sb.Append(b.ToString("X2")).Append(k == 7 ? "  " : " ");
                    // Only printable ASCII from 32 to 126 is shown as itself; every other byte
                    // shows as a dot.
                    ascii.Append(b is >= 32 and < 127 ? (char)b : '.');
                }
                else sb.Append(k == 7 ? "    " : "   ");
            }
            sb.Append(" |").Append(ascii).AppendLine("|");
        }
        // The remainder is only counted here, never dumped.
        if (r.Data.Length > show)
            sb.AppendLine($"\n// … {r.Data.Length - show:N0} more bytes (use EXPORT SOURCE to dump all resources)");

        return sb.ToString();
    }

    /// PE or not: a real PE file carries the DOS 'MZ' stub, then points to 'PE\0\0'.
    public static bool IsPe(byte[] d)
    {
        // Needs at least the 64-byte DOS header before reading the 4-byte e_lfanew field at 0x3C,
        // which holds the offset of the PE signature.
        if (d == null || d.Length < 64 || d[0] != (byte)'M' || d[1] != (byte)'Z') return false;
        int lfanew = BitConverter.ToInt32(d, 0x3C);
        // lfanew + 4 < d.Length keeps the signature reads in range; only the 'P' and 'E' bytes are
        // compared.
        return lfanew > 0 && lfanew + 4 < d.Length && d[lfanew] == 'P' && d[lfanew + 1] == 'E';
    }

    public static bool LooksLikeImage(byte[] d)       // public so the workspace panel's preview uses the same check
    {
        // Checks leading magic bytes only, with 8 bytes as the minimum. For BMP, the data must be
        // longer than 26 bytes, and the size field at offset 2 may exceed the actual length by at
        // most 16.
        if (d == null || d.Length < 8) return false;
        if (d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47) return true;   // PNG
        if (d[0] == 0xFF && d[1] == 0xD8) return true;                                   // JPEG
        if (d[0] == 'G' && d[1] == 'I' && d[2] == 'F') return true;                      // GIF
        if (d[0] == 'B' && d[1] == 'M' && d.Length > 26 &&
            BitConverter.ToInt32(d, 2) <= d.Length + 16) return true;                    // BMP
        if (d[0] == 0x00 && d[1] == 0x00 && d[2] == 0x01 && d[3] == 0x00) return true;   // ICO
        return false;
    }

    private static bool LooksLikeText(byte[] d, out string text)
    {
        text = null!;
        // Empty data is never treated as text.
        if (d.Length == 0) return false;
        // A UTF-8 byte-order mark is skipped for both the scan and the decoding.
        int off = d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF ? 3 : 0;
        // Only the first 8192 bytes are scanned, so a NUL byte later in the data does not reject
        // it.
        int n = Math.Min(d.Length, 8192);
        int control = 0;
        for (int i = off; i < n; i++)
        {
            byte b = d[i];
            if (b == 0) return false;
            // Control bytes are those below 32 except 9 to 13 (tab, line feed, vertical tab, form
            // feed, carriage return).
            if (b < 9 || (b > 13 && b < 32)) control++;
        }
        // More than 2% control bytes rejects the data. With 8192 scanned bytes the limit is 8192 /
        // 50 = 163, so 164 control bytes fail.
        if (control > n / 50) return false;
        // Strict UTF-8 decoding throws on invalid sequences, and the Latin1 fallback maps every
        // byte to a character. So once the scan passes, the method always returns true.
        try { text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(d, off, d.Length - off); }
        catch { text = System.Text.Encoding.Latin1.GetString(d, off, d.Length - off); }
        return true;
    }

    // ════════════════════════════════════════════════════════════════════════
    //                             EXPORT SOURCE
    // ════════════════════════════════════════════════════════════════════════

    public int ExportSource(string dir, IProgress<string>? progress, CancellationToken ct)
    {
        // Native sessions export through NativeSession, and its count is returned unchanged.
        if (IsNative)
            return Native!.Export(dir, progress, ct);      // C/C++ → style.c + report

        if (Decompiler == null) throw new InvalidOperationException("decompiler unavailable: " + DecompilerError);

        // The project folder takes the assembly name, or the file name without extension when the
        // report has none, passed through SafeFileName.
        var asmName = NameUtil.SafeFileName(
            Report.AssemblyName.Length > 0 ? Report.AssemblyName : System.IO.Path.GetFileNameWithoutExtension(Path));
        var projDir = System.IO.Path.Combine(dir, asmName);
        System.IO.Directory.CreateDirectory(projDir);

        var types = Module.Types.Where(t => !t.IsGlobalModuleType).ToList();
        int done = 0, failed = 0;
        // Paths are compared case-insensitively, so types named Foo and foo in one namespace do
        // not write to the same file.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var t in types)
        {
            ct.ThrowIfCancellationRequested();
            done++;
            // Progress is reported on every tenth type.
            if (done % 10 == 0) progress?.Report($"decompiling {done:N0}/{types.Count:N0}");

            var ns = Analyzer.Str(t.Namespace);
            var folder = projDir;
            // Each namespace segment becomes a nested folder: A.B.C writes to projDir\A\B\C, and
            // an empty namespace writes into projDir itself.
            foreach (var part in ns.Split('.', StringSplitOptions.RemoveEmptyEntries))
                folder = System.IO.Path.Combine(folder, NameUtil.SafeFileName(part));
            System.IO.Directory.CreateDirectory(folder);

            var fileBase = NameUtil.SafeFileName(Analyzer.Str(t.Name));
            var path = System.IO.Path.Combine(folder, fileBase + ".cs");
            // A second type that maps to an already used path gets its token appended, for example
            // Foo_02000005.cs.
            if (!used.Add(path)) path = System.IO.Path.Combine(folder, $"{fileBase}_{t.MDToken.Raw:X8}.cs");

            string src;
            // A type whose C# output throws still gets a file holding the error as comments, and
            // it is counted as failed.
            try { src = Decompiler.CSharpType(t.ReflectionFullName); }
            catch (Exception ex) { failed++; src = $"// InspectSpy: failed to decompile {t.FullName}\n// {ex.Message}\n"; }

            System.IO.File.WriteAllText(path, src, System.Text.Encoding.UTF8);
        }

        progress?.Report("writing project + assembly info");
        var propDir = System.IO.Path.Combine(projDir, "Properties");
        System.IO.Directory.CreateDirectory(propDir);
        // AssemblyInfo.cs carries the assembly attributes, and the csproj sets
        // GenerateAssemblyInfo and GenerateTargetFrameworkAttribute to false so the SDK does not
        // add the same attributes again. RefSafetyRules is left out, as the compiler refuses it in
        // source and adds it itself. If this call throws, the project simply has no such file.
        try { System.IO.File.WriteAllLines(System.IO.Path.Combine(propDir, "AssemblyInfo.cs"), Decompiler.AssemblyAttributes().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => !l.StartsWith("[module: RefSafetyRules(")), System.Text.Encoding.UTF8); }
        catch { }

        // csproj
        var tfm = Report.TargetFramework.Contains(".NETFramework", StringComparison.OrdinalIgnoreCase) ||
                  Report.RuntimeVersion.StartsWith("v2") || Report.RuntimeVersion.StartsWith("v4") && Report.TargetFramework.Length == 0
                    ? "net48" : "net8.0-windows";
        // The target framework above is net48 when the report names .NETFramework, when the
        // runtime version starts with v2, or when it starts with v4 and no target framework is
        // known (&& binds before ||); otherwise it is net8.0-windows. The output type maps Dll to
        // Library, Console to Exe and anything else to WinExe.
        var outputType = Report.ModuleKind == "Dll" ? "Library" : Report.ModuleKind == "Console" ? "Exe" : "WinExe";
        // AllowUnsafeBlocks lets pointer code in the output compile, and Nullable is disabled so
        // the generated code raises no nullable warnings.
        var csproj =
$@"<Project Sdk=""Microsoft.NET.Sdk"">
  <!-- generated by InspectSpy from {Report.FileName} ({Report.TargetFramework}) -->
  <PropertyGroup>
    <OutputType>{outputType}</OutputType>
    <TargetFramework>{tfm}</TargetFramework>
    <AssemblyName>{asmName}</AssemblyName>
    <AllowUnsafeBlocks>true</AllowUnsafeBlocks>
    <GenerateAssemblyInfo>false</GenerateAssemblyInfo>
    <GenerateTargetFrameworkAttribute>false</GenerateTargetFrameworkAttribute>
    <LangVersion>latest</LangVersion>
    <Nullable>disable</Nullable>
  </PropertyGroup>
</Project>";
        System.IO.File.WriteAllText(System.IO.Path.Combine(projDir, asmName + ".csproj"), csproj, System.Text.Encoding.UTF8);

        // Only resources with data are written, as raw bytes into _resources, with names passed
        // through SafeFileName.
        if (Report.Resources.Any(r => r.Data != null))
        {
            var resDir = System.IO.Path.Combine(projDir, "_resources");
            System.IO.Directory.CreateDirectory(resDir);
            foreach (var r in Report.Resources.Where(r => r.Data != null))
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(resDir, NameUtil.SafeFileName(r.Name)), r.Data!);
        }

        System.IO.File.WriteAllText(System.IO.Path.Combine(projDir, "INSPECT-SPY_REPORT.md"), ReportWriter.Markdown(Report), System.Text.Encoding.UTF8);

        progress?.Report($"done · {types.Count - failed:N0} files" + (failed > 0 ? $" · {failed} failed" : ""));
        // Returns the number of types whose C# output succeeded, which is smaller than the number
        // of .cs files written whenever a failure file was produced.
        return types.Count - failed;
    }

    public void Dispose()
    {
        Decompiler?.Dispose();
        Module?.Dispose();
    }
}

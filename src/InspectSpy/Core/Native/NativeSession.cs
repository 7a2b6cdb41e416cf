/*
 * Builds the browsable analysis tree for a loaded native binary, renders text for whichever node
 * is selected, and exports everything to a folder. BuildTree must run first: it fills
 * FunctionNodes, which the shortlist, export entries and Render's redirection depend on. Render
 * dispatches on node kind and reads the Payload each builder attached, such as an NFunction,
 * PeImport, PeSection or PyEntry. Export works straight from the NativeResult and not from the
 * tree, writing pseudo-C, listings, text dumps, carried files and the markdown report.
 */
using System.Text;
using Iced.Intel;

namespace InspectSpy.Core.Native;

/// <summary>
/// The interactive model behind a native load: a tree of binaries, functions and artifacts,
/// and a renderer that produces the text shown when a node is clicked (C, listing, hex, …).
/// <para>
/// Rendering is done on demand off the UI thread, because lifting one busy function is the slow part.
/// </para>
/// </summary>
public sealed class NativeSession
{
    /// <summary>
    /// Loaded analysis output; Program and Pe below are shortcuts into it, so every view reads the
    /// same objects.
    /// </summary>
    public NativeResult Result { get; }
    public NativeProgram Program => Result.Program;
    public PeImage Pe => Result.Pe;

    /// <summary>Function start → its tree node, for cross-linking exports and references.</summary>
    public Dictionary<ulong, TreeNode> FunctionNodes { get; } = new();

    /// <summary>
    /// Holds the result as given; nothing is built until BuildTree is called.
    /// </summary>
    public NativeSession(NativeResult r) => Result = r;

    /// <summary>Root node plus the full flat node index (used by search).</summary>
    public TreeNode BuildTree(List<TreeNode> all)
    {
        // The root starts expanded and its Flag is set last, from the highest flag among its
        // top-level folders.
        var report = Result.Report;
        var root = new TreeNode
        {
            Name    = $"{report.FileName}  {Pe.MachineName} native",
            FullName = report.FileName,
            Kind    = NodeKind.Assembly,
            IsExpanded = true,
        };

        // Attaches the new folder to its parent at once, so the root's folder order follows the
        // call order below: embedded, Python, suspicious, functions, imports, exports, sections,
        // resources.
        static TreeNode Folder(TreeNode parent, string name)
        {
            var n = new TreeNode { Name = name, FullName = name, Kind = NodeKind.Folder, Parent = parent };
            parent.Children.Add(n);
            return n;
        }

        // ── things the binary CARRIES: a managed program, or a pile of script ──
        if (Result.Embedded.Count > 0)
        {
            // Embedded assemblies always get Medium severity, so this folder and the root are
            // flagged whenever one is found.
            var n = Folder(root, $"Embedded .NET  ({Result.Embedded.Count}) , double-click → C#");
            n.IsExpanded = true;
            foreach (var emb in Result.Embedded)
                n.Children.Add(new TreeNode
                {
                    Name = emb.Name, FullName = emb.Name + "  ·  " + emb.Source,
                    Kind = NodeKind.EmbeddedAssembly, Parent = n, Payload = emb, Flag = Severity.Medium,
                });
            // Only embedded nodes are added to the search index here; the folder itself is not.
            all.AddRange(n.Children);
        }

        if (Result.Python is { } py)
        {
            // Python entries are not added to the search index, and only types 'M', 'm' and 's'
            // are listed, at most 400.
            var pn = Folder(root, $"Python (PyInstaller)  ({py.Entries.Count})");
            foreach (var e in py.Entries.Where(e => e.Type is 'M' or 'm' or 's').Take(400))
                pn.Children.Add(new TreeNode
                {
                    Name = e.Name + (e.Type == 's' ? "   ← entry script" : ""), FullName = e.Name,
                    Kind = NodeKind.PyScript, Parent = pn, Payload = e,
                });
        }

        // ── suspicious functions first (the triage shelf) ─────────────────
        var suspicious = Program.Ordered.Where(f => f.Flag >= Severity.Medium)
                                        .OrderByDescending(f => f.Flag).ThenBy(f => f.Start).ToList();
        // Because the list is sorted by descending severity and then by start address, its first
        // element carries the highest flag, which the folder reuses.
        TreeNode? sn = null;
        if (suspicious.Count > 0)
        {
            // Created before the Functions folder so the shortlist sits above it, but filled only
            // after every real node exists.
            sn = Folder(root, $"⚑ Suspicious functions  ({suspicious.Count})");
            sn.IsExpanded = true;
            sn.Flag = suspicious[0].Flag;
        }

        // ── every function ────────────────────────────────────────────────
        var funcs = Folder(root, $"Functions  ({Program.Functions.Count:N0})");
        foreach (var f in Program.Ordered)
        {
            // FunctionNodes must be filled before the shortlist and export passes, which look
            // functions up by start address.
            var n = FuncNode(funcs, f);
            FunctionNodes[f.Start] = n;
            all.Add(n);
        }

        // the same functions again, in the shortlist (sharing the tree nodes would re-parent them)
        if (sn != null)
            foreach (var f in suspicious.Take(500))
                sn.Children.Add(new TreeNode
                {
                    Name = FuncLabel(f), FullName = f.Name + "  @ " + Program.Fmt(f.Start),
                    Kind = NodeKind.Function, Address = f.Start, Parent = sn, Payload = f, Flag = f.Flag,
                    Origin = FunctionNodes[f.Start],
                });

        // ── imports, grouped by DLL ───────────────────────────────────────
        var imp = Folder(root, $"Imports  ({Pe.Imports.Count})");
        // DLL names are lowercased before grouping, so "KERNEL32.dll" and "kernel32.DLL" imports
        // share one node; groups are sorted by that key.
        foreach (var dll in Pe.Imports.GroupBy(i => i.Dll.ToLowerInvariant()).OrderBy(g => g.Key))
        {
            var d = new TreeNode { Name = dll.Key, FullName = dll.Key, Kind = NodeKind.ImportDll, Parent = imp };
            foreach (var i in dll.OrderBy(i => i.Display))
            {
                // Rule matches below Medium leave the import unflagged, so only Medium and above
                // bubble up to the DLL and folder.
                var r = Rules.MatchNative(i.Name);
                var n = new TreeNode
                {
                    Name = i.Display, FullName = dll.Key + "!" + i.Display, Kind = NodeKind.Import,
                    Parent = d, Payload = i, Flag = r is null || r.Severity < Severity.Medium ? null : r.Severity,
                };
                d.Children.Add(n);
                all.Add(n);
            }
            // Max over nullable flags skips nulls and returns null when no import in the DLL is
            // flagged; a group always has at least one child.
            d.Flag = d.Children.Max(c => c.Flag);
            imp.Children.Add(d);
        }

        // ── exports ───────────────────────────────────────────────────────
        if (Pe.Exports.Count > 0)
        {
            var ex = Folder(root, $"Exports  ({Pe.Exports.Count})");
            foreach (var e in Pe.Exports.OrderBy(e => e.Name))
            {
                // An export RVA becomes a VA by adding the image base, e.g. base 0x140000000 and
                // RVA 0x1A20 give 0x140001A20; Origin links the export only when a function starts
                // exactly there.
                ulong va = Pe.ImageBase + e.Rva;
                var n = new TreeNode
                {
                    Name     = (e.Name.Length > 0 ? e.Name : "#" + e.Ordinal) + (e.Forwarder != null ? "  → " + e.Forwarder : ""),
                    FullName = e.Name, Kind = NodeKind.Export, Address = va, Parent = ex,
                    Origin   = FunctionNodes.TryGetValue(va, out var fn) ? fn : null,
                };
                ex.Children.Add(n);
                all.Add(n);
            }
        }

        // ── sections ──────────────────────────────────────────────────────
        var secs = Folder(root, $"Sections  ({Pe.Sections.Count})");
        // Sections are not indexed for search; an executable section with entropy above 7.2 is
        // High, an executable and writable one is Medium, and others are unflagged.
        foreach (var s in Pe.Sections)
            secs.Children.Add(new TreeNode
            {
                Name = $"{s.Name,-9} {s.Flags}  entropy {s.Entropy:0.00}",
                FullName = s.Name, Kind = NodeKind.Section, Parent = secs, Payload = s,
                Flag = s.IsExecutable && s.Entropy > 7.2 ? Severity.High
                     : s.IsExecutable && s.IsWritable   ? Severity.Medium : null,
            });

        // ── resources & carried files ─────────────────────────────────────
        if (Result.Report.Resources.Count > 0)
        {
            // Built detached and attached only after its children and flag are set, so it always
            // lands last among the root's folders.
            var rf = new TreeNode { Name = $"Resources  ({Result.Report.Resources.Count})", FullName = "Resources", Kind = NodeKind.ResourceFolder, Parent = root };
            foreach (var r in Result.Report.Resources)
                rf.Children.Add(new TreeNode { Name = r.Name, FullName = r.Name, Kind = NodeKind.Resource, Parent = rf, Payload = r, Flag = r.Severity >= Severity.Medium ? r.Severity : null });
            rf.Flag = rf.Children.Max(c => c.Flag);
            root.Children.Add(rf);
        }

        // The Functions folder shows the top suspicious severity, the same one the shortlist
        // folder carries.
        funcs.Flag = suspicious.Count > 0 ? suspicious[0].Flag : null;
        imp.Flag   = imp.Children.Max(c => c.Flag);
        // The root always has Functions, Imports and Sections children, so this Max runs over a
        // non-empty list.
        root.Flag  = root.Children.Max(c => c.Flag);
        return root;
    }

    /// <summary>The label for a function node, carrying what it reaches for in the name itself.</summary>
    private string FuncLabel(NFunction f)
    {
        // At most three APIs at Medium severity or above are named; a function calling two of them
        // gets a label such as "sub   [A · B]".
        var interesting = f.Apis.Where(a => Rules.MatchNative(a) is { } r && r.Severity >= Severity.Medium).Take(3).ToList();
        var tag = interesting.Count > 0 ? "   [" + string.Join(" · ", interesting) + "]" : "";
        return f.Name + tag;
    }

    /// <summary>
    /// Creates a function's main tree node under parent; shortlist copies are built separately so
    /// this node keeps its parent.
    /// </summary>
    private TreeNode FuncNode(TreeNode parent, NFunction f)
    {
        var n = new TreeNode
        {
            Name = FuncLabel(f), FullName = f.Name + "  @ " + Program.Fmt(f.Start),
            Kind = NodeKind.Function, Address = f.Start, Parent = parent, Payload = f, Flag = f.Flag,
        };
        parent.Children.Add(n);
        return n;
    }

    // ── rendering ──────────────────────────────────────────────────────────

    /// <summary>
    /// What to show for a node. Mode: 0 = this node's lifted C, 1 = asm, 2 = hex.
    /// </summary>
    public string Render(TreeNode n, int mode, CancellationToken ct)
    {
        // shortlist/export entries point at the real node
        if (n.Origin != null && !ReferenceEquals(n.Origin, n)) n = n.Origin;

        // Each kind reads the Payload type its builder in BuildTree attached, so a node must carry
        // the matching payload.
        switch (n.Kind)
        {
            case NodeKind.Assembly: return Overview();

            case NodeKind.Function:
            {
                // Cancellation is checked once, before the slow work; lifting and listing are not
                // interrupted part-way.
                var f = (NFunction)n.Payload!;
                if (!Program.CanDisassemble)
                    return "// disassembly not available for " + Pe.MachineName;
                ct.ThrowIfCancellationRequested();
                // Any mode other than 1 or 2 falls through to the pseudo-C lift.
                if (mode == 1) return Program.Listing(f);
                if (mode == 2)
                {
                    // Hex ends 16 bytes past the last instruction start so the final instruction
                    // is covered, with 256 bytes when no instructions are known and a 64 KiB cap;
                    // e.g. Start 0x401000 and last IP 0x401230 give 0x240 bytes.
                    ulong endVa = f.Ips.Count > 0 ? f.Ips[^1] + 16 : f.Start + 256;
                    return Program.Hex(f.Start, (int)Math.Min(endVa - f.Start, 64 * 1024));
                }
                return PseudoC.Lift(Program, f);
            }

            case NodeKind.Export:
            {
                if (n.Origin != null) return Render(n.Origin, mode, ct);
                // Exports with no function starting at their address, such as forwarders, get this
                // placeholder.
                return "// export " + n.Name + "\n// forwarded or not code";
            }

            case NodeKind.Import:
                return ImportView((PeImport)n.Payload!);

            case NodeKind.ImportDll:
                // Lists the DLL's imports with their flag in upper case; unflagged imports get no
                // marker.
                return "// " + n.Name + "\n\n" + string.Join("\n", n.Children.Select(
                    c => "//   " + c.Name + (c.Flag is null ? "" : "    ⚑ " + c.Flag.ToString()!.ToUpperInvariant())));

            case NodeKind.Section:
                return SectionView((PeSection)n.Payload!);

            case NodeKind.Resource:
                return AssemblySession.ResourceView((ResourceEntry)n.Payload!);
            // Summarises every resource from the report in fixed-width columns, independent of the
            // tree's child nodes.
            case NodeKind.ResourceFolder:
                return "// resources\n\n" + string.Join("\n", Result.Report.Resources.Select(r =>
                    $"//   {r.Name,-40} {r.SizeText,10}   {r.Kind,-16} entropy {r.EntropyText}   {r.Note}"));

            case NodeKind.EmbeddedAssembly:
            {
                var e = (EmbeddedAssembly)n.Payload!;
                return $"// embedded .NET assembly\n//   name    {e.Name}\n//   source  {e.Source}\n//   size    {e.Data.Length:N0} bytes\n//\n// ▶ DOUBLE-CLICK this node to open it in InspectSpy with full C# source + threat analysis.\n";
            }
            case NodeKind.PyScript:
            {
                var e = (PyEntry)n.Payload!;
                // Bytes are pulled from the PE data again on each render, and only printable runs
                // are shown, at most 400.
                var data = Embedded.PyExtract(Pe.Data, e);
                var sb = new StringBuilder();
                sb.AppendLine($"# PyInstaller entry  {e.Name}   type '{e.Type}'   {data.Length:N0} bytes (marshalled bytecode)");
                sb.AppendLine("# EXPORT SOURCE writes this as a ready .pyc → decompile with pycdc / PyLingual for the original Python source.");
                sb.AppendLine("# readable strings inside the code object:");
                sb.AppendLine();
                foreach (var s in ExtractPrintable(data).Take(400)) sb.AppendLine("#   " + s);
                return sb.ToString();
            }
            case NodeKind.Folder:
                // Generic folder listing capped at 2000 children, marking only Medium and above,
                // as the tree itself does.
                return "// " + n.Name + "\n\n" + string.Join("\n",
                    n.Children.Take(2000).Select(c => "//   " + c.Name + (c.Flag is { } g && g >= Severity.Medium ? "    ⚑ " + g.ToString()!.ToUpperInvariant() : "")));

            default: return "// " + n.FullName;
        }
    }

    /// <summary>Readable ASCII runs in a blob, for peeking inside extracted artifacts.</summary>
    private static IEnumerable<string> ExtractPrintable(byte[] d)
    {
        // Yields runs of four or more bytes in 0x20 to 0x7E; the loop runs one step past the end
        // so a run reaching the last byte is emitted, e.g. "ab\0cdef" yields only "cdef".
        int start = -1;
        for (int i = 0; i <= d.Length; i++)
        {
            bool p = i < d.Length && d[i] >= 0x20 && d[i] < 0x7F;
            if (p) { if (start < 0) start = i; continue; }
            if (start >= 0 && i - start >= 4) yield return Encoding.ASCII.GetString(d, start, i - start);
            start = -1;
        }
    }

    private string Overview()
    {
        var r = Result.Report;
        var sb = new StringBuilder();
        sb.AppendLine("// ─────────────────────────────────────────────────────────────");
        sb.AppendLine("//  INSPECT-SPY  ·  native  ·  " + r.FileName);
        sb.AppendLine("// ─────────────────────────────────────────────────────────────");
        foreach (var kv in r.Identity) sb.AppendLine($"//  {kv.Key,-10} {kv.Value}");
        sb.AppendLine("//");
        // Verdict, score and behaviours appear only while TreeNode.ShowFlags is on; protections
        // are listed either way.
        if (TreeNode.ShowFlags) sb.AppendLine($"//  VERDICT    {r.Verdict}  ·  score {r.Score}/100");
        foreach (var b in TreeNode.ShowFlags ? r.Behaviors : [])
            sb.AppendLine($"//    [{b.SeverityText}] {b.Title}");
        foreach (var p in r.Protections)
            sb.AppendLine($"//    protection: {p.Name}, {p.Evidence}");
        sb.AppendLine("//");
        sb.AppendLine($"//  {Program.Functions.Count:N0} functions · {Program.InstructionCount:N0} instructions disassembled"
                      + (Program.Truncated ? " (truncated)" : ""));
        if (Result.Embedded.Count > 0)
            sb.AppendLine($"//  ▶ {Result.Embedded.Count} embedded .NET assemblies, double-click them in the tree for full C# source");

        if (Result.Decoded.Count > 0)
        {
            sb.AppendLine("//");
            sb.AppendLine($"//  DECRYPTED STRINGS ({Result.Decoded.Count})");
            // Shows at most 60 decrypted strings, each cut to 110 visible characters; a zero
            // function address means no owning function is named.
            foreach (var (text, cipherAddr, funcAddr, algo) in Result.Decoded.Take(60))
                sb.AppendLine("//    [" + algo + "] " + NameUtil.Shorten(NameUtil.Visible(text), 110)
                              + (funcAddr != 0 ? "   ← " + Program.Functions[funcAddr].Name : ""));
        }
        sb.AppendLine("// ─────────────────────────────────────────────────────────────");
        sb.AppendLine();
        sb.AppendLine("// SECTIONS");
        sb.AppendLine("//   name       va          vsize      rawsize    flags  entropy");
        foreach (var s in Pe.Sections)
            sb.AppendLine($"//   {s.Name,-10} 0x{s.VirtualAddress:X8}  0x{s.VirtualSize:X8} 0x{s.RawSize:X8} {s.Flags}    {s.Entropy:0.00}");
        if (Pe.OverlaySize > 0)
            sb.AppendLine($"//   [overlay]  offset 0x{Pe.OverlayOffset:X}  size {Pe.OverlaySize:N0}");
        sb.AppendLine();
        // The entry point is lifted only when a function starts exactly at the entry VA and the
        // architecture can be disassembled.
        if (Program.Functions.TryGetValue(Pe.EntryVa, out var entry) && Program.CanDisassemble)
        {
            sb.AppendLine("// ENTRY POINT ↓");
            sb.AppendLine();
            sb.Append(PseudoC.Lift(Program, entry));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Text for one import: its IAT slot address, any matching rule, and every call site that
    /// references that slot.
    /// </summary>
    private string ImportView(PeImport imp)
    {
        var sb = new StringBuilder();
        var rule = Rules.MatchNative(imp.Name);
        sb.AppendLine("// import  " + imp.Dll + "!" + imp.Display + (imp.Delayed ? "   (delay-loaded)" : ""));
        sb.AppendLine($"// IAT     0x{Pe.ImageBase + imp.IatRva:X}");
        if (rule != null) sb.AppendLine($"// [{rule.Severity.ToString().ToUpperInvariant()}] {rule.Title}, {rule.Why}");
        sb.AppendLine();
        sb.AppendLine("// called from:");
        // Cross-references are keyed by the IAT slot's VA; each hit pairs the calling function's
        // start with the call site, whose instruction is decoded again for display.
        if (Program.ImportXrefs.TryGetValue(Pe.ImageBase + imp.IatRva, out var refs))
            foreach (var (fn, site) in refs)
                sb.AppendLine($"//   {Program.Functions[fn].Name,-28} @ {Program.Fmt(site)}    {Program.Text(Program.DecodeAt(site))}");
        else
            sb.AppendLine("//   (no direct references found, may be called through a register)");
        return sb.ToString();
    }

    /// <summary>
    /// Header with address and sizes, then a hex dump of at most the first 4096 bytes of the
    /// section's file data.
    /// </summary>
    private string SectionView(PeSection s)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"// section {s.Name}   {s.Flags}   entropy {s.Entropy:0.00}");
        sb.AppendLine($"// va 0x{Pe.ImageBase + s.VirtualAddress:X}   vsize 0x{s.VirtualSize:X}   raw 0x{s.RawOffset:X} / 0x{s.RawSize:X}");
        sb.AppendLine();
        sb.Append(s.RawSize > 0
            ? Program.Hex(Pe.ImageBase + s.VirtualAddress, (int)Math.Min(s.RawSize, 4096))
            : "// no file data (virtual / unpacked at runtime)");
        return sb.ToString();
    }

    // ── export ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Everything you would want to feed a human or another pipeline: pseudo-C for
    /// every function, the raw disassembly, strings, imports, carried files and the
    /// markdown report. Returns the number of files written.
    /// </summary>
    public int Export(string dir, IProgress<string>? progress, CancellationToken ct)
    {
        var report = Result.Report;
        // Output goes to a subfolder named after the input file without its extension, with "_d7"
        // appended; an existing folder is reused.
        var folder = Path.Combine(dir, NameUtil.SafeFileName(Path.GetFileNameWithoutExtension(report.FileName)) + "_d7");
        Directory.CreateDirectory(folder);
        int wrote = 0;

        // Both code files are skipped when the architecture cannot be disassembled, leaving
        // strings, imports, carried files and the report.
        if (Program.CanDisassemble)
        {
            progress?.Report("lifting pseudo-C");
            using (var w = new StreamWriter(Path.Combine(folder, "pseudo.c"), false, new UTF8Encoding(false)))
            {
                w.WriteLine($"// {report.FileName}, pseudo-C generated by InspectSpy ({Program.Functions.Count:N0} functions)");
                w.WriteLine("// note: machine-code lifting; names/types are reconstructed, not original.");
                w.WriteLine();
                int done = 0;
                // Thunks are left out of pseudo-C; a function that fails to lift leaves a comment
                // line with the exception message, so one failure does not stop the file.
                foreach (var f in Program.Ordered.Where(f => !f.IsThunk))
                {
                    ct.ThrowIfCancellationRequested();
                    // Progress is reported every 200 functions, against the total count of
                    // functions including thunks.
                    if (++done % 200 == 0) progress?.Report($"pseudo-C {done:N0}/{Program.Functions.Count:N0}");
                    try { w.WriteLine(PseudoC.Lift(Program, f)); }
                    catch (Exception ex) { w.WriteLine("// " + f.Name + ": lift failed: " + ex.Message); }
                    w.WriteLine();
                }
            }
            wrote++;

            progress?.Report("writing disassembly");
            using (var w = new StreamWriter(Path.Combine(folder, "disassembly.asm"), false, new UTF8Encoding(false)))
            {
                int done = 0;
                foreach (var f in Program.Ordered)
                {
                    ct.ThrowIfCancellationRequested();
                    if (++done % 200 == 0) progress?.Report($"asm {done:N0}/{Program.Functions.Count:N0}");
                    // Unlike pseudo-C, a listing failure is skipped silently and leaves no trace
                    // in the file.
                    try { w.WriteLine(Program.Listing(f)); }
                    catch { }
                }
            }
            wrote++;
        }

        progress?.Report("strings · imports · decrypted");
        File.WriteAllLines(Path.Combine(folder, "strings.txt"),
            report.Strings.Select(s => $"{(s.Flag.Length > 0 ? "[" + s.Flag + "] " : "")}{NameUtil.Visible(s.Value)}{(s.Decoded.Length > 0 ? "   ← " + s.Decoded : "")}   @ {s.Location}"), Encoding.UTF8);
        File.WriteAllLines(Path.Combine(folder, "imports.txt"),
            report.Imports.Select(i => $"{i.Dll}!{i.Function}   ← {i.Location}   {i.Note}"), Encoding.UTF8);
        // The decrypted strings file is written only when decoding found something.
        if (Result.Decoded.Count > 0)
            File.WriteAllLines(Path.Combine(folder, "decrypted_strings.txt"),
                Result.Decoded.Select(d => "[" + d.Algo + "] " + NameUtil.Visible(d.Text) + (d.FuncAddr != 0 ? "   ← " + Program.Functions[d.FuncAddr].Name : "")), Encoding.UTF8);
        wrote += Result.Decoded.Count > 0 ? 3 : 2;

        if (report.Resources.Any(x => x.Data != null))
        {
            var rf = Path.Combine(folder, "_resources");
            Directory.CreateDirectory(rf);
            int n = 0;
            foreach (var r in report.Resources.Where(x => x.Data != null))
            {
                // The extension is chosen from the resource kind, falling back to ".bin"; the
                // three-digit counter prefix keeps order, e.g. the eighth resource starts with
                // "007_".
                string ext = r.Kind switch { "PE executable" => ".bin_exe", "PNG image" => ".png", "JPEG image" => ".jpg", "ZIP archive" => ".zip", "manifest" => ".xml", _ => ".bin" };
                File.WriteAllBytes(Path.Combine(rf, $"{n++:D3}_{NameUtil.SafeFileName(r.Name)}{ext}"), r.Data!);
                wrote++;
            }
        }
        if (Result.Embedded.Count > 0)
        {
            var ed = Path.Combine(folder, "_embedded_dotnet");
            Directory.CreateDirectory(ed);
            foreach (var a in Result.Embedded)
            {
                // Each embedded assembly is saved under the file-name part of its recorded name.
                File.WriteAllBytes(Path.Combine(ed, NameUtil.SafeFileName(Path.GetFileName(a.Name))), a.Data);
                wrote++;
            }
        }
        if (Result.Python is { } py)
        {
            progress?.Report("extracting PyInstaller archive");
            var pd = Path.Combine(folder, "_python");
            Directory.CreateDirectory(pd);
            // The .pyc header is built once from the archive's Python version and prepended only
            // to entry scripts.
            var header = Embedded.PycHeader(py.PythonVersion);
            foreach (var e in py.Entries)
            {
                try
                {
                    var data = Embedded.PyExtract(Pe.Data, e);
                    // Path separators in entry names become underscores, so nested modules land
                    // flat in _python.
                    string safe = NameUtil.SafeFileName(e.Name.Replace('/', '_').Replace('\\', '_'));
                    // Type 's' entries get the header and ".pyc", 'Z' and 'z' entries get ".pyz",
                    // and others are written raw with no added extension.
                    if (e.Type == 's')
                        File.WriteAllBytes(Path.Combine(pd, safe + ".pyc"), header.Concat(data).ToArray());
                    else
                        File.WriteAllBytes(Path.Combine(pd, safe + (e.Type is 'Z' or 'z' ? ".pyz" : "")), data);
                    wrote++;
                }
                catch { }
            }
        }
        // The markdown report is written last and is not included in the returned count.
        File.WriteAllText(Path.Combine(folder, "INSPECT-SPY_REPORT.md"), ReportWriter.Markdown(report), Encoding.UTF8);
        progress?.Report($"done · {wrote} files");
        return wrote;
    }
}

/*
 * Runs a fixed sequence of static checks over a parsed native PE and collects the results into one
 * AnalysisReport inside a NativeResult. Run first records identity data and hashes, then
 * optionally disassembles, then runs passes for strings, imports, XOR and stack-string recovery,
 * sections and packers, compiler, resources and overlay, and embedded managed or Python code.
 * Every pass reports through a shared Ctx, whose Add method dedupes findings per rule and function
 * while still counting every hit, recording tags per function and tracking the worst severity per
 * function. Text decoded by any pass goes back through ScanOne, so hidden strings face the same
 * rules as plain ones. After all passes, tags build the behaviours, hit counts and severities feed
 * the score, and the lists are sorted.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace InspectSpy.Core.Native;

/// <summary>Full pipeline for native executables: PE parsing → disassembly → strings/xrefs →
/// import rules → string decryption scan → embedded code/packers → behaviors.</summary>
public static class NativeAnalyzer
{
    /// <summary>
    /// bytes is the whole file and is used for hashing, marker searches and overlay copies, while
    /// string and XOR scanning read pe.Data; the cancellation token is passed only to disassembly.
    /// </summary>
    public static NativeResult Run(string path, byte[] bytes, PeImage pe, IProgress<string>? progress, CancellationToken ct = default)
    {
        var report = new AnalysisReport { IsNative = true, IsILOnly = true };
        var prog = new NativeProgram(pe);
        var res = new NativeResult { Report = report, Program = prog, Pe = pe };
        // The context wraps res, so every pass writes into the same report, the same per-function
        // severity map and the same counters.
        var ctx = new Ctx(res);

        Identity(path, bytes, pe, report);

        progress?.Report("disassembling  ·  recursive descent");
        // Discovery has to come before the later passes, because FirstRef, the import caller
        // lookup and StackStrings all read the reference and function tables it fills.
        if (prog.CanDisassemble) prog.Discover(ct);
        // MethodCount here counts discovered native functions.
        report.MethodCount = prog.Functions.Count;

        progress?.Report("extracting strings");
        ExtractStrings(ctx, pe, prog);

        progress?.Report("resolving imports");
        Imports(ctx, pe, prog);

        progress?.Report("decrypting hidden strings (XOR · stack · base64)");
        // These run after ExtractStrings, so recovered text is appended after the plain strings
        // and goes through the same rule set via ScanOne.
        XorScan(ctx, pe, prog);
        StackStrings(ctx, prog);

        progress?.Report("sections · packers · compiler");
        Packers(ctx, pe, prog, bytes);
        // Compiler only returns a label and adds no findings.
        report.Compiler = Compiler(pe, prog, bytes);

        progress?.Report("resources · overlay · embedded code");
        ResourcesAndOverlay(ctx, pe, bytes);
        // EmbeddedCode must follow ResourcesAndOverlay because it carves PEs out of the resource
        // and overlay entries that pass has just added.
        EmbeddedCode(ctx, res, bytes);

        progress?.Report("correlating behaviors");
        // Behaviours and score are built only after every pass has called ctx.Add; a pass moved
        // below this point would add findings that neither the behaviours nor the score see.
        report.Behaviors = BehaviorEngine.Build(ctx.Tags, report, ctx.Scopes.Values);
        Analyzer.ComputeScore(report, ctx.Hits, ctx.Sev);
        // color functions by worst severity found in them
        foreach (var (fn, sev) in res.FunctionSeverity)
            if (prog.Functions.TryGetValue(fn, out var nf)) nf.Flag = sev;
        // Sorting is done last because the passes above append in discovery order; findings end up
        // worst first, then by category and title.
        report.Findings = report.Findings.OrderByDescending(f => f.Severity).ThenBy(f => f.Category).ThenBy(f => f.Title).ToList();
        report.Strings = report.Strings.OrderByDescending(s => s.Severity).ThenByDescending(s => s.IsFlagged).ToList();
        report.Imports = report.Imports.OrderByDescending(i => i.Severity).ThenBy(i => i.Dll).ThenBy(i => i.Function).ToList();
        return res;
    }

    // ──────────── identity
    private static void Identity(string path, byte[] bytes, PeImage pe, AnalysisReport r)
    {
        // Records the path, file name, size and lowercase hex MD5, SHA-1 and SHA-256 of the whole
        // file, plus module kind, platform with a signed marker, and the entry point as a hex VA.
        r.FilePath = path;
        r.FileName = Path.GetFileName(path);
        r.FileSize = bytes.Length;
        r.Md5 = Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant();
        r.Sha1 = Convert.ToHexString(SHA1.HashData(bytes)).ToLowerInvariant();
        r.Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        r.AssemblyName = Path.GetFileNameWithoutExtension(path);
        r.ModuleKind = $"Native {(pe.IsDll ? "DLL" : "EXE")} · {pe.SubsystemName}";
        r.Platform = $"{pe.MachineName}{(pe.HasSignature ? "  · signed" : "")}";
        r.EntryPoint = $"0x{pe.EntryVa:X}";
        r.ImportCount = pe.Imports.Count;
        r.RuntimeVersion = "native";
        try
        {
            // The link timestamp is read as Unix seconds: 0 shows "zeroed", a year before 1995 or
            // a time more than two days ahead of the current clock gets "(fake?)", and if the
            // conversion throws, the field reads "invalid".
            var ts = DateTimeOffset.FromUnixTimeSeconds(pe.TimeDateStamp).UtcDateTime;
            r.Compiled = pe.TimeDateStamp == 0 ? "zeroed"
                : ts.Year < 1995 || ts > DateTime.UtcNow.AddDays(2) ? $"{ts:yyyy-MM-dd} (fake?)" : ts.ToString("yyyy-MM-dd HH:mm") + " UTC";
        }
        catch { r.Compiled = "invalid"; }
        // imphash (MD5 over the canonical, lower-cased import list, the de-facto standard)
        var canon = pe.Imports.Select(i =>
        {
            // Each import becomes dll.function in lower case, e.g. KERNEL32.dll with CreateFileW
            // gives kernel32.createfilew; an import without a name uses "ord" plus its ordinal,
            // e.g. ws2_32.ord23.
            var d = i.Dll.ToLowerInvariant();
            var dot = d.LastIndexOf('.');
            // Only a .dll, .ocx or .sys extension is cut off; dot > 0 leaves a name that begins
            // with its only dot unchanged.
            if (dot > 0 && d[(dot + 1)..] is "dll" or "ocx" or "sys") d = d[..dot];
            return d + "." + (i.Name.Length > 0 ? i.Name.ToLowerInvariant() : "ord" + i.Ordinal);
        });
        // The entries are joined with commas in the order pe.Imports lists them, so reordering the
        // list changes the hash; an image with no imports gets "n/a".
        r.ImpHash = pe.Imports.Count == 0 ? "n/a" : Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(string.Join(",", canon)))).ToLowerInvariant();
        // Each imported DLL name appears once, compared and sorted case-insensitively.
        r.References = pe.Imports.Select(i => i.Dll).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // ──────────── strings (ASCII + UTF-16LE)
    private static void ExtractStrings(Ctx ctx, PeImage pe, NativeProgram prog)
    {
        // seen dedupes by exact text across all sections, so each distinct string is rule-scanned
        // once, while StringAt still records every address.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in pe.Sections)
        {
            if (s.RawSize == 0) continue;
            // Sections with no raw bytes are skipped, and end is clamped to the data length so a
            // header that claims more raw bytes than the file holds cannot push the scan past the
            // buffer.
            int start = (int)s.RawOffset, end = (int)Math.Min((long)s.RawOffset + s.RawSize, pe.Data.Length);
            // Code sections need 7 characters instead of 5, because short printable runs occur by
            // chance inside instruction bytes.
            int minLen = s.IsExecutable ? 7 : 5;
            foreach (var (off, str) in Ascii(pe.Data, start, end, minLen).Concat(Utf16(pe.Data, start, end, minLen)))
            {
                // Raw offset to VA: a string at offset 0x1234 in a section with raw offset 0x1000,
                // virtual address 0x2000 and image base 0x400000 maps to 0x402234; TryAdd keeps
                // the first text seen at an address, and ASCII results come before UTF-16 ones.
                ulong va = pe.ImageBase + s.VirtualAddress + (uint)(off - start);
                prog.StringAt.TryAdd(va, str);
                // Once the list holds more than 80,000 entries, and for any repeated text, a
                // string is only stored for address lookup and is not scanned.
                if (ctx.R.Strings.Count > 80_000 || !seen.Add(str)) continue;
                ScanOne(ctx, prog, str, va, "");
            }
        }
    }

    /// <summary>
    /// Yields each run of at least min printable bytes (0x20 to 0x7E, or tab) within [start, end)
    /// together with its file offset; the text is cut to 4096 characters, but the offset is still
    /// the start of the run.
    /// </summary>
    private static IEnumerable<(int off, string text)> Ascii(byte[] d, int start, int end, int min = 5)
    {
        int i = start, strStart = -1;
        // The loop runs one step past end, where pr is forced false, so a run that reaches the end
        // of the range is still emitted.
        while (i <= end)
        {
            bool pr = i < end && (d[i] is >= 0x20 and < 0x7F or 0x09);
            if (pr) { if (strStart < 0) strStart = i; }
            else if (strStart >= 0)
            {
                int len = i - strStart;
                if (len >= min) yield return (strStart, Encoding.ASCII.GetString(d, strStart, Math.Min(len, 4096)));
                strStart = -1;
            }
            i++;
        }
    }

    /// <summary>
    /// Two passes, at even and odd starting alignment, each step two bytes; a code unit counts only
    /// when its high byte is zero and its low byte is printable ASCII or tab, so only Basic Latin
    /// text is found.
    /// </summary>
    private static IEnumerable<(int off, string text)> Utf16(byte[] d, int start, int end, int min = 5)
    {
        for (int align = 0; align < 2; align++)
        {
            int strStart = -1;
            for (int i = start + align; i + 1 <= end; i += 2)
            {
                bool pr = i + 1 < end && d[i + 1] == 0 && d[i] is >= 0x20 and < 0x7F or 0x09;
                if (pr) { if (strStart < 0) strStart = i; }
                else if (strStart >= 0)
                {
                    int len = i - strStart;
                    // len is a byte count, so min is compared with len / 2 characters, e.g. 10
                    // bytes give 5 characters and pass the default; decoding is capped at 8192
                    // bytes, which is 4096 characters.
                    if (len / 2 >= min) yield return (strStart, Encoding.Unicode.GetString(d, strStart, Math.Min(len, 8192)));
                    strStart = -1;
                }
            }
        }
    }

    /// <summary>
    /// Returns the first recorded reference to va as (function start, instruction address), or (0,
    /// 0) when none is recorded; callers treat fn == 0 as having no code location.
    /// </summary>
    private static (ulong fn, ulong ip) FirstRef(NativeProgram prog, ulong va)
        => prog.Refs.TryGetValue(va, out var r) && r.Count > 0 ? r[0] : (0, 0);

    /// <summary>Scan one extracted string: classic list + rules + IOC extraction.</summary>
    private static void ScanOne(Ctx ctx, NativeProgram prog, string text, ulong va, string how)
    {
        // Decoded text is passed in with va 0, so it gets no code reference and its findings sit
        // at image level unless the caller rewrites them, as StackStrings does.
        var (fn, ip) = va != 0 ? FirstRef(prog, va) : (0UL, 0UL);
        // Location reads "function @ instruction" when code references the string, the raw VA when
        // only the address is known, and stays empty for decoded text.
        var e = new StringEntry
        {
            Value = text,
            Location = fn != 0 ? $"{ctx.FuncName(fn)} @ {prog.Fmt(ip)}" : va != 0 ? $"0x{va:X}  (no code ref)" : "",
            Address = fn,
            Decoded = how
        };
        ctx.R.Strings.Add(e);
        // The C# literal fragment is built only for strings with a code reference.
        var lit = fn != 0 ? NameUtil.AsCSharpLiteralFragment(text, 28) : "";
        var src = how.Length > 0 ? $"  ·  {how}" : "";

        // Every string rule is tried. For decoded text a hit gets ":dec" appended to its id, so
        // encrypted and plain hits of one rule count as different ids, and the explanation names
        // the decoder that recovered it.
        foreach (var r in Rules.Strings)
        {
            bool hit;
            // Any exception from a pattern counts as no match, so one failing pattern does not
            // abort the whole scan.
            try { hit = r.Pattern.IsMatch(text); } catch { hit = false; }
            if (!hit) continue;
            Flag(e, r.Title + (how.Length > 0 ? " (decrypted)" : ""), r.Severity);
            ctx.Add(r.Id + (how.Length > 0 ? ":dec" : ""), r.Severity, r.Category, r.Title + src,
                r.Why + (how.Length > 0 ? Lang.L(" (كان مشفّر داخل البرنامج: ", " (was encrypted inside the program: ") + how + ")" : ""), r.Tag, fn, ip, NameUtil.Shorten(NameUtil.Visible(text), 220), lit);
        }

        // an API name sitting as data (classic getproc-by-hash / decrypted blob)
        var dyn = text.Length < 48 ? Rules.MatchNative(text) : null;
        // Only strings under 48 characters that match a native API rule of High or above are
        // considered, and only when no import has that exact name; the finding is fixed at Medium
        // whatever the rule's own severity, and its tag is "name." plus the rule's tag.
        if (dyn != null && dyn.Severity >= Severity.High &&
            !ctx.N.Pe.Imports.Any(i => i.Name.Equals(text, StringComparison.OrdinalIgnoreCase)))
        {
            Flag(e, "API name: " + text, Severity.Medium);
            ctx.Add("dyn:" + dyn.Id, Severity.Medium, "EVASION", "API name as a string: " + text,
                Lang.L("اسم API مكتوب كنص ومو موجود في جدول الاستيراد، يعني يجيبه بالخفاء عبر GetProcAddress. ", "API name written as a string and missing from the import table, it is resolved covertly through GetProcAddress. ") + dyn.Why, "name." + dyn.Tag, fn, ip, text, lit);
        }

        // IOC extraction
        var url = Rules.Url.Match(text);
        // A URL match is flagged at Low and reported with the matched URL as evidence.
        if (url.Success)
        {
            Flag(e, "URL", Severity.Low);
            ctx.Add("ioc:url", Severity.Low, "IOC", "URL" + src, Lang.L("رابط داخل البرنامج، شوف وين يتصل.", "URL inside the program, check where it connects."), "ioc.url", fn, ip, url.Value, lit);
        }
        var ip4 = Rules.IPv4.Match(text);
        // Group 1 carries the dotted address and the success of group 2 is passed as the port
        // flag; GoodIp decides whether the match counts.
        if (ip4.Success && GoodIp(ip4.Groups[1].Value, ip4.Groups[2].Success))
        {
            Flag(e, "IP address", Severity.Medium);
            ctx.Add("ioc:ip", Severity.Medium, "IOC", "Hard-coded IP" + src, Lang.L("IP ثابت، غالباً سيرفر تحكم (C2).", "Hard-coded IP, usually a command-and-control server (C2)."), "net.ip", fn, ip, ip4.Value, lit);
        }

        // base64 blob: maybe a hidden payload
        var trim = text.Trim();
        // Only undecoded text is tried as base64, which limits recursion to one level, because the
        // nested ScanOne passes "base64" as how. The text must be at least 32 characters, a
        // multiple of 4, and match the base64 pattern.
        if (how.Length == 0 && trim.Length >= 32 && trim.Length % 4 == 0 && Rules.Base64.IsMatch(trim))
        {
            try
            {
                var raw = Convert.FromBase64String(trim);
                // Strings[^1] is still the entry added at the start of this call, because nothing
                // in between adds strings; decoded output beginning with "MZ" is flagged Critical
                // as an embedded executable.
                if (raw.Length > 2 && raw[0] == 'M' && raw[1] == 'Z')
                {
                    ctx.R.Strings[^1].Decoded = $"[base64] PE EXECUTABLE · {raw.Length:N0} bytes";
                    Flag(ctx.R.Strings[^1], "Embedded executable", Severity.Critical);
                    ctx.Add("blob:pe", Severity.Critical, "PAYLOAD", "Executable hidden in a base64 string",
                        Lang.L("ملف تنفيذي كامل مخبى داخل نص Base64, يتفك ويشتغل وقت التشغيل.", "A complete executable hidden inside a Base64 string, decoded and run at runtime."), "payload.string", fn, ip, $"{raw.Length:N0} bytes", lit);
                }
                else if (raw.Count(b => b is >= 0x20 and < 0x7F) > raw.Length * 0.9)
                {
                    var s = Encoding.ASCII.GetString(raw);
                    ctx.R.Strings[^1].Decoded = "[base64] " + NameUtil.Shorten(NameUtil.Visible(s), 300);
                    ctx.N.Decoded.Add((s, va, fn, "base64"));
                    ScanOne(ctx, prog, s, 0, "base64");
                }
            }
            catch { }
        }
    }

    internal static bool GoodIp(string ip, bool port)
    {
        if (ip.StartsWith("127.") || ip.StartsWith("0.") || ip.StartsWith("255.") || ip.StartsWith("224.")) return false;
        var parts = ip.Split('.');
        // version strings and section names look like IPs; real endpoints have bigger octets
        if (!port && int.Parse(parts[0]) < 11 && parts.All(x => x.Length <= 2)) return false;
        if (!port && parts[3] == "0" && parts[2] == "0") return false; // x.x.0.0
        return true;
    }

    private static void Flag(StringEntry e, string flag, Severity sev)
    {
        // The label is replaced when the entry has none or the new severity is at least the
        // current one, but the severity only ever rises: a Low "URL" then a Medium IP flag gives
        // "IP address" at Medium, and a later Low flag changes neither.
        if (e.Flag.Length == 0 || sev >= e.Severity) { e.Flag = flag; if (sev > e.Severity) e.Severity = sev; }
    }

    /// <summary>An import is only as dangerous as it is rare in ordinary software.</summary>
    private static readonly HashSet<string> RareImports = new(StringComparer.OrdinalIgnoreCase)
    {
        "WriteProcessMemory","NtWriteVirtualMemory","ZwWriteVirtualMemory","CreateRemoteThread","CreateRemoteThreadEx",
        "NtCreateThreadEx","RtlCreateUserThread","NtUnmapViewOfSection","ZwUnmapViewOfSection","RtlSetProcessIsCritical",
        "NtRaiseHardError","ZwRaiseHardError","NetUserAdd","NetLocalGroupAddMembers","NtQueueApcThread",
        "NtAllocateVirtualMemory","ZwAllocateVirtualMemory","NtMapViewOfSection","ZwMapViewOfSection",
        "LdrLoadDll","LdrGetProcedureAddress","Wow64SetThreadContext","BlockInput","URLDownloadToFile",
        "CredEnumerate","LsaRetrievePrivateData",
    };
    /// <summary>
    /// Names here cap a matched rule's severity at Medium in ImportSeverity; names in neither set
    /// cap it at Low.
    /// </summary>
    private static readonly HashSet<string> UncommonImports = new(StringComparer.OrdinalIgnoreCase)
    {
        "SetWindowsHookEx","SetThreadContext","VirtualAllocEx","VirtualProtectEx","QueueUserAPC","CryptUnprotectData",
        "MiniDumpWriteDump","CreateService","ReadProcessMemory","AdjustTokenPrivileges","RtlAdjustPrivilege",
        "NtSetInformationProcess","FtpPutFile","InternetWriteFile","CreateProcessWithToken","ImpersonateLoggedOnUser",
        "capCreateCaptureWindow",
    };

    // ──────────── imports
    private static Severity ImportSeverity(string name, Severity rule)
    {
        // A trailing A or W is removed so the ANSI and wide forms match the base name, e.g.
        // URLDownloadToFileW is found as URLDownloadToFile.
        var bare = name.Length > 1 && name[^1] is 'A' or 'W' ? name[..^1] : name; // Unicode twin
        // Rare names keep the rule's severity. Otherwise the lower of the rule's severity and the
        // cap applies: a High rule on VirtualAllocEx becomes Medium, a High rule on a name in
        // neither set becomes Low, and an Info rule stays Info.
        if (RareImports.Contains(name) || RareImports.Contains(bare)) return rule;
        var s = UncommonImports.Contains(name) || UncommonImports.Contains(bare) ? Severity.Medium : Severity.Low;
        return rule < s ? rule : s;
    }

    private static void Imports(Ctx ctx, PeImage pe, NativeProgram prog)
    {
        foreach (var imp in pe.Imports)
        {
            // The VA of the IAT slot is the key under which disassembly stored the call sites for
            // this import.
            var iatVa = pe.ImageBase + imp.IatRva;
            prog.ImportXrefs.TryGetValue(iatVa, out var callers);
            var rule = imp.Name.Length > 0 ? Rules.MatchNative(imp.Name) : null;
            // The with expression makes a changed copy, so the capped severity applies to this
            // import only and the shared rule is left as it was.
            if (rule != null) rule = rule with { Severity = ImportSeverity(imp.Name, rule.Severity) };
            // The location names up to six distinct caller functions.
            var where = callers == null || callers.Count == 0 ? "(no direct code reference)"
                : string.Join("  ·  ", callers.Select(c => c.fn).Distinct().Take(6).Select(ctx.FuncName));
            ctx.R.Imports.Add(new ImportEntry
            {
                Dll = imp.Dll.ToLowerInvariant() + (imp.Delayed ? " (delay)" : ""),
                Function = imp.Display,
                Location = where,
                Address = callers != null ? callers.FirstOrDefault().fn : 0,
                Severity = rule?.Severity ?? Severity.Info,
                Note = rule == null ? "" : rule.Title + "  ·  " + rule.Why
            });
            // Every import is listed, but only matched rules above Info become findings.
            if (rule == null || rule.Severity == Severity.Info) continue;
            // With no callers, one image-level finding is added; otherwise one per call site, up
            // to eight, so Hits grows with the number of call sites while Ctx keeps one visible
            // finding per function.
            if (callers == null || callers.Count == 0)
                ctx.Add(rule.Id, rule.Severity, rule.Category, rule.Title + "  [" + imp.Display + "]",
                    rule.Why, rule.Tag, 0UL, 0UL, imp.Dll + "!" + imp.Display, imp.Display);
            else foreach (var (fn, ip) in callers.Take(8))
                ctx.Add(rule.Id, rule.Severity, rule.Category, rule.Title + "  [" + imp.Display + "]",
                    rule.Why, rule.Tag, fn, ip, imp.Dll + "!" + imp.Display, imp.Display);
        }
        // minimal import table + dynamic resolution: packed or shellcode-style loader
        bool dynRes = pe.Imports.Any(i => i.Name.StartsWith("GetProcAddress")) &&
                      pe.Imports.Any(i => i.Name.StartsWith("LoadLibrary") || i.Name.StartsWith("GetModuleHandle"));
        // StartsWith also covers the A, W and Ex variants; between 1 and 14 imports together with
        // GetProcAddress and a LoadLibrary or GetModuleHandle import gives the minimal-table
        // finding.
        if (pe.Imports.Count > 0 && pe.Imports.Count < 15 && dynRes)
            ctx.Add("imp:minimal", Severity.Medium, "OBFUSCATION", "Minimal import table (APIs resolved at runtime)",
                Lang.L("جدول الاستيراد شبه فاضي ومعه LoadLibrary/GetProcAddress, البرنامج يخفي الـ APIs الحقيقية ويجيبها وقت التشغيل (Packer أو Shellcode loader).", "The import table is almost empty and has LoadLibrary/GetProcAddress, the program hides its real APIs and resolves them at runtime (packer or shellcode loader)."), "packer.heuristic", 0, 0, pe.Imports.Count + " imports", "GetProcAddress");
        // An empty import table is reported only for images that are not .NET.
        if (pe.Imports.Count == 0 && !pe.IsDotNet)
            ctx.Add("imp:none", Severity.Medium, "OBFUSCATION", "No import table",
                Lang.L("ما فيه أي استيراد، يا إنه Packed، يا إنه يحل الـ APIs بنفسه عبر PEB walking (أسلوب Shellcode).", "No imports at all, either packed, or it resolves APIs itself through PEB walking (shellcode style)."), "packer.heuristic", 0, 0, "0 imports", "");
    }

    // ──────────── single-byte XOR sweep over data sections and the overlay, keyed on known keywords
    private static readonly string[] XorKeywords =
    {
        "http://","https://",".exe",".dll","cmd.exe","powershell","Software\\","kernel32","ntdll","VirtualAlloc",
        "CreateRemoteThread","discord","webhook","\\AppData\\","Mozilla/","User-Agent","api.telegram","GetProcAddress","LoadLibrary", "Login Data"
    };

    /// <summary>
    /// Tries each single-byte key from 1 to 255 except 0x20 on every keyword. The keyword is XORed
    /// with the key and the result is searched for in the raw bytes of non-executable sections and
    /// the overlay, each capped at 4 MiB. A hit is widened both ways while bytes still decode to
    /// printable characters, up to 1024 bytes, and is kept only if it is long and word-like enough.
    /// </summary>
    private static void XorScan(Ctx ctx, PeImage pe, NativeProgram prog)
    {
        var d = pe.Data;
        var seen = new HashSet<long>();
        // total caps the whole sweep at 300 decoded strings; once it is reached, every remaining
        // search loop exits at its first check.
        int total = 0;
        var regions = pe.Sections.Where(s => s.RawSize > 0 && !s.IsExecutable).Select(s => ((long)s.RawOffset, Math.Min(s.RawOffset + Math.Min(s.RawSize, 4194304), d.Length))).ToList();
        // The overlay is searched as one more region, also capped at 4 MiB.
        if (pe.OverlaySize > 0) regions.Add((pe.OverlayOffset, Math.Min(pe.OverlayOffset + 4194304, d.Length)));
        foreach (var kw in XorKeywords)
        {
            var pat = Encoding.ASCII.GetBytes(kw);
            var dec = new byte[pat.Length];
            for (int key = 1; key < 256; key++)
            {
                if (key == 0x20) continue;// 0x20 just flips letter case, produces nothing new
                for (int i = 0; i < pat.Length; i++) dec[i] = (byte)(pat[i] ^ key);
                foreach (var (rs, re) in regions)
                {
                    for (long from = rs; from < re && total < 300;)
                    {
                        // The search runs on a span from the current position, and after each hit
                        // it resumes one byte past the hit's start, so overlapping hits are still
                        // found.
                        var idx = d.AsSpan((int)from, (int)(re - from)).IndexOf(dec);
                        if (idx < 0) break;
                        long start = from + idx; from = start + 1;
                        // expand to the string this key decodes
                        long a = start, b = start + pat.Length;
                        while (a > rs && Printable((byte)(d[a - 1] ^ key))) a--;
                        while (b < re && b - a < 1024 && Printable((byte)(d[b] ^ key))) b++;
                        // Short keywords need a longer decoded string: under 7 bytes the result
                        // needs 14 characters, otherwise 10, so ".exe" needs 14 and "kernel32"
                        // needs 10.
                        if (b - a < (pat.Length < 7 ? 14 : 10)) continue;
                        if (!seen.Add(a)) continue;
                        var raw = new byte[b - a];
                        for (long q = a; q < b; q++) raw[q - a] = (byte)(d[q] ^ key);
                        var text = Encoding.ASCII.GetString(raw);
                        // At least 85% of the characters must be letters, digits, space, or one of
                        // - . / : \ _; a 20-character result needs 17 of them.
                        if (text.Count(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '/' or ':' or '\\' or '_') < text.Length * .85) continue;
                        // Hits in the overlay have no section, so they get VA 0 and stay at image
                        // level.
                        ulong va = OffsetToVa(pe, a);
                        string how = $"XOR 0x{key:X2}";
                        ctx.N.Decoded.Add((text, va, FirstRef(prog, va).fn, how));
                        total++;
                        // Each key has its own rule id, such as "xor:5A", so different keys are
                        // counted separately in the score.
                        ctx.Add("xor:" + key.ToString("X2"), Severity.Medium, "OBFUSCATION",
                            $"XOR-encrypted string (key 0x{key:X2})",
                            Lang.L($"نص مشفّر بـ XOR بالمفتاح 0x{key:X2}, الأداة فكته: \"{NameUtil.Shorten(text, 80)}\"", $"XOR-encrypted string with key 0x{key:X2}, decoded: \"{NameUtil.Shorten(text, 80)}\""), "obf.xor", FirstRef(prog, va).fn, FirstRef(prog, va).ip, NameUtil.Shorten(text, 200), "");
                        // The decoded text is then rule-scanned with va 0, with the key as its
                        // source label.
                        ScanOne(ctx, prog, text, 0, how);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Besides 0x20 to 0x7E, tab, line feed and carriage return count, so decoded multi-line text
    /// widens into one string.
    /// </summary>
    private static bool Printable(byte b) => b is >= 0x20 and < 0x7F or 0x09 or 0x0A or 0x0D;

    /// <summary>
    /// Maps a file offset through the section whose raw range contains it; offset 0x5010 in a
    /// section at raw 0x5000, virtual 0x7000 and image base 0x400000 gives 0x407010.
    /// </summary>
    private static ulong OffsetToVa(PeImage pe, long off)
    {
        foreach (var s in pe.Sections)
            if (off >= (long)s.RawOffset && off < (long)(s.RawOffset + s.RawSize))
                return pe.ImageBase + s.VirtualAddress + ((ulong)off - s.RawOffset);
        return 0;// inside the overlay: not mapped, no code can reference it
    }

    // ──────────── stack-built strings (chr-by-chr assembly into a local buffer)
    private static void StackStrings(Ctx ctx, NativeProgram prog)
    {
        // Rebuilds text from bytes that disassembly recorded as stored into stack slots. Within
        // each function, cells are grouped by base register, ordered by offset and split wherever
        // offsets stop being consecutive. Functions with fewer than 6 recorded bytes are skipped,
        // since they cannot yield a 6-character string.
        int total = 0;
        foreach (var fn in prog.Functions.Values)
        {
            if (fn.StackBytes.Count < 6) continue;
            foreach (var bucket in fn.StackBytes.GroupBy(k => k.Key.reg))
            {
                var cells = bucket.OrderBy(k => k.Key.off).ToList();
                var buf = new StringBuilder();
                // A run of at least 12 characters whose every odd position is zero is read as
                // UTF-16LE and halved, e.g. "c\0m\0d\0.\0e\0x\0e\0" becomes "cmd.exe"; trailing
                // zeros are dropped, and the result must have 6 or more printable ASCII characters
                // with at least 3 letters.
                void Flush()
                {
                    var s = buf.ToString();
                    // UTF-16LE-ish: strip interleaved zeros
                    if (s.Length >= 12 && s.Where((c, i) => i % 2 == 1).All(l => l == '\0'))
                        s = new string(s.Where((c, i) => i % 2 == 0).ToArray());
                    s = s.TrimEnd('\0');
                    if (s.Length >= 6 && s.All(n => n is >= ' ' and < (char)0x7F) && s.Count(char.IsLetter) >= 3)
                    {
                        total++;
                        ctx.N.Decoded.Add((s, 0, fn.Start, "stack string"));
                        // before marks where the findings from this string's scan begin in the
                        // list.
                        int before = ctx.R.Findings.Count;
                        ScanOne(ctx, prog, s, 0, "stack string");
                        // associate with the function (not byte address) for clickability
                        var e = ctx.R.Strings[^1];
                        // ScanOne has just appended an entry with no address, because it was given
                        // va 0; the entry is rebuilt with its value, label and severity kept and
                        // with Uses set to 1.
                        ctx.R.Strings[^1] = new StringEntry { Value = e.Value, Flag = e.Flag, Severity = e.Severity, Decoded = "stack string", Location = fn.Name, Address = fn.Start, Uses = 1 };
                        for (int k = before; k < ctx.R.Findings.Count; k++)
                        {
                            var f = ctx.R.Findings[k];
                            // Findings from this scan that have no address are rebuilt with the
                            // function's start and name and an empty Needle; findings that already
                            // had an address keep it.
                            if (f.Address == 0) ctx.R.Findings[k] = new Finding { RuleId = f.RuleId, Severity = f.Severity, Category = f.Category, Title = f.Title, Description = f.Description, Tag = f.Tag, Evidence = f.Evidence, Address = fn.Start, Location = fn.Name, Needle = "" };
                        }
                    }
                    // The buffer is cleared after every flush so the next run starts empty.
                    buf.Clear();
                }
                // long.MinValue means no previous cell, so the first cell never triggers a flush.
                long prev = long.MinValue;
                foreach (var c in cells)
                {
                    // A gap in offsets ends the current run: cells at -0x20 through -0x1B followed
                    // by one at -0x10 give a 6-character run, and a new run starts at -0x10.
                    if (prev != long.MinValue && c.Key.off != prev + 1) Flush();
                    buf.Append((char)c.Value);
                    prev = c.Key.off;
                }
                Flush();
            }
        }
        // The summary finding is added only when at least 12 stack strings were recovered across
        // all functions.
        if (total >= 12) ctx.Add("obf:stack", Severity.Low, "OBFUSCATION", $"{total} stack-built strings",
            Lang.L("نصوص تنبني حرف حرف داخل الدوال بدل ما تكون مكتوبة، حيلة لإخفائها عن أدوات استخراج النصوص. الأداة جمعتها لك في STRINGS.", "Strings built character by character inside functions instead of being stored, a trick to hide them from string extractors. They are collected for you in STRINGS."), "obf.stack", 0, 0, total + " strings", "");
    }

    // ──────────── packers / sections / entry point
    private static readonly (string section, string name)[] PackerSections = new[]
    {
        ("UPX0","UPX"),("UPX1","UPX"),("UPX2","UPX"),
        (".vmp0","VMProtect"),(".vmp1","VMProtect"),(".vmp2","VMProtect"),
        (".themida","Themida/WinLicense"),(".winlice","Themida/WinLicense"),
        (".enigma1","Enigma Protector"),(".enigma2","Enigma Protector"),
        (".aspack","ASPack"),(".adata","ASPack/ASProtect"),
        (".MPRESS1","MPRESS"),(".MPRESS2","MPRESS"),(".petite","Petite"),
        (".nsp0","NsPack"),(".nsp1","NsPack"),
        ("PEC2","PECompact"),("pec1","PECompact"),
        (".boom","The Boomerang"),(".ccg","CCG"),(".perplex","Perplex"),
        (".yP","Y0da"),(".y0da","Y0da"),(".packed","RLPack"),(".RLPack","RLPack"),
        (".svkp","SVKP"),(".taz","PESpin"),(".spinner","PESpin"),
        ("kkrunchy","kkrunchy"),(".mackt","ImpRec rebuilt"),(".obsidium","Obsidium"),
        (".sforce3","StarForce"),(".pelock","PELock"),(".ndata","NSIS installer"),(".arch","Arch"),
    };

    /// <summary>
    /// Matches section names against the packer list, then checks section flags and entropy, where
    /// the entry point lies, and TLS callbacks. The TLS finding points at the first callback only
    /// when it is a discovered function.
    /// </summary>
    private static void Packers(Ctx ctx, PeImage pe, NativeProgram prog, byte[] bytes)
    {
        var r = ctx.R;
        // hit holds packer names already reported, so UPX0 and UPX1 in one file give a single UPX
        // entry.
        var hit = new HashSet<string>();
        foreach (var s in pe.Sections)
        {
            foreach (var (sec, name) in PackerSections)
                if (s.Name.Equals(sec, StringComparison.OrdinalIgnoreCase) && hit.Add(name))
                {
                    // The entry whose name contains "installer" (NSIS) gets Low and is listed as a
                    // protection without a finding.
                    bool installer = name.Contains("installer");
                    // Virtualizing protectors get High and other packers get Medium.
                    var sev = name is "VMProtect" or "Themida/WinLicense" or "Enigma Protector" or "Obsidium" ? Severity.High
                        : installer ? Severity.Low : Severity.Medium;
                    r.Protections.Add(new ProtectionInfo { Name = name, Evidence = "section " + s.Name, Severity = sev });
                    string why = name switch
                    {
                        "UPX" => Lang.L("مضغوط بـ UPX, سهل يتفك: اضغط زر UNPACK فوق (يحتاج upx.exe جنب الأداة) وبعدها يطلع الكود الحقيقي.", "Packed with UPX, easy to unpack: press UNPACK above (needs upx.exe next to the tool) and the real code appears."),
                        "VMProtect" or "Themida/WinLicense" => Lang.L("حماية Virtualization قوية، الكود الحقيقي متحوّل لآلة افتراضية خاصة. التحليل الستاتيك يشوف الأجزاء الظاهرة بس.", "Strong virtualization protection, the real code is converted to a private virtual machine. Static analysis only sees the visible parts."),
                        _ => Lang.L("محمي/مضغوط بـ ", "Protected/packed with ") + name + Lang.L(", الكود الحقيقي يتفك بالذاكرة وقت التشغيل.", ", the real code is unpacked in memory at runtime.")
                    };
                    if (!installer) ctx.Add("packer:" + name, sev, "OBFUSCATION", "Packed with " + name, why, "packer.known", 0, 0, "section " + s.Name, "");
                }
        }
        // suspicious flags
        foreach (var s in pe.Sections)
        {
            // Every writable and executable section calls Add under the same id with no function,
            // so Hits counts each one but only the first appears as a finding.
            if (s.IsExecutable && s.IsWritable)
                ctx.Add("sec:wx", Severity.Medium, "OBFUSCATION", "Writable + executable section (" + s.Name + ")",
                    Lang.L("قسم قابل للكتابة والتنفيذ مع بعض، نمط الـ Packers والكود اللي يعدل نفسه.", "Section is both writable and executable, packer and self-modifying code pattern."), "packer.heuristic", 0, 0, s.Name + " " + s.Flags, "");
            // Executable sections larger than 4096 raw bytes with entropy above 7.2 are reported
            // as packed or encrypted code.
            if (s.IsExecutable && s.Entropy > 7.2 && s.RawSize > 4096)
                ctx.Add("sec:entropy", Severity.Medium, "OBFUSCATION", $"Encrypted/packed code section ({s.Name}, entropy {s.Entropy:0.00})",
                    Lang.L("قسم الكود عشوائي البيانات (Entropy عالية), الكود مشفّر أو مضغوط.", "Code section has random-looking data (high entropy), the code is encrypted or compressed."), "packer.heuristic", 0, 0, $"{s.Name} entropy {s.Entropy:0.00}", "");
        }
        // entry point section
        var epSec = pe.SectionOfRva(pe.EntryRva);
        // An entry RVA that lies in no section gives a High finding; otherwise a non-executable
        // entry section, or an EXE starting in the last of several sections, gives Medium.
        if (epSec == null)
            ctx.Add("ep:outside", Severity.High, "OBFUSCATION", "Entry point outside all sections",
                Lang.L("نقطة البداية برا الأقسام، تلاعب بالهيدر.", "Entry point is outside all sections, header tampering."), "packer.heuristic", 0, 0, "0x" + pe.EntryVa.ToString("X"), "");
        else if (!epSec.IsExecutable || pe.Sections.Count > 1 && ReferenceEquals(epSec, pe.Sections[^1]) && !pe.IsDll)
            ctx.Add("ep:odd", Severity.Medium, "OBFUSCATION", "Entry point in unusual section (" + epSec.Name + ")",
                Lang.L("البرنامج يبدأ من قسم غير معتاد (آخر قسم أو غير قابل للتنفيذ), نمط الـ Packers.", "The program starts in an unusual section (the last one or non-executable), packer pattern."), "packer.heuristic", 0, 0, epSec.Name, "");
        // TLS callbacks
        if (pe.TlsCallbacks.Count > 0)
            ctx.Add("tls", Severity.Low, "EVASION", $"{pe.TlsCallbacks.Count} TLS callback(s)",
                Lang.L("دوال TLS تشتغل قبل نقطة البداية (Main). عادي في Rust و MinGW و Delphi، وأحياناً يستخدم للـ Anti-debug.", "TLS callbacks run before the entry point (Main). Normal in Rust, MinGW and Delphi, sometimes used for anti-debug."), "",
                prog.Functions.ContainsKey(pe.TlsCallbacks[0]) ? pe.TlsCallbacks[0] : 0, 0, string.Join(", ", pe.TlsCallbacks.Select(v => "0x" + v.ToString("X"))), "");
        // Non-x86 images only get an informational protection note here.
        if (!pe.IsX86Family)
            r.Protections.Add(new ProtectionInfo { Name = "Non-x86 binary (" + pe.MachineName + ")", Evidence = "disassembly not available, imports/strings/resources only", Severity = Severity.Info });
    }

    // ──────────── compiler guess
    private static string Compiler(PeImage pe, NativeProgram prog, byte[] bytes)
    {
        // Has searches the whole file for the ASCII marker on every call; the checks run in order
        // and the first match wins, so a PyInstaller build that also has a Rich header is named
        // PyInstaller, not MSVC.
        bool Has(string s) => bytes.AsSpan().IndexOf(Encoding.ASCII.GetBytes(s)) >= 0;
        // Section names are compared case-insensitively.
        var secs = pe.Sections.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (secs.Contains(".symtab") || Has("Go build ID:") || Has("runtime.gopanic")) return "Go";
        if (Has("/rustc/") || Has("rust_panic") || Has("RUST_BACKTRACE")) return "Rust";
        // CODE and DATA sections together count as Delphi evidence even without a vendor string.
        if (Has("Embarcadero") || Has("Borland") || secs.Contains("CODE") && secs.Contains("DATA")) return "Delphi / C++Builder";
        if (Has("AU3!EA06") || Has("AutoIt v3")) return "AutoIt (compiled script)";
        if (Has("@nimGC") || Has("fatal.nim") || Has("nimMain")) return "Nim";
        if (Has("_MEIPASS") || Has("pyi-runtime-tmpdir") || Has("PyInstaller")) return "Python (PyInstaller)";
        if (Has("Nuitka") || Has("__compiled__")) return "Python (Nuitka)";
        if (Has("Nullsoft Install System") || secs.Contains(".ndata")) return "NSIS installer";
        if (Has("Inno Setup")) return "Inno Setup installer";
        // The .CRT plus .tls section test counts as MinGW only when the image has no Rich header.
        if (Has("GCC: (") || Has("mingw") || secs.Contains(".CRT") && secs.Contains(".tls") && pe.Rich.Count == 0) return "GCC / MinGW";
        // Any Rich header is taken as MSVC; linker 14.x is split by minor version, so 14.29 gives
        // VS2019 and 14.30 gives VS2022, and unlisted majors show the raw version.
        if (pe.Rich.Count > 0)
        {
            var cl = pe.LinkerMajor switch
            {
                14 => pe.LinkerMinor >= 30 ? "VS2022" : pe.LinkerMinor >= 20 ? "VS2019" : pe.LinkerMinor >= 10 ? "VS2017" : "VS2015",
                12 => "VS2013", 11 => "VS2012", 10 => "VS2010", 9 => "VS2008", 8 => "VS2005", _ => $"linker {pe.LinkerMajor}.{pe.LinkerMinor}"
            };
            return $"MSVC C/C++ ({cl}, Rich: {pe.Rich.Count} tools)";
        }
        return $"unknown (linker {pe.LinkerMajor}.{pe.LinkerMinor})";
    }

    // ──────────── resources + overlay
    private static void ResourcesAndOverlay(Ctx ctx, PeImage pe, byte[] bytes)
    {
        // Each resource is listed with its size, entropy and a kind from Kind; one whose data
        // starts with MZ is Critical, and a high-entropy binary blob is High.
        foreach (var res in pe.Resources)
        {
            // The name is type/name with a nonzero language id appended, e.g. "RCDATA/101 [1033]".
            var re = new ResourceEntry
            {
                Name = res.Type + "/" + res.Name + (res.Lang != 0 ? $" [{res.Lang}]" : ""),
                Size = res.Data.Length, Entropy = Analyzer.Entropy(res.Data),
                Data = res.Data, Kind = Kind(res.Data, res.Type)
            };
            ctx.R.Resources.Add(re);
            if (re.Kind == "PE executable")
            {
                re.Severity = Severity.Critical; re.Note = Lang.L("ملف تنفيذي كامل داخل الريسورس", "complete executable inside the resource");
                ctx.Add("res:pe", Severity.Critical, "PAYLOAD", "Executable embedded in resource " + re.Name,
                    Lang.L("ملف EXE/DLL مخبى في الريسورسز، البرنامج يطلعه ويشغله (Dropper).", "EXE/DLL hidden in the resources, the program extracts and runs it (Dropper)."), "payload.embedded", 0, 0, re.Name, "");
            }
            else if (re.Kind == "binary" && re.Entropy > 7.2 && re.Size > 4096 && res.Type is "RCDATA" or "BIN" or "DATA" ||
                     (res.Type.Length > 0 && !char.IsDigit(res.Type[0]) && re.Kind == "binary" && re.Entropy > 7.4 && re.Size > 8192))
            {
                // Reached for binary RCDATA, BIN or DATA resources over 4096 bytes with entropy
                // above 7.2, or for binary resources of any type whose name does not start with a
                // digit that are over 8192 bytes with entropy above 7.4.
                re.Severity = Severity.High; re.Note = Lang.L("مشفر أو مضغوط", "encrypted or compressed");
                ctx.Add("res:enc", Severity.High, "PAYLOAD", "Encrypted resource " + re.Name,
                    Lang.L("ريسورس عشوائي البيانات، غالباً بايلود مشفر يتفك وقت التشغيل.", "Random-looking resource data, usually an encrypted payload decoded at runtime."), "resource.encrypted", 0, 0, $"{re.Name} entropy {re.Entropy:0.00}", "");
            }
        }
        if (pe.OverlaySize > 0)
        {
            // At most 64 MiB of the overlay is copied for kind, entropy and storage, while Size
            // keeps the full length, so on larger overlays the entropy describes only that first
            // part.
            int n = (int)Math.Min(pe.OverlaySize, 64 << 20);
            var ov = new byte[n]; Buffer.BlockCopy(bytes, (int)pe.OverlayOffset, ov, 0, n);
            var re = new ResourceEntry { Name = "[overlay]", Size = pe.OverlaySize, Entropy = Analyzer.Entropy(ov), Data = ov, Kind = Kind(ov, "") };
            ctx.R.Resources.Add(re);
            // The overlay uses the same MZ test and the resource thresholds of 7.2 entropy and
            // 4096 bytes.
            if (re.Kind == "PE executable")
            {
                re.Severity = Severity.Critical; re.Note = Lang.L("ملف تنفيذي ملصوق بآخر البرنامج", "executable appended to the end of the program");
                ctx.Add("ovl:pe", Severity.Critical, "PAYLOAD", "Executable appended after the image (overlay)",
                    Lang.L("فيه برنامج ثاني ملصوق بآخر الملف، Binder/Dropper كلاسيكي.", "Another program is appended to the end of the file, classic Binder/Dropper."), "payload.embedded", 0, 0, $"{pe.OverlaySize:N0} bytes at 0x{pe.OverlayOffset:X}", "");
            }
            else if (re.Entropy > 7.2 && re.Size > 4096 && re.Kind == "binary")
            {
                re.Severity = Severity.High; re.Note = Lang.L("بيانات مشفرة في آخر الملف", "encrypted data at the end of the file");
                ctx.Add("ovl:enc", Severity.High, "PAYLOAD", "Encrypted overlay",
                    Lang.L("بيانات مشفرة ملصوقة بآخر البرنامج، غالباً بايلود أو إعدادات مخفية.", "Encrypted data appended to the end of the program, usually a payload or hidden configuration."), "resource.encrypted", 0, 0, $"{pe.OverlaySize:N0} bytes · entropy {re.Entropy:0.00}", "");
            }
        }
    }

    /// <summary>
    /// The MZ test comes first and needs at least 64 bytes, so an executable stored under any
    /// resource type is still found. Known resource types are named next, then leading magic bytes
    /// are checked, then "Nullsoft" in the first 64 bytes, and a leading &lt; or { means text.
    /// </summary>
    private static string Kind(byte[] d, string type)
    {
        if (d.Length >= 64 && d[0] == 'M' && d[1] == 'Z') return "PE executable";
        if (type is "ICON" or "GROUP_ICON" or "CURSOR" or "GROUP_CURSOR") return type.ToLowerInvariant();
        if (type == "MANIFEST") return "manifest";
        if (type == "VERSION") return "version info";
        if (type == "STRING") return "string table";
        if (type is "DIALOG" or "MENU" or "ACCELERATOR") return type.ToLowerInvariant();
        if (d.Length >= 4 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G') return "PNG image";
        if (d.Length >= 3 && d[0] == 0xFF && d[1] == 0xD8) return "JPEG image";
        if (d.Length >= 2 && d[0] == 'B' && d[1] == 'M') return "bitmap";
        if (d.Length >= 2 && d[0] == 'P' && d[1] == 'K') return "ZIP archive";
        if (d.Length >= 2 && d[0] == 0x1F && d[1] == 0x8B) return "GZIP";
        if (d.Length >= 2 && d[0] == '7' && d[1] == 'z') return "7z archive";
        if (d.Length >= 3 && d[0] == 'R' && d[1] == 'a' && d[2] == 'r') return "RAR archive";
        if (d.Length >= 8 && Encoding.ASCII.GetString(d, 0, Math.Min(d.Length, 64)).Contains("Nullsoft")) return "NSIS data";
        if (d.Length >= 1 && (d[0] == '<' || d[0] == '{')) return "text / markup";
        return "binary";
    }

    // ──────────── .NET single-file bundles and embedded PEs with full source
    private static void EmbeddedCode(Ctx ctx, NativeResult res, byte[] bytes)
    {
        // Bundle assemblies go into res.Embedded first and the carve loop appends after them, so
        // every entry past bundle.Count is a carved resource or overlay assembly; the count and
        // Skip below depend on that order.
        var bundle = Embedded.DotNetBundle(bytes, out var files);
        res.BundleFiles = files;
        foreach (var a in bundle) res.Embedded.Add(a);
        if (bundle.Count > 0)
        {
            ctx.R.Protections.Add(new ProtectionInfo { Name = ".NET single-file bundle", Evidence = $"{bundle.Count} managed assemblies inside ({files.Count} files)", Severity = Severity.Info });
            ctx.Add("embed:bundle", Severity.Medium, "PAYLOAD", $".NET program packed as native exe ({bundle.Count} assemblies)",
                Lang.L("الملف شكله Native لكنه برنامج .NET مغلّف (Single-file). السورس الكامل متاح: دبل كلك على أي Assembly تحت \"Embedded .NET\" في الشجرة ويفتح لك C# كامل.", "The file looks native but it's a bundled .NET program (single-file). Full source is available: double-click any assembly under \"Embedded .NET\" in the tree to open full C#."), "embed.dotnet", 0, 0, string.Join(", ", bundle.Select(b => b.Name).Take(6)), "");
        }
        // managed PEs found as RCDATA / overlay pieces
        foreach (var r in ctx.R.Resources.Where(r => r.Data != null && r.Kind == "PE executable"))
            foreach (var (off, pb) in Embedded.CarvePe(r.Data!, 4))
                if (Embedded.IsDotNetPe(pb))
                    res.Embedded.Add(new EmbeddedAssembly { Name = r.Name + (off > 0 ? $"+0x{off:X}" : "") + ".dll", Source = "resource / overlay", Data = pb });
        // This finding fires only when carving added assemblies; carved names are the resource
        // name plus "+0x" and the offset when the PE did not start at offset 0, and up to four are
        // shown.
        if (res.Embedded.Count > bundle.Count)
            ctx.Add("embed:net", Severity.Medium, "PAYLOAD", $"Embedded .NET assemblies ({res.Embedded.Count - bundle.Count})",
                Lang.L("فيه برامج .NET مخبية داخل الملف، دبل كلك عليها في الشجرة وتفتح بسورس C# كامل.", "There are .NET programs hidden inside the file, double-click them in the tree to open them with full C# source."), "payload.embedded", 0, 0, string.Join(", ", res.Embedded.Skip(bundle.Count).Select(e => e.Name).Take(4)), "");

        // PyInstaller archive
        var py = Embedded.PyInstaller(bytes);
        if (py != null)
        {
            res.Python = py;
            // Main scripts are archive entries of type 's' whose names do not start with "pyi".
            var scripts = py.Entries.Where(e => e.Type == 's' && !e.Name.StartsWith("pyi")).Select(e => e.Name).ToList();
            // The packed version is split according to its size: 311 reads as 3.11 and 27 as 2.7.
            ctx.R.Protections.Add(new ProtectionInfo { Name = $"PyInstaller (Python {py.PythonVersion / (py.PythonVersion >= 100 ? 100 : 10)}.{py.PythonVersion % (py.PythonVersion >= 100 ? 100 : 10)})", Evidence = $"{py.Entries.Count} archive entries · main: {string.Join(", ", scripts.Take(3))}", Severity = Severity.Info });
            ctx.Add("embed:pyi", Severity.Medium, "PAYLOAD", "Python program (PyInstaller)",
                Lang.L("البرنامج مكتوب بـ Python ومغلّف بـ PyInstaller. EXPORT SOURCE يطلّع لك ملفات .pyc للسكربتات الرئيسية بهيدر جاهز، افتحها بـ pycdc / PyLingual وتطلع السورس.", "The program is written in Python and bundled with PyInstaller. EXPORT SOURCE gives you .pyc files of the main scripts with a ready header, open them with pycdc / PyLingual to get the source."), "embed.python", 0, 0, string.Join(", ", scripts.Take(5)), "");
        }
    }

    /// <summary>
    /// Shared state for one run: every pass reports through Add, which keeps the counters used by
    /// the score and the tag sets used by the behaviour engine apart from the visible finding list.
    /// </summary>
    private sealed class Ctx
    {
        public readonly AnalysisReport R;
        public readonly NativeResult N;
        /// <summary>
        /// Every tag reported anywhere in the image.
        /// </summary>
        public readonly HashSet<string> Tags = new(StringComparer.Ordinal);
        /// <summary>
        /// Counts every Add call per rule id, including calls whose finding is deduplicated.
        /// </summary>
        public readonly Dictionary<string, int> Hits = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds the severity from the latest Add for each id; import rules can arrive under one id
        /// with different capped severities.
        /// </summary>
        public readonly Dictionary<string, Severity> Sev = new(StringComparer.Ordinal);
        /// <summary>
        /// For each function start, the set of tags reported inside that function.
        /// </summary>
        public readonly Dictionary<ulong, HashSet<string>> Scopes = new();
        /// <summary>
        /// Holds "id|function" pairs, so each rule shows at most one finding per function.
        /// </summary>
        private readonly HashSet<string> keys = new(StringComparer.Ordinal);

        public Ctx(NativeResult n)
        {
            N = n;
            R = n.Report;
        }

        /// <summary>
        /// A zero or unknown address reads as "&lt;image&gt;".
        /// </summary>
        public string FuncName(ulong f)
            => f != 0 && N.Program.Functions.TryGetValue(f, out var nf) ? nf.Name : "<image>";

        public void Add(string id, Severity sev, string cat, string title, string why, string tag, ulong func, ulong ip, string evidence, string needle)
        {
            if (!string.IsNullOrEmpty(tag)) Tags.Add(tag);
            // Counters and severity are updated before the dedupe check, so repeated hits still
            // count toward the score.
            Hits[id] = Hits.TryGetValue(id, out var count) ? count + 1 : 1;
            Sev[id] = sev;
            if (func != 0 && !string.IsNullOrEmpty(tag))
            {
                if (!Scopes.TryGetValue(func, out var scope))
                    Scopes[func] = scope = new HashSet<string>(StringComparer.Ordinal);
                scope.Add(tag);
            }
            // Keeps the highest severity per function: Medium, then High, then Low leaves High.
            if (func != 0)
                N.FunctionSeverity[func] = N.FunctionSeverity.TryGetValue(func, out var cur) && cur > sev ? cur : sev;
            // An import rule hit from three call sites in one function gives one finding and a
            // Hits value of 3.
            if (!keys.Add(id + "|" + func)) return;
            // Past 8000 findings new ones are dropped, but counters, tags, scopes and function
            // severities keep updating.
            if (R.Findings.Count > 8000) return;
            // The location adds " @ instruction" only when ip is set and differs from the function
            // start.
            R.Findings.Add(new Finding
            {
                RuleId = id, Severity = sev, Category = cat, Title = title, Description = why,
                Tag = tag ?? "", Evidence = evidence ?? "", Address = func, Needle = needle ?? "",
                Location = func == 0 ? "<image>" : FuncName(func) + (ip != 0 && ip != func ? " @ " + N.Program.Fmt(ip) : "")
            });
        }
    }
}

/*
 * The analysis of a managed module. Run records identity data and hashes, then walks every method
 * body once: loaded strings go through the string rules and IOC patterns, calls through the API
 * rules indexed by declaring type, and the walk also counts calls per method, calli instructions,
 * switch + xor dispatchers and unreadable bodies for ObfuscationDetector. P/Invoke imports go
 * through the native rules and embedded resources are measured and checked for hidden
 * executables. Every hit reports through ScanContext.Add, which feeds the findings, the
 * per-token severity map, the tag sets for BehaviorEngine and the counters for ComputeScore.
 */
using System.Security.Cryptography;
using System.Text;
using dnlib.DotNet;
using dnlib.DotNet.Emit;

namespace InspectSpy.Core;

/// <summary>
/// Stateless entry point: each Run builds its own report and ScanContext, so separate runs share
/// nothing.
/// </summary>
public static class Analyzer
{
    /// <summary>
    /// Turns a null UTF8String, or one with null content, into "" so that callers can compare and
    /// concatenate without null checks.
    /// </summary>
    public static string Str(UTF8String? s) => s?.String ?? "";

    /// <summary>Shannon entropy in bits per byte, from 0 (one value) to 8 (uniform).</summary>
    public static double Entropy(byte[] data)
    {
        // An empty array returns 0 here, before the division by data.Length below could divide by
        // zero.
        if (data.Length == 0) return 0;
        var counts = new int[256];
        // Builds a histogram of the 256 byte values; for example the four bytes 00 00 FF FF give
        // two counts of 2, p = 0.5 each, and an entropy of exactly 1 bit.
        foreach (var b in data) counts[b]++;
        double e = 0;
        foreach (var c in counts)
        {
            // Absent byte values are skipped because Log2(0) is negative infinity and would make
            // the product NaN.
            if (c == 0) continue;
            double p = (double)c / data.Length;
            e -= p * Math.Log2(p);
        }
        return e;
    }

    /// <summary>"Type::Method" with cleaned names.</summary>
    public static string Loc(MethodDef m) => NameUtil.Clean(m.DeclaringType?.FullName) + "::" + NameUtil.Clean(Str(m.Name));

    public static AnalysisReport Run(ModuleDefMD module, string path, byte[] bytes, IProgress<string>? progress)
    {
        var r = new AnalysisReport();
        var ctx = new ScanContext(r);
        Identity(module, path, bytes, r);

        var types = module.GetTypes().ToList();
        r.TypeCount = types.Count;
        r.MethodCount = types.Sum(t => t.Methods.Count);

        progress?.Report("scanning method bodies");
        // callCounts holds, for each method of this module, how often any body calls, constructs
        // or takes a pointer to it; strings keys literals by exact ordinal value so each distinct
        // literal is scanned once.
        var callCounts = new Dictionary<MethodDef, int>();
        var strings = new Dictionary<string, StringEntry>(StringComparer.Ordinal);
        // Imports first, so that the string scan knows which API names are imported.
        foreach (var m in types.SelectMany(t => t.Methods).Where(m => m.ImplMap != null))
            Import(ctx, m);
        foreach (var t in types)
            foreach (var m in t.Methods)
            {
                // Methods without a body, such as abstract or P/Invoke ones, are neither scanned
                // nor counted as broken.
                if (!m.HasBody) continue;
                IList<Instruction> code;
                // dnlib gives an unreadable body as an empty one.
                try { code = m.Body.Instructions; } catch { code = []; }
                // An empty list counts as broken whether reading the body threw or the body really
                // had no instructions.
                if (code.Count == 0) { ctx.BrokenBodies++; continue; }
                Body(ctx, m, code, callCounts, strings);
            }

        progress?.Report("resources");
        // Only embedded resources carry bytes; other resource kinds are skipped.
        foreach (var res in module.Resources.OfType<EmbeddedResource>())
            Resource(ctx, res);

        progress?.Report("protections · behaviors");
        // This runs after every body has been walked, so the call counts and the calli, flattening
        // and broken-body counters are final.
        r.Protections.AddRange(ObfuscationDetector.Detect(module, types, callCounts, ctx));
        r.Behaviors = BehaviorEngine.Build(ctx.Tags, r, ctx.Scopes.Values);
        ComputeScore(r, ctx.Hits, ctx.Sev);
        // Findings are ordered worst first, then by category and title, so the display order is
        // stable.
        r.Findings = r.Findings.OrderByDescending(f => f.Severity).ThenBy(f => f.Category).ThenBy(f => f.Title).ToList();
        r.Strings = r.Strings.OrderByDescending(s => s.Severity).ThenByDescending(s => s.IsFlagged).ToList();
        r.Imports = r.Imports.OrderByDescending(i => i.Severity).ThenBy(i => i.Dll).ThenBy(i => i.Function).ToList();
        return r;
    }

    /// <summary>
    /// The hashes are lowercase hex of the raw file bytes as passed in.
    /// </summary>
    private static void Identity(ModuleDefMD module, string path, byte[] bytes, AnalysisReport r)
    {
        r.FilePath = path;
        r.FileName = Path.GetFileName(path);
        r.FileSize = bytes.Length;
        r.Md5 = Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant();
        r.Sha1 = Convert.ToHexString(SHA1.HashData(bytes)).ToLowerInvariant();
        r.Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // Falls back to the module name when the module has no assembly manifest.
        r.AssemblyName = module.Assembly?.Name.String ?? Str(module.Name);
        r.AssemblyVersion = module.Assembly?.Version?.ToString() ?? "";
        var tfa = module.Assembly?.CustomAttributes.Find("System.Runtime.Versioning.TargetFrameworkAttribute");
        // The first constructor argument of TargetFrameworkAttribute is the framework string; a
        // missing attribute or argument gives "".
        r.TargetFramework = tfa?.ConstructorArguments.Count > 0 ? tfa.ConstructorArguments[0].Value?.ToString() ?? "" : "";
        r.RuntimeVersion = module.RuntimeVersion ?? "";
        r.ModuleKind = module.Kind.ToString();
        // A 32-bit requirement takes precedence over 32-bit preferred; with neither flag set, only
        // the machine name is shown.
        r.Platform = module.Machine.ToString() + (module.Is32BitRequired ? " · 32-bit" : module.Is32BitPreferred ? " · AnyCPU (32-bit preferred)" : "");
        r.IsILOnly = module.IsILOnly;
        r.EntryPoint = module.EntryPoint != null ? Loc(module.EntryPoint) : "";
        r.References = module.GetAssemblyRefs().Select(a => a.FullName).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// sw and xor are per-method flags, so a switch and an xor anywhere in the same body mark the
    /// method as flattened, however far apart they are.
    /// </summary>
    private static void Body(ScanContext ctx, MethodDef m, IList<Instruction> code,
        Dictionary<MethodDef, int> callCounts, Dictionary<string, StringEntry> strings)
    {
        bool sw = false, xor = false;
        foreach (var ins in code)
        {
            switch (ins.OpCode.Code)
            {
                case Code.Switch: sw = true; break;
                case Code.Xor: xor = true; break;
                case Code.Calli: ctx.CalliCount++; break;
                case Code.Ldstr when ins.Operand is string s:
                    // A repeated literal only bumps Uses on its first entry: its Location stays
                    // the first method that loaded it, and no rules rerun, so later methods get no
                    // string findings for it.
                    if (strings.TryGetValue(s, out var seen)) { seen.Uses++; break; }
                    var e = new StringEntry { Value = s, Location = Loc(m), Token = m.MDToken.Raw };
                    strings[s] = e;
                    ctx.R.Strings.Add(e);
                    ScanString(ctx, e, m);
                    break;
                // All five opcodes reference a method; callees in other modules are still matched
                // against the API rules, only the counting below is limited to this module.
                case Code.Call or Code.Callvirt or Code.Newobj or Code.Ldftn or Code.Ldvirtftn when ins.Operand is IMethod callee:
                    if (callee.ResolveMethodDef() is { } md && md.Module == m.Module)
                        callCounts[md] = callCounts.TryGetValue(md, out var n) ? n + 1 : 1;
                    Api(ctx, m, callee);
                    break;
            }
        }
        if (sw && xor) ctx.FlattenedMethods++;
    }

    private static void Api(ScanContext ctx, MethodDef m, IMethod callee)
    {
        var type = callee.DeclaringType?.FullName;
        // Rules are indexed by exact declaring-type full name, so a call to an unlisted type costs
        // one dictionary miss.
        if (type == null || !Rules.ApiByType.TryGetValue(type, out var rules)) return;
        string name = Str(callee.Name), ps = "";
        // The signature text is the comma-joined parameter full names; a failure leaves "", the
        // same text as a parameterless signature.
        try { ps = string.Join(",", callee.MethodSig?.Params.Select(p => p.FullName) ?? Enumerable.Empty<string>()); } catch { }
        // A rule with null Params matches every overload, and each matching rule reports, so one
        // call can raise several findings.
        foreach (var rule in rules)
            if (rule.Method == name && (rule.Params == null || rule.Params == ps))
                ctx.Add(rule.Id, rule.Severity, rule.Category, rule.Title, rule.Why, rule.Tag, m, type + "::" + name, name);
    }

    private static void Flag(StringEntry e, string flag, Severity sev)
    {
        // The first flag always sets; a later one replaces it only when strictly more severe, so
        // ties keep the earlier label.
        if (e.Flag.Length == 0 || sev > e.Severity) { e.Flag = flag; e.Severity = sev; }
    }

    private static void ScanString(ScanContext ctx, StringEntry e, MethodDef m)
    {
        var text = e.Value;
        // Two views of the text go with each finding: the visible form cut to 220 as evidence, and
        // a literal fragment limited to 28 as the needle.
        var ev = NameUtil.Shorten(NameUtil.Visible(text), 220);
        var needle = NameUtil.AsCSharpLiteralFragment(text, 28);
        foreach (var rule in Rules.Strings)
        {
            bool hit;
            // A pattern that throws counts as no match, so one rule cannot stop the scan.
            try { hit = rule.Pattern.IsMatch(text); } catch { hit = false; }
            if (!hit) continue;
            Flag(e, rule.Title, rule.Severity);
            ctx.Add(rule.Id, rule.Severity, rule.Category, rule.Title, rule.Why, rule.Tag, m, ev, needle);
        }
        var url = Rules.Url.Match(text);
        if (url.Success)
        {
            Flag(e, "URL", Severity.Low);
            ctx.Add("ioc:url", Severity.Low, "IOC", "URL", Lang.L("رابط داخل البرنامج، شوف وين يتصل.", "URL inside the program, check where it connects."), "ioc.url", m, url.Value, needle);
        }
        // An API name as a string that no P/Invoke imports is resolved at runtime, as in NativeAnalyzer.
        var dyn = text.Length < 48 ? Rules.MatchNative(text) : null;
        // Only strings under 48 characters are tried, only native rules of High or worse count,
        // and the hit is reported as Medium under a "dyn:" id so it scores apart from a real
        // import of the same API.
        if (dyn != null && dyn.Severity >= Severity.High && !ctx.R.Imports.Any(i => i.Function.Equals(text, StringComparison.OrdinalIgnoreCase)))
        {
            Flag(e, "API name: " + text, Severity.Medium);
            ctx.Add("dyn:" + dyn.Id, Severity.Medium, "EVASION", "API name as a string: " + text,
                Lang.L("اسم API مكتوب كنص ومو موجود في الاستيرادات، يعني يجيبه بالخفاء وقت التشغيل. ", "API name written as a string and missing from the imports, it is resolved covertly at runtime. ") + dyn.Why, "name." + dyn.Tag, m, text, needle);
        }
        var ip = Rules.IPv4.Match(text);
        // Only the first IPv4 match is checked; GoodIp decides from its first group and whether
        // group 2 matched.
        if (ip.Success && Native.NativeAnalyzer.GoodIp(ip.Groups[1].Value, ip.Groups[2].Success))
        {
            Flag(e, "IP address", Severity.Medium);
            ctx.Add("ioc:ip", Severity.Medium, "IOC", "Hard-coded IP", Lang.L("IP ثابت، غالباً سيرفر تحكم (C2).", "Hard-coded IP, usually a command-and-control server (C2)."), "net.ip", m, ip.Value, needle);
        }
        // The filter needs at least 32 characters after trimming and a multiple of 4; for example,
        // 40 characters decode to at most 30 bytes.
        var trim = text.Trim();
        if (trim.Length >= 32 && trim.Length % 4 == 0 && Rules.Base64.IsMatch(trim))
        {
            try
            {
                var raw = Convert.FromBase64String(trim);
                // A decoded "MZ" start is taken as a PE image and outranks the blob check below.
                if (raw.Length > 2 && raw[0] == 'M' && raw[1] == 'Z')
                {
                    e.Decoded = $"[base64] PE EXECUTABLE · {raw.Length:N0} bytes";
                    Flag(e, "Embedded executable", Severity.Critical);
                    ctx.Add("str:b64pe", Severity.Critical, "PAYLOAD", "Executable hidden in a base64 string",
                        Lang.L("نص base64 يحتوي برنامج كامل (MZ)، غالباً Payload يتحمّل بالذاكرة.", "A base64 string holds a whole program (MZ), usually a payload loaded in memory."), "payload.string", m, e.Decoded, needle);
                }
                else if (raw.Length >= 256 && raw.Count(b => b is >= 0x20 and < 0x7F) <= raw.Length * 0.9)
                {
                    // Reached only for at least 256 decoded bytes of which at most 90% are
                    // printable ASCII; for example, 300 bytes with 280 printable (93%) count as
                    // text and are not flagged.
                    e.Decoded = $"[base64] binary · {raw.Length:N0} bytes";
                    Flag(e, "Encoded blob", Severity.Medium);
                    ctx.Add("str:b64blob", Severity.Medium, "PAYLOAD", "Binary data hidden in a base64 string",
                        Lang.L("نص base64 يحتوي بيانات ثنائية، غالباً بايلود مشفّر يتفك وقت التشغيل.", "A base64 string holds binary data, usually an encrypted payload decoded at runtime."), "payload.blob", m, e.Decoded, needle);
                }
            }
            catch (FormatException) { }
        }
    }

    private static void Import(ScanContext ctx, MethodDef m)
    {
        // When the ImplMap name is empty, the function name falls back to the managed method's own
        // name.
        var dll = Str(m.ImplMap.Module?.Name);
        var fn = Str(m.ImplMap.Name);
        if (fn.Length == 0) fn = Str(m.Name);
        var rule = Rules.MatchNative(fn);
        // Every import is listed, matched or not; unmatched ones get Info severity and an empty
        // note.
        ctx.R.Imports.Add(new ImportEntry
        {
            Dll = dll, Function = fn, Location = Loc(m), Note = rule?.Title ?? "",
            Severity = rule?.Severity ?? Severity.Info, Token = m.MDToken.Raw,
        });
        if (rule != null)
            ctx.Add(rule.Id, rule.Severity, rule.Category, rule.Title, rule.Why, rule.Tag, m, dll + "!" + fn, fn);
    }

    private static void Resource(ScanContext ctx, EmbeddedResource res)
    {
        byte[] data;
        // A resource whose bytes cannot be read is left out of Resources entirely.
        try { data = res.CreateReader().ToArray(); } catch { return; }
        string name = Str(res.Name);
        // Kind prefers the ".resources" name over the MZ check, but an MZ resource named that way
        // still raises the executable finding below.
        bool pe = data.Length > 2 && data[0] == 'M' && data[1] == 'Z';
        double entropy = Entropy(data);
        var e = new ResourceEntry
        {
            Name = name, Size = data.Length, Entropy = entropy, Data = data,
            Kind = name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase) ? ".NET resources" : pe ? "PE executable" : "binary",
        };
        ctx.R.Resources.Add(e);
        if (pe)
        {
            e.Severity = Severity.High; e.Note = "embedded executable";
            // With no method the token is 0, so every resource hit of one rule id shares a key:
            // only the first is listed, though Hits counts them all.
            ctx.Add("res:pe", Severity.High, "PAYLOAD", "Executable embedded as a resource",
                Lang.L("برنامج كامل مخبّى داخل الموارد، غالباً يتفك ويشتغل وقت التشغيل.", "A whole program hidden in the resources, usually unpacked and run at runtime."), "payload.embedded", null, name);
        }
        else if (e.Kind == "binary" && entropy > 7.2 && data.Length > 4096)
        {
            // The entropy check applies only to resources of Kind "binary" with entropy above 7.2
            // and more than 4096 bytes.
            e.Severity = Severity.Medium; e.Note = "high entropy (encrypted / packed)";
            ctx.Add("res:entropy", Severity.Medium, "OBFUSCATION", "Encrypted resource",
                Lang.L("مورد بعشوائية عالية، غالباً مشفّر أو مضغوط ويتفك وقت التشغيل.", "A resource with high entropy, usually encrypted or packed and decoded at runtime."), "resource.encrypted", null, $"{name} · entropy {entropy:0.00}");
        }
    }

    /// <summary>
    /// Each rule id weighs its severity, more for repeated hits (up to three times), and each
    /// behaviour its own severity; the sum, capped at 100, gives the score and the verdict.
    /// </summary>
    public static void ComputeScore(AnalysisReport r, Dictionary<string, int> hits, Dictionary<string, Severity> sev)
    {
        // Repeats add weight logarithmically: 2 hits weigh 2 times the severity weight, 4 hits
        // weigh 3, and 8 hits (1 + 3 = 4) are capped at 3.
        double total = 0;
        foreach (var (id, count) in hits)
            total += Rules.Weight(sev[id]) * Math.Min(1 + Math.Log2(count), 3);
        foreach (var b in r.Behaviors) total += Rules.Weight(b.Severity);
        // The total is rounded, then capped at 100.
        r.Score = (int)Math.Min(100, Math.Round(total));
        // The worst behaviour can set the verdict regardless of score; for example, a score of 12
        // with a Critical behaviour gives MALICIOUS.
        var worst = r.Behaviors.Count > 0 ? r.Behaviors.Max(b => b.Severity) : Severity.Info;
        (r.Verdict, r.VerdictArabic, r.VerdictSeverity) =
            r.Score >= 60 || worst == Severity.Critical ? ("MALICIOUS", "خبيث: سلوكيات ضارة واضحة.", Severity.Critical)
            : r.Score >= 30 || worst == Severity.High ? ("SUSPICIOUS", "مشبوه: فيه علامات تحتاج مراجعة.", Severity.High)
            : r.Score >= 8 ? ("CAUTION", "حذر: قدرات حساسة بدون دليل خبث.", Severity.Medium)
            : ("CLEAN", "نظيف: ما فيه علامات خطر.", Severity.Info);
    }

    /// <summary>
    /// Shared state of one run: Add records a finding once per rule and method, while its counters,
    /// tags, scopes and token severities keep updating on every call.
    /// </summary>
    public sealed class ScanContext
    {
        /// <summary>
        /// The report being filled; Add writes findings and token severities into it.
        /// </summary>
        public readonly AnalysisReport R;
        /// <summary>
        /// Run-wide tag set handed to BehaviorEngine.
        /// </summary>
        public readonly HashSet<string> Tags = new(StringComparer.Ordinal);
        /// <summary>
        /// Counts every Add per rule id, including calls whose finding is deduplicated or dropped.
        /// </summary>
        public readonly Dictionary<string, int> Hits = new(StringComparer.Ordinal);
        /// <summary>
        /// The last severity passed for an id wins, and ComputeScore weighs that one.
        /// </summary>
        public readonly Dictionary<string, Severity> Sev = new(StringComparer.Ordinal);
        /// <summary>Tag set per method and per declaring type, keyed by token.</summary>
        public readonly Dictionary<uint, HashSet<string>> Scopes = new();
        public int FlattenedMethods, CalliCount, BrokenBodies;
        /// <summary>
        /// Holds "id|token" keys so each rule appears at most once per method.
        /// </summary>
        private readonly HashSet<string> keys = new(StringComparer.Ordinal);

        public ScanContext(AnalysisReport r) => R = r;

        public void Add(string id, Severity sev, string cat, string title, string why, string tag, MethodDef? m, string evidence, string needle = "")
        {
            // Tags are collected even for calls that end up not adding a finding.
            if (!string.IsNullOrEmpty(tag)) Tags.Add(tag);
            Hits[id] = Hits.TryGetValue(id, out var count) ? count + 1 : 1;
            Sev[id] = sev;
            uint token = m?.MDToken.Raw ?? 0;
            if (m != null)
            {
                // Each tag goes into two scopes, the method token and its declaring type token; a
                // method without a declaring type uses 0.
                if (!string.IsNullOrEmpty(tag))
                    foreach (var scope in new[] { token, m.DeclaringType?.MDToken.Raw ?? 0 })
                    {
                        if (!Scopes.TryGetValue(scope, out var set)) Scopes[scope] = set = new(StringComparer.Ordinal);
                        set.Add(tag);
                    }
                // Keeps the highest severity seen for each method token.
                R.TokenSeverity[token] = R.TokenSeverity.TryGetValue(token, out var cur) && cur > sev ? cur : sev;
            }
            // New findings stop once more than 8000 exist (at most 8001), while the counters, tags
            // and severities above still update.
            if (!keys.Add(id + "|" + token) || R.Findings.Count > 8000) return;
            R.Findings.Add(new Finding
            {
                RuleId = id, Severity = sev, Category = cat, Title = title, Description = why, Tag = tag ?? "",
                Evidence = evidence ?? "", Location = m != null ? Loc(m) : "", Token = token, Needle = needle ?? "",
            });
        }
    }
}

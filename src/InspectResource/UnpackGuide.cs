/*
 * Holds a fixed, bilingual table of protections and a separate table of download links, and
 * resolves a detected protection name to a row of either one. Lookup and LinksFor each scan their
 * table with a case-insensitive substring test in both directions and return the first hit, or
 * null. ForReport passes an AnalysisReport's protections through Lookup in turn. When none of them
 * matches but something was detected or the binary is native, it falls back to a newly built
 * generic entry. The Entry text properties call Lang.L on every read, so the shown language is
 * chosen when the text is read, not when the table is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InspectSpy.Core;

namespace InspectResource;

/// <summary>
/// Unpacking guide for INTRUSIVE / deep protections (obfuscators, packers, VM, protectors).
/// This is EDUCATIONAL information, provided ONLY for legitimate analysis of software the
/// user OWNS (their own assemblies), so they learn the techniques and their limits.
/// </summary>
public static class UnpackGuide
{
    /// <summary>
    /// Shared kind labels, so every entry of a category carries the same KindEn and KindAr text.
    /// Changing a pair here relabels all rows that use it. Rows with their own kind text, such as
    /// the embedded-DLL row, pass literals instead.
    /// </summary>
    private const string Obf  = "obfuscator";
    private const string ObfAr = "مشوّش (Obfuscator)";
    private const string Pak  = "packer";
    private const string PakAr = "ضاغط/باكر (Packer)";
    private const string Vm   = "virtualizer";
    private const string VmAr = "محوّل افتراضي (VM)";
    private const string Lic  = "licensing / protector";
    private const string LicAr = "حماية/ترخيص";

    /// <summary>
    /// One row of the guide. Its fields are public and mutable, and Lookup hands out the shared
    /// instances stored in Db. A caller that edits a returned entry therefore changes what every
    /// later lookup sees. Each Ar/En pair feeds a read-only property that passes both texts to
    /// Lang.L.
    /// </summary>
    public sealed class Entry
    {
        /// <summary>
        /// Lookup matches this as a case-insensitive substring in either direction. A very short
        /// Name would therefore capture any detected name that merely contains those letters.
        /// </summary>
        public string Name     = "";
        public string KindAr   = "";
        public string KindEn   = "";
        public string Kind => Lang.L(KindAr, KindEn);
        /// <summary>
        /// Free text that is shown to the user and never parsed here. Rows use values such as
        /// ".NET", "Native x86/x64" and ".NET + Native".
        /// </summary>
        public string Target   = "";   // .NET / Native / Both
        /// <summary>
        /// Every row in Db and in Generic sets a value from 1 to 5. The value is displayed through
        /// HardnessText and is never validated.
        /// </summary>
        public int    Hardness;        // 1 .. 5
        public string TechAr   = "";
        public string TechEn   = "";
        public string Tech => Lang.L(TechAr, TechEn);
        /// <summary>
        /// Display text only. The download URL for the tool is kept in LinkDb, and this field is
        /// not used to find it.
        /// </summary>
        public string Tool     = "";   // recommended tool
        public string HowAr    = "";
        public string HowEn    = "";
        public string How  => Lang.L(HowAr, HowEn);
        /// <summary>
        /// Both switches map the same way. Values 1 to 4 each get their own word, and the discard
        /// arm takes 5 and everything else. An entry that never set Hardness (0) or one given 9
        /// therefore shows as "very hard".
        /// </summary>
        public string HardnessText => Lang.L(Hardness switch { 1 => "سهل", 2 => "بسيط", 3 => "متوسط", 4 => "صعب", _ => "صعب جدًا" },
                                              Hardness switch { 1 => "easy", 2 => "light", 3 => "moderate", 4 => "hard", _ => "very hard" });
    }

    // ── Download links: where to find the FREE unpacker/deobfuscator itself, plus the source
    //    of the protector itself.
    public sealed record Links(string Source, string Tool, string ToolUrl);

    /// <summary>
    /// Link rows keyed by a short protection name. Source is an empty string where no home page is
    /// listed. LinksFor scans the pairs instead of indexing, so the case-insensitive comparer
    /// mainly affects construction: the index initializer overwrites silently, and two keys
    /// differing only in case would leave one row. Keys do not always equal Db names, because some
    /// are shorter. The both-way substring test bridges them, so a shorter key is found from the
    /// longer Db name that contains it. The last two keys equal the names Generic produces.
    /// </summary>
    private static readonly Dictionary<string, Links> LinkDb = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ConfuserEx"]   = new("https://github.com/mkaring/ConfuserEx",            "de4dot-cex",   "https://github.com/ViRb3/de4dot-cex"),
        ["Dotfuscator"]  = new("https://www.preemptive.com/products/dotfuscator/", "de4dot",        "https://github.com/de4dot/de4dot"),
        ["SmartAssembly"]= new("https://www.red-gate.com/products/smartassembly/", "de4dot",        "https://github.com/de4dot/de4dot"),
        ["Babel.NET"]    = new("https://www.babelfor.net/",                         "de4dot",        "https://github.com/de4dot/de4dot"),
        ["Yano"]         = new("",                                                  "de4dot",        "https://github.com/de4dot/de4dot"),
        ["Crypto Obfuscator"] = new("https://www.ssware.com/cryptoobfuscator/cryptoobfuscator.htm", "de4dot", "https://github.com/de4dot/de4dot"),
        ["Goliath.NET"]  = new("",                                                  "de4dot",        "https://github.com/de4dot/de4dot"),
        ["Xenocode"]     = new("",                                                  "de4dot",        "https://github.com/de4dot/de4dot"),
        ["Spices.Net"]   = new("https://www.9rays.net/",                            "de4dot",        "https://github.com/de4dot/de4dot"),
        ["DNGuard"]      = new("http://www.dnguard.net/",                           "dnSpyEx (manual)", "https://github.com/dnSpyEx/dnSpy"),
        ["Agile.NET"]    = new("https://www.secureteam.net/",                       "de4dot",        "https://github.com/de4dot/de4dot"),
        ["DotNetPatcher"]= new("",                                                  "de4dot",        "https://github.com/de4dot/de4dot"),
        ["dotNetProtector"]= new("https://www.dnprotector.com/",                   "de4dot",        "https://github.com/de4dot/de4dot"),
        ["Eazfuscator"]  = new("https://www.gapotchenko.com/eazfuscator.net",       "EazFixer",      "https://github.com/HoLLy-HaCKeR/EazFixer"),
        ["NETGuard"]     = new("",                                                  "de4dot-cex",    "https://github.com/ViRb3/de4dot-cex"),
        ["Beds Protector"]= new("",                                                 "de4dot-cex",    "https://github.com/ViRb3/de4dot-cex"),
        ["BitMono"]      = new("https://github.com/sunnamed434/BitMono",            "dnSpyEx",       "https://github.com/dnSpyEx/dnSpy"),
        ["KoiVM"]        = new("https://github.com/Loksie/KoiVM-Virtualization",    "OldRod",        "https://github.com/Washi1337/OldRod"),
        ["VMProtect"]    = new("https://vmpsoft.com/",                              "x64dbg",        "https://x64dbg.com/"),
        ["Themida"]      = new("https://www.oreans.com/Themida.php",                "x64dbg + Scylla","https://github.com/NtQuery/Scylla"),
        ["ArmDot"]       = new("https://www.armdot.com/",                           "dnSpyEx (manual)", "https://github.com/dnSpyEx/dnSpy"),
        ["Obfuscar"]     = new("https://github.com/obfuscar/obfuscar",              "de4dot",        "https://github.com/de4dot/de4dot"),
        ["MaxtoCode"]    = new("http://www.maxtocode.com/",                         "MegaDumper",    "https://github.com/CodeCracker-Tools/MegaDumper"),
        ["Skater"]       = new("https://www.rustemsoft.com/skater_net_obfuscator.htm", "de4dot",       "https://github.com/de4dot/de4dot"),
        ["ILProtector"]  = new("https://www.ilprotector.com/",                       "ILProtectorUnpacker", "https://github.com/Charterino/ILProtectorUnpacker"),
        ["Costura"]      = new("https://github.com/Fody/Costura",                  "dnSpyEx",       "https://github.com/dnSpyEx/dnSpy"),
        [".NET Reactor"] = new("https://www.eziriz.com/dotnet_reactor.htm",          "Inspect Scope / de4dot", "https://github.com/de4dot/de4dot"),
        ["UPX"]          = new("https://upx.github.io/",                            "upx -d",        "https://upx.github.io/"),
        ["ASPack"]       = new("http://www.aspack.com/",                            "x64dbg + Scylla","https://github.com/NtQuery/Scylla"),
        ["Enigma"]       = new("https://enigmaprotector.com/",                      "x64dbg",        "https://x64dbg.com/"),
        ["Native packer"]    = new("", "x64dbg + Scylla", "https://github.com/NtQuery/Scylla"),
        [".NET obfuscation"] = new("", "de4dot", "https://github.com/de4dot/de4dot"),
    };

    /// <summary>The source + the free tool for a protection (tolerant match), or null.</summary>
    public static Links? LinksFor(string name)
    {
        // Null, empty and whitespace-only names return null before the scan. An empty string is
        // contained in every key, so letting it through would return whichever pair is enumerated
        // first.
        if (string.IsNullOrWhiteSpace(name)) return null;
        // The first pair where either string contains the other wins. A detected name followed by
        // a version suffix still reaches its shorter key, and a short fragment reaches a longer
        // key that contains it. When several keys overlap the name, the result depends on the
        // dictionary's enumeration order.
        foreach (var kv in LinkDb)
            if (name.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0 ||
                kv.Key.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                return kv.Value;
        // Reached only when no key and the name overlap in either direction.
        return null;
    }

    /// <summary>
    /// Order is significant: Lookup returns the first overlapping row, so moving rows can change
    /// which entry a detected name resolves to. Rows that describe a relative of an earlier row
    /// come after it. A name that mentions both therefore resolves to the earlier row.
    /// </summary>
    private static readonly Entry[] Db =
    {
        new Entry { Name = "ConfuserEx", KindAr = ObfAr, KindEn = Obf, Target = ".NET", Hardness = 3,
            TechAr = "تشفير ثوابت/نصوص + تدفّق تحكّم + استدعاءات وكيلة (proxy) + حماية anti-tamper.",
            TechEn = "constant/string encryption + control-flow + proxy calls + anti-tamper.",
            Tool = "de4dot-cex",
            HowAr = "افتحه بـ de4dot-cex (نسخة de4dot لـ ConfuserEx)؛ يفك الثوابت ويرجّع التدفّق. بعدها حلّله في TORDAREL Scope.",
            HowEn = "run de4dot-cex (the ConfuserEx fork of de4dot); it strips constants and restores flow, then analyse in TORDAREL Scope." },

        new Entry { Name = "Dotfuscator", KindAr = ObfAr, KindEn = Obf, Target = ".NET", Hardness = 2,
            TechAr = "تشويش أسماء + تشفير نصوص + تدفّق تحكّم (PreEmptive).",
            TechEn = "name mangling + string encryption + control flow (PreEmptive).",
            Tool = "de4dot",
            HowAr = "de4dot يتعرّف عليه ويفكّه مباشرة.",
            HowEn = "de4dot recognises and cleans it directly." },

        new Entry { Name = "SmartAssembly", KindAr = ObfAr, KindEn = Obf, Target = ".NET", Hardness = 2,
            TechAr = "تشويش أسماء + تشفير نصوص/موارد + دمج assemblies + ضغط (Red Gate).",
            TechEn = "name mangling + string/resource encryption + assembly merge + compression (Red Gate).",
            Tool = "de4dot",
            HowAr = "de4dot يفكّه ويطلّع الـ assemblies المدموجة.",
            HowEn = "de4dot cleans it and pulls out the merged assemblies." },

        new Entry { Name = "Babel.NET", KindAr = ObfAr, KindEn = Obf, Target = ".NET", Hardness = 3,
            TechAr = "تشفير نصوص + تدفّق تحكّم + تشويش أسماء.",
            TechEn = "string encryption + control flow + name mangling.",
            Tool = "de4dot", HowAr = "de4dot (دعم Babel موجود).", HowEn = "de4dot (has Babel support)." },

        new Entry { Name = "Yano", KindAr = ObfAr, KindEn = Obf, Target = ".NET", Hardness = 2,
            TechAr = "تشويش أسماء + تدفّق تحكّم.", TechEn = "name mangling + control flow.",
            Tool = "de4dot", HowAr = "de4dot.", HowEn = "de4dot." },

        new Entry { Name = "Crypto Obfuscator", KindAr = ObfAr, KindEn = Obf, Target = ".NET", Hardness = 3,
            TechAr = "تشفير نصوص/موارد + تشويش أسماء + تدفّق تحكّم.", TechEn = "string/resource encryption + name mangling + control flow.",
            Tool = "de4dot", HowAr = "de4dot يتعرّف عليه.", HowEn = "de4dot recognises it." },

        new Entry { Name = "Goliath.NET", KindAr = ObfAr, KindEn = Obf, Target = ".NET", Hardness = 4,
            TechAr = "تشويش ثقيل + أحيانًا محاكاة جزئية.", TechEn = "heavy obfuscation, partial virtualization.",
            Tool = "de4dot", HowAr = "de4dot يفكّ أغلبه؛ الباقي يدوي في dnSpy.", HowEn = "de4dot clears most; the rest manually in dnSpy." },

        new Entry { Name = "Xenocode", KindAr = ObfAr, KindEn = Obf, Target = ".NET", Hardness = 2,
            TechAr = "تشويش أسماء.", TechEn = "name mangling.", Tool = "de4dot", HowAr = "de4dot.", HowEn = "de4dot." },

        new Entry { Name = "Spices.Net", KindAr = ObfAr, KindEn = Obf, Target = ".NET", Hardness = 2,
            TechAr = "تشويش أسماء + تدفّق تحكّم.", TechEn = "name mangling + control flow.",
            Tool = "de4dot", HowAr = "de4dot.", HowEn = "de4dot." },

        new Entry { Name = "DNGuard HVM", KindAr = VmAr, KindEn = Vm, Target = ".NET + Native", Hardness = 5,
            TechAr = "runtime أصلي (native) يشفّر أجسام الدوال ويشغّلها عبر VM — من أصعب الأنواع.",
            TechEn = "native runtime that encrypts method bodies and runs them through a VM — one of the hardest.",
            Tool = "dnSpy + x64dbg (يدوي)",
            HowAr = "ما فيه أداة تلقائية موثوقة؛ الطريقة dump وقت التشغيل من الذاكرة ثم ترقيع يدوي.",
            HowEn = "no reliable automatic tool; approach is a runtime memory dump then manual fixing." },

        new Entry { Name = "Agile.NET", KindAr = ObfAr, KindEn = Obf, Target = ".NET", Hardness = 3,
            TechAr = "تشفير نصوص + حماية أجسام الدوال (CliSecure).", TechEn = "string encryption + method-body protection (CliSecure).",
            Tool = "de4dot", HowAr = "de4dot فيه دعم Agile.NET.", HowEn = "de4dot has Agile.NET support." },

        new Entry { Name = "DotNetPatcher", KindAr = ObfAr, KindEn = Obf, Target = ".NET", Hardness = 3,
            TechAr = "تشفير + تشويش.", TechEn = "encryption + obfuscation.", Tool = "de4dot", HowAr = "de4dot.", HowEn = "de4dot." },

        new Entry { Name = "dotNetProtector", KindAr = LicAr, KindEn = Lic, Target = ".NET", Hardness = 3,
            TechAr = "حماية أجسام الدوال + تشفير.", TechEn = "method-body protection + encryption.",
            Tool = "de4dot / dump يدوي", HowAr = "de4dot أو dump من الذاكرة.", HowEn = "de4dot, or a memory dump." },

        new Entry { Name = "Eazfuscator.NET", KindAr = ObfAr, KindEn = Obf, Target = ".NET", Hardness = 4,
            TechAr = "تشفير نصوص بـ VM داخلي + أسماء بحروف متشابهة (homoglyph).", TechEn = "VM-based string encryption + homoglyph names.",
            Tool = "EazFixer / de4dot", HowAr = "النسخ القديمة de4dot؛ الجديدة EazFixer (يفكّ النصوص ديناميكيًا).", HowEn = "older builds: de4dot; newer: EazFixer (resolves strings dynamically)." },

        new Entry { Name = "NETGuard", KindAr = ObfAr, KindEn = Obf, Target = ".NET", Hardness = 3,
            TechAr = "مبني غالبًا على ConfuserEx.", TechEn = "usually ConfuserEx-based.",
            Tool = "de4dot-cex", HowAr = "عامله معاملة ConfuserEx: de4dot-cex.", HowEn = "treat as ConfuserEx: de4dot-cex." },

        new Entry { Name = "Beds Protector", KindAr = ObfAr, KindEn = Obf, Target = ".NET", Hardness = 3,
            TechAr = "مبني على ConfuserEx.", TechEn = "ConfuserEx-based.",
            Tool = "de4dot-cex", HowAr = "de4dot-cex.", HowEn = "de4dot-cex." },

        new Entry { Name = "BitMono", KindAr = ObfAr, KindEn = Obf, Target = ".NET", Hardness = 2,
            TechAr = "مشوّش مفتوح المصدر.", TechEn = "open-source obfuscator.",
            Tool = "dnSpy (يدوي)", HowAr = "فكّ يدوي بسيط في dnSpy.", HowEn = "light manual cleanup in dnSpy." },

        new Entry { Name = "KoiVM", KindAr = VmAr, KindEn = Vm, Target = ".NET", Hardness = 5,
            TechAr = "يحوّل IL إلى bytecode لـ VM خاص (محاكاة كاملة).", TechEn = "converts IL into a custom VM bytecode (full virtualization).",
            Tool = "OldRod", HowAr = "OldRod هو الأداة اللي تفكّ محاكاة KoiVM وترجّع IL.", HowEn = "OldRod is the devirtualiser that restores KoiVM back to IL." },

        new Entry { Name = "VMProtect", KindAr = VmAr, KindEn = Vm, Target = "Native / .NET", Hardness = 5,
            TechAr = "محاكاة كاملة للأوامر + anti-debug — من أقوى الحمايات.", TechEn = "full instruction virtualization + anti-debug — among the strongest.",
            Tool = "x64dbg + plugins (يدوي)", HowAr = "ما فيه فكّ تلقائي؛ تحليل ديناميكي بـ x64dbg وتتبّع الـ handlers.", HowEn = "no automatic unpacker; dynamic analysis in x64dbg, tracing the VM handlers." },

        new Entry { Name = "Themida", KindAr = PakAr, KindEn = Pak, Target = "Native x86/x64", Hardness = 5,
            TechAr = "باكر أصلي + VM + anti-debug (Themida/WinLicense).", TechEn = "native packer + VM + anti-debug (Themida/WinLicense).",
            Tool = "x64dbg + Scylla", HowAr = "شغّله تحت x64dbg للوصول للـ OEP، ثم dump بـ Scylla وإصلاح الـ IAT.", HowEn = "run under x64dbg to reach the OEP, dump with Scylla and fix the IAT." },

        new Entry { Name = "ArmDot", KindAr = VmAr, KindEn = Vm, Target = ".NET", Hardness = 4,
            TechAr = "محاكاة IL.", TechEn = "IL virtualization.",
            Tool = "dnSpy (يدوي)", HowAr = "تحليل يدوي + dump من الذاكرة.", HowEn = "manual analysis + memory dump." },

        new Entry { Name = "Obfuscar", KindAr = ObfAr, KindEn = Obf, Target = ".NET", Hardness = 2,
            TechAr = "تشويش أسماء مفتوح المصدر.", TechEn = "open-source name obfuscation.",
            Tool = "de4dot", HowAr = "de4dot يرجّع الأسماء جزئيًا.", HowEn = "de4dot recovers names partially." },

        new Entry { Name = "MaxtoCode", KindAr = LicAr, KindEn = Lic, Target = ".NET + Native", Hardness = 4,
            TechAr = "يشفّر أجسام الدوال ويفكّها بـ native وقت التشغيل.", TechEn = "encrypts method bodies, decrypted by a native runtime.",
            Tool = "MegaDumper", HowAr = "شغّله و dump من الذاكرة بـ MegaDumper بعد ما يفكّ الدوال.", HowEn = "run it and dump from memory with MegaDumper after bodies decrypt." },

        new Entry { Name = "Skater .NET", KindAr = ObfAr, KindEn = Obf, Target = ".NET", Hardness = 2,
            TechAr = "تشويش أسماء + نصوص.", TechEn = "name + string obfuscation.",
            Tool = "de4dot", HowAr = "de4dot.", HowEn = "de4dot." },

        new Entry { Name = "ILProtector", KindAr = LicAr, KindEn = Lic, Target = ".NET", Hardness = 4,
            TechAr = "يشفّر الـ IL ويفكّه ديناميكيًا وقت التشغيل.", TechEn = "encrypts IL, decrypted dynamically at runtime.",
            Tool = "ILProtectorUnpacker", HowAr = "ILProtectorUnpacker يلتقط الـ IL المفكوك وقت التشغيل.", HowEn = "ILProtectorUnpacker captures the decrypted IL at runtime." },

        new Entry { Name = "Costura.Fody", KindAr = "تضمين DLLs", KindEn = "embedded DLLs", Target = ".NET", Hardness = 1,
            TechAr = "مو حماية — يضمّن مكتبات DLL مضغوطة (gzip) داخل الموارد.", TechEn = "not protection — embeds gzip-compressed DLLs inside resources.",
            Tool = "dnSpy", HowAr = "استخرج الموارد من dnSpy وفكّ ضغط gzip؛ TORDAREL Scope يعرض الموارد مباشرة.", HowEn = "extract the resources in dnSpy and gunzip them; TORDAREL Scope lists resources directly." },

        new Entry { Name = ".NET Reactor", KindAr = LicAr, KindEn = Lic, Target = ".NET", Hardness = 4,
            TechAr = "stub أصلي + تشفير نصوص/موارد + NecroBit (تشفير IL) + anti-tamper.",
            TechEn = "native stub + string/resource encryption + NecroBit (IL encryption) + anti-tamper.",
            Tool = "Inspect Scope (حقّك) / de4dot", HowAr = "استخدم Inspect Scope اللي سوّيته — متخصّص في .NET Reactor؛ أو de4dot لنسخ أقدم.", HowEn = "use your own Inspect Scope (built for .NET Reactor), or de4dot for older builds." },

        // ── Native packers ──
        new Entry { Name = "UPX", KindAr = PakAr, KindEn = Pak, Target = "Native x86/x64", Hardness = 1,
            TechAr = "ضغط فقط، بدون تشفير — أسهل باكر.", TechEn = "compression only, no encryption — the easiest packer.",
            Tool = "upx -d", HowAr = "فكّه بأمر واحد:  upx -d file.exe", HowEn = "one command:  upx -d file.exe" },

        new Entry { Name = "ASPack", KindAr = PakAr, KindEn = Pak, Target = "Native x86", Hardness = 2,
            TechAr = "ضغط native.", TechEn = "native compression.",
            Tool = "x64dbg + Scylla", HowAr = "شغّل، وقف عند OEP، dump + إصلاح IAT بـ Scylla.", HowEn = "run, break at OEP, dump + fix IAT with Scylla." },

        new Entry { Name = "Enigma", KindAr = PakAr, KindEn = Pak, Target = "Native x86/x64", Hardness = 4,
            TechAr = "باكر + VM + ترخيص.", TechEn = "packer + VM + licensing.",
            Tool = "x64dbg (يدوي)", HowAr = "تحليل ديناميكي بـ x64dbg.", HowEn = "dynamic analysis in x64dbg." },
    };

    /// <summary>Guide entry for a protection (tolerant substring match), or null.</summary>
    public static Entry? Lookup(string? protectionName)
    {
        // Same guard as LinksFor. Every Name contains the empty string, so a blank query would
        // otherwise return the first row. The null-forgiving operator below relies on this check.
        if (string.IsNullOrWhiteSpace(protectionName)) return null;
        // Rows are tried in array order. For example, the query "net" skips the first three rows
        // and stops at the fourth, whose name contains "NET" when case is ignored, even though
        // later rows also contain those letters. A longer detected string, such as a name plus a
        // version, matches because it contains the row's Name.
        foreach (var e in Db)
            if (protectionName!.IndexOf(e.Name, StringComparison.OrdinalIgnoreCase) >= 0 ||
                e.Name.IndexOf(protectionName, StringComparison.OrdinalIgnoreCase) >= 0)
                return e;
        // No row overlaps. ForReport then moves on to the report's next protection.
        return null;
    }

    /// <summary>Best guide entry for a full analysis report (first detected protection that matches).</summary>
    public static Entry? ForReport(AnalysisReport r)
    {
        // A null report or a null Protections list skips the scan. Protections are tried in report
        // order, and the first one that Lookup resolves wins, even if a later one has a higher
        // Hardness.
        if (r?.Protections != null)
            foreach (var p in r.Protections)
            {
                // Lookup returns null for a blank or null Name, so such protections are simply
                // passed over.
                var e = Lookup(p.Name);
                if (e != null) return e;
            }
        // Obfuscation detected but no named entry → generic guidance by platform.
        if (r != null && (r.Protections?.Count > 0 || r.IsNative))
            return Generic(r.IsNative);
        // Reached for a null report, or for a managed binary with a null or empty Protections
        // list. Nothing was detected there, so no guide is given.
        return null;
    }

    private static Entry Generic(bool isNative) => isNative
        ? new Entry { Name = "Native packer", KindAr = PakAr, KindEn = Pak, Target = "Native x86/x64", Hardness = 3,
            TechAr = "الكود الحقيقي مضغوط/مشفّر ويُفكّ وقت التشغيل.", TechEn = "the real code is packed/encrypted and unpacks at runtime.",
            Tool = "x64dbg + Scylla",
            HowAr = "شغّله تحت x64dbg للوصول للـ OEP، ثم dump بـ Scylla وإصلاح الـ IAT.",
            HowEn = "run under x64dbg to reach the OEP, then dump with Scylla and rebuild the IAT." }
        : new Entry { Name = ".NET obfuscation", KindAr = ObfAr, KindEn = Obf, Target = ".NET", Hardness = 2,
            TechAr = "تشويش عام (أسماء/نصوص/تدفّق).", TechEn = "generic obfuscation (names/strings/flow).",
            Tool = "de4dot",
            HowAr = "جرّب de4dot أولًا؛ يكشف العائلة ويفكّ أغلب التشويش تلقائيًا.",
            HowEn = "try de4dot first; it detects the family and clears most obfuscation automatically." };
}

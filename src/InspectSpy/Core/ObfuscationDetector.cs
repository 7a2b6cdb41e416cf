/*
 * Turns signals gathered from a loaded module into a list of protection findings. Most findings
 * also get a bilingual explanation recorded through the scan context. Detect runs its checks in a
 * fixed order: fingerprint substrings are matched against names gathered from types, references,
 * attributes, imports and resources; then come the share of unreadable identifiers, counters the
 * context already holds for flattened methods, calli and broken bodies, methods lacking IL, the
 * most-called method shaped like a string decoder, the module static constructor, and the IL-only
 * flag. The context counters must be filled before Detect runs. The module-initializer entry
 * depends on what the earlier checks added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dnlib.DotNet;
using dnlib.DotNet.Emit;

namespace InspectSpy.Core;

/// <summary>
/// Detects protection / obfuscation with high precision. Compiler-generated names ("<>" etc.)
/// are skipped; names are only one weak signal among many.
/// </summary>
public static class ObfuscationDetector
{
    /// <summary>Well-known protector fingerprints. Attribute namespaces, resource names, assembly names.</summary>
    private static readonly (string needle, string name)[] Markers =
    {
        ("ConfusedByAttribute", "ConfuserEx"),
        ("ConfuserEx", "ConfuserEx"),
        ("DotfuscatorAttribute", "Dotfuscator"),
        ("SmartAssembly.Attributes", "SmartAssembly"),
        ("PoweredByAttribute", "SmartAssembly"),
        ("BabelAttribute", "Babel.NET"),
        ("BabelObfuscatorAttribute", "Babel.NET"),
        ("YanoAttribute", "Yano"),
        ("CryptoObfuscator", "Crypto Obfuscator"),
        ("ObfuscatedByGoliath", "Goliath.NET"),
        ("Xenocode.Client.Attributes", "Xenocode"),
        ("NineRays.Obfuscator", "Spices.Net"),
        ("ZYXDNGuarder", "DNGuard HVM"),
        ("DNGuard", "DNGuard HVM"),
        ("SecureTeam.Attributes", "Agile.NET (CliSecure)"),
        ("AgileDotNetRT", "Agile.NET (CliSecure)"),
        ("__DotNetPatcher", "DotNetPatcher"),
        ("DotNetPatcherObfuscatorAttribute", "DotNetPatcher"),
        ("dotNetProtector", "dotNetProtector"),
        ("EMyPID_8234_", "Eazfuscator.NET"),
        ("NETGuard", "NETGuard"),
        ("Beds-Protector", "Beds Protector"),
        ("BitMono", "BitMono"),
        ("KoiVM", "KoiVM (virtualization)"),
        ("Koi.VM", "KoiVM (virtualization)"),
        ("VMProtect", "VMProtect .NET"),
        ("Themida", "Themida/WinLicense"),
        ("ArmDot", "ArmDot"),
        ("Obfuscar", "Obfuscar"),
        ("MaxtoCode", "MaxtoCode"),
        ("RustemSoft", "Skater .NET"),
        ("ILProtector", "ILProtector"),
        ("Costura.AssemblyLoader", "Costura.Fody (embedded DLLs)"),
    };

    /// <summary>
    /// Only the string-decryptor check reads callCounts. The types list feeds the marker names, the
    /// identifier ratio and the body-less method count.
    /// </summary>
    public static List<ProtectionInfo> Detect(ModuleDefMD module, List<TypeDef> types,
        Dictionary<MethodDef, int> callCounts, Analyzer.ScanContext ctx)
    {
        var list = new List<ProtectionInfo>();
        var seen = new HashSet<string>();

        // The ordinal set collapses duplicates coming from the different sources, while marker
        // matching itself is case-insensitive.
        var allNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var t in types) allNames.Add(t.FullName);
        // Any exception while reading type references is swallowed, so attributes, imports and
        // resources still feed the marker check.
        try { foreach (var tr in module.GetTypeRefs()) allNames.Add(tr.FullName); } catch { }
        foreach (var ca in module.CustomAttributes) allNames.Add(ca.TypeFullName);
        if (module.Assembly != null)
            foreach (var ca in module.Assembly.CustomAttributes) allNames.Add(ca.TypeFullName);
        foreach (var imp in ctx.R.Imports) allNames.Add(imp.Dll);
        foreach (var res in ctx.R.Resources) allNames.Add(res.Name);

        // 1) Known protector markers
        foreach (var (needle, product) in Markers)
        {
            // The seen set is keyed by product, so when several needles belong to one product only
            // the first matching needle in Markers order produces an entry.
            if (seen.Contains(product)) continue;
            // HashSet enumeration order is not defined, so when several names contain the needle
            // the evidence shown can be any of them.
            var hit = allNames.FirstOrDefault(n => n != null && n.Contains(needle, StringComparison.OrdinalIgnoreCase));
            if (hit == null) continue;
            seen.Add(product);
            // The embedded-DLL entry is recorded at Info level and gets no context finding, since
            // it marks packaging rather than protection.
            var costura = product.StartsWith("Costura");
            list.Add(new ProtectionInfo
            {
                Name = product,
                Evidence = NameUtil.Shorten(hit, 90),
                Severity = costura ? Severity.Info : Severity.Medium
            });
            if (!costura)
                ctx.Add("obf:" + product, Severity.Medium, "OBFUSCATION", "Protected with " + product,
                    Lang.L("البرنامج محمي بـ ", "The program is protected with ") + product + Lang.L(", الحماية بحد ذاتها مو خبث، لكن البرامج الخبيثة دايماً تستخدمها عشان تخفي الكود.", ", protection itself isn't malicious, but malware always uses it to hide its code."),
                    "obf.protector", null, hit);
        }
        // This is a fallback on import DLL names. seen.Add returns false if a marker already
        // recorded this product, which prevents a second entry. This path adds no context finding.
        if (ctx.R.Imports.Any(i => i.Dll.StartsWith("protect", StringComparison.OrdinalIgnoreCase)) &&
            seen.Add("ILProtector"))
            list.Add(new ProtectionInfo { Name = "ILProtector", Evidence = "Protect32/64.dll import", Severity = Severity.Medium });

        // 2) Identifier weirdness (weak signal, needs volume)
        int total = 0, weird = 0;
        foreach (var t in types)
        {
            Count(Analyzer.Str(t.Name), ref total, ref weird);
            foreach (var m in t.Methods) Count(Analyzer.Str(m.Name), ref total, ref weird);
            foreach (var f in t.Fields) Count(Analyzer.Str(f.Name), ref total, ref weird);
        }
        // Both a volume floor and a ratio are required. 200 identifiers with 40 unreadable pass
        // (40 > 30) and are reported as 20%, while 20 identifiers are never enough, even if all
        // are unreadable.
        if (total > 20 && weird > total * 0.15)
        {
            double pct = weird * 100.0 / total;
            list.Add(new ProtectionInfo
            {
                Name = "Name obfuscation",
                Evidence = $"{weird:N0} of {total:N0} identifiers unreadable ({pct:0}%)",
                Severity = Severity.Medium
            });
            ctx.Add("obf:names", Severity.Medium, "OBFUSCATION", "Identifiers renamed to garbage",
                Lang.L($"{pct:0}% من أسماء الكلاسات والدوال غير مقروءة، تم تشفير الأسماء عشان ما تفهم الكود. (الأداة تعرضها بصيغة \\uXXXX عشان تقدر تقراها.)", $"{pct:0}% of class and method names are unreadable, the names were obfuscated so you can't understand the code. (Shown as \\uXXXX so you can read them.)"), "obf.names", null, $"{weird}/{total}");
        }

        // 3) Control-flow flattening
        if (ctx.FlattenedMethods >= 5)
        {
            // The flattened-method counter comes from the context and is not computed here. Five
            // methods is the reporting floor.
            list.Add(new ProtectionInfo
            {
                Name = "Control-flow obfuscation",
                Evidence = $"{ctx.FlattenedMethods:N0} methods use switch + xor dispatchers",
                Severity = Severity.Medium
            });
            ctx.Add("obf:cflow", Severity.Medium, "OBFUSCATION", "Control-flow flattening",
                Lang.L("الكود مقطع لـ switch و xor عشان يصير صعب القراءة، أسلوب ConfuserEx وأمثاله.", "The code is split into switch and xor to make it hard to read, ConfuserEx-style control-flow obfuscation."), "obf.cflow", null,
                ctx.FlattenedMethods + " methods");
        }

        // 4) calli proxies
        if (ctx.CalliCount >= 10)
        {
            // Ten calli instructions, counted in the context, are the floor for this finding.
            list.Add(new ProtectionInfo
            {
                Name = "Call proxies (calli)",
                Evidence = $"{ctx.CalliCount:N0} calli instructions",
                Severity = Severity.Medium
            });
            ctx.Add("obf:calli", Severity.Medium, "OBFUSCATION", "Indirect calls (calli proxies)",
                Lang.L("الاستدعاءات تمر عبر مؤشرات (calli) عشان تخفي وش الدالة اللي تنادى فعلياً.", "Calls go through pointers (calli) to hide which method is really called."), "obf.calli", null,
                ctx.CalliCount + " calli");
        }

        // 5) Encrypted method bodies — managed methods with no readable IL that are NOT natively generated
        int bodyless = 0;
        // Methods that normally lack IL are excluded: abstract, P/Invoke, internal-call,
        // runtime-implemented and native-code ones, plus every method of an interface. The
        // remainder is added to the context's broken-body count. A combined total of 5 or more
        // yields a High finding.
        foreach (var t in types)
            foreach (var m in t.Methods)
                if (!m.HasBody && !m.IsAbstract && !m.IsPinvokeImpl && !m.IsInternalCall &&
                    !m.IsRuntime && !m.IsNative && !t.IsInterface)
                    bodyless++;
        if (bodyless + ctx.BrokenBodies >= 5)
        {
            list.Add(new ProtectionInfo
            {
                Name = "Encrypted method bodies",
                Evidence = $"{bodyless + ctx.BrokenBodies:N0} methods without readable IL",
                Severity = Severity.High
            });
            ctx.Add("obf:bodies", Severity.High, "OBFUSCATION", "Method bodies hidden / encrypted",
                Lang.L("دوال بدون كود مقروء، الكود يتفك في الذاكرة وقت التشغيل (Anti-tamper / JIT hook). لازم Dump من الذاكرة لرؤيته.", "Methods without readable code, the code is decrypted in memory at runtime (anti-tamper / JIT hook). A memory dump is needed to see it."), "obf.bodies", null,
                (bodyless + ctx.BrokenBodies) + " methods");
        }

        // 6) Likely string-decryption methods: static method, few args, returns string, called a lot.
        var top = callCounts
            .Where(kv => kv.Value >= 15 && IsDecryptorShape(kv.Key))
            .OrderByDescending(kv => kv.Value)
            .FirstOrDefault();
        // The query yields a KeyValuePair struct, so "no candidate" shows up as a default pair
        // with a null Key. Only the single most-called method with at least 15 calls and the
        // decoder shape is reported.
        if (top.Key != null)
        {
            list.Add(new ProtectionInfo
            {
                Name = "String encryption",
                Evidence = $"{Analyzer.Loc(top.Key)}, called {top.Value:N0}×",
                Severity = Severity.Medium
            });
            ctx.Add("obf:strings", Severity.Medium, "OBFUSCATION", "String decryptor method",
                Lang.L($"دالة تفك النصوص المشفرة (تنادى {top.Value:N0} مرة), النصوص الحقيقية (روابط، باسوردات...) مخفية. افتح الدالة عشان تشوف طريقة الفك.", $"String-decryption method (called {top.Value:N0} times), the real strings (URLs, passwords...) are hidden. Open the method to see how they're decoded."), "obf.strings",
                top.Key, Analyzer.Loc(top.Key), Analyzer.Str(top.Key.Name));
        }

        // 7) Module initializer
        var gctor = module.GlobalType?.FindStaticConstructor();
        // A static constructor on the global type with more than three instructions always gets a
        // Low context finding. It enters the protection list only if an earlier check added an
        // entry, including the Info-level embedding entry, or if it has more than 20 instructions.
        if (gctor is { HasBody: true } && gctor.Body.Instructions.Count > 3)
        {
            ctx.Add("obf:modinit", Severity.Low, "OBFUSCATION", "Module initializer runs before Main",
                Lang.L("<Module>.cctor يشتغل قبل أي كود ثاني، المكان المفضل للـ Anti-tamper وفك التشفير والحمايات.", "<Module>.cctor runs before any other code, the favourite place for anti-tamper, decryption and protections."), "obf.modinit", gctor,
                gctor.Body.Instructions.Count + " IL instructions", ".cctor");
            // mention only if it has substance (protectors love it)
            if (list.Count > 0 || gctor.Body.Instructions.Count > 20)
                list.Add(new ProtectionInfo
                {
                    Name = "Module initializer",
                    Evidence = $"<Module>.cctor · {gctor.Body.Instructions.Count} instructions",
                    Severity = Severity.Low
                });
        }

        // 8) Mixed-mode (native code inside the assembly)
        if (!module.IsILOnly)
        {
            // IsILOnly mirrors the ILOnly flag in the CLR (COR20) header, so a cleared flag means
            // the image carries native code alongside IL.
            list.Add(new ProtectionInfo { Name = "Mixed-mode (native code)", Evidence = "COR20 ILOnly flag cleared", Severity = Severity.Medium });
            ctx.Add("obf:native", Severity.Medium, "OBFUSCATION", "Contains native (unmanaged) code",
                Lang.L("الملف فيه كود نيتف (C++/CLI أو Packer), الجزء هذا ما يطلع في فك .NET.", "The file contains native code (C++/CLI or a packer), that part doesn't show up in .NET decompilation."), "obf.native",
                null, "IL-only = false");
        }

        return list;
    }

    /// <summary>
    /// Null or empty names, names starting with '&lt;' (compiler-generated) and constructor names
    /// are left out of both counts. A plain ASCII name longer than 60 characters still counts as
    /// weird.
    /// </summary>
    private static void Count(string? n, ref int total, ref int weird)
    {
        if (string.IsNullOrEmpty(n) || n[0] == '<' || n == ".ctor" || n == ".cctor") return;
        total++;
        if (NameUtil.IsWeird(n) || n.Length > 60) weird++;
    }

    /// <summary>Shape of a string decryptor: static, 1–3 args of simple types, returns string,
    /// and uses a decode API (FromBase64String/CreateDecryptor/TransformFinalBlock) or xor.</summary>
    private static bool IsDecryptorShape(MethodDef m)
    {
        // Any exception while reading the signature or body is treated as not matching, so one
        // damaged method cannot abort detection.
        try
        {
            if (!m.IsStatic || !m.HasBody) return false;
            if (m.ReturnType?.FullName != "System.String") return false;
            var ps = m.MethodSig?.Params;
            // One to three parameters are required, each exactly Int32, UInt32, Int64, String or
            // Byte[]. A single Object parameter rejects the method.
            if (ps == null || ps.Count < 1 || ps.Count > 3) return false;
            foreach (var p in ps)
            {
                var fn = p.FullName;
                if (fn != "System.Int32" && fn != "System.UInt32" && fn != "System.Int64" &&
                    fn != "System.String" && fn != "System.Byte[]") return false;
            }
            foreach (var ins in m.Body.Instructions)
            {
                // The first xor, or any instruction whose operand is a method with one of the
                // three decode names, accepts the method. Any opcode with such an operand counts,
                // not only calls.
                if (ins.OpCode.Code == Code.Xor) return true;   // typical decode loop
                if (ins.Operand is IMethod im && (
                    Analyzer.Str(im.Name) is "FromBase64String" or "CreateDecryptor" or "TransformFinalBlock"))
                    return true;
            }
            return false;
        }
        catch { return false; }
    }
}

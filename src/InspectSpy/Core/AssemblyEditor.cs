/*
 * Reads and rewrites assembly identity metadata with dnlib: name, version, title, namespaces and
 * target framework. The getters take values from assembly custom attributes or module header
 * fields. Apply then writes edited values back into the same in-memory module: it updates existing
 * attribute string arguments in place, remaps type and resource namespaces, and updates or adds
 * the target framework attribute. Save then persists the module with either the managed or the
 * native writer, and Frameworks pairs display labels with monikers that SetTargetFramework can
 * parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using dnlib.DotNet;
using dnlib.DotNet.Writer;

namespace InspectSpy.Core;

public static class AssemblyEditor
{
    private const string TfmAttr = "System.Runtime.Versioning.TargetFrameworkAttribute";

    /// <summary>
    /// Without an assembly manifest the module name is returned, which may still include its file
    /// extension.
    /// </summary>
    public static string AssemblyName(ModuleDef m) => m.Assembly?.Name.String ?? m.Name.String;
    public static string Version(ModuleDef m) => m.Assembly?.Version?.ToString() ?? "1.0.0.0";

    public static string Title(ModuleDef m) =>
        AttrString(m, "System.Reflection.AssemblyTitleAttribute")
        ?? AttrString(m, "System.Reflection.AssemblyProductAttribute") ?? "";

    /// <summary>
    /// Without the attribute only the runtime header is used: a value starting with "v2" maps to
    /// v2.0, one starting with "v4" maps to v4.0, and anything else gives an empty string.
    /// </summary>
    public static string TargetFramework(ModuleDef m)
    {
        var tfm = AttrString(m, TfmAttr);
        if (!string.IsNullOrEmpty(tfm)) return tfm;

        var rt = m.RuntimeVersion ?? "";
        if (rt.StartsWith("v2")) return ".NETFramework,Version=v2.0";
        if (rt.StartsWith("v4")) return ".NETFramework,Version=v4.0";
        return "";
    }

    /// <summary>
    /// m.Types holds only top-level types; nested types usually have an empty namespace and would
    /// be dropped by the filter anyway.
    /// </summary>
    public static List<string> Namespaces(ModuleDef m) =>
        m.Types.Select(t => t.Namespace.String)
           .Where(n => n.Length > 0)
           .Distinct()
           .OrderBy(n => n, StringComparer.Ordinal)
           .ToList();

    /// <summary>
    /// Only assembly-level attributes are searched, and the first one with a matching full name
    /// wins.
    /// </summary>
    static CustomAttribute? FindAttr(ModuleDef m, string fullName) =>
        m.Assembly?.CustomAttributes.FirstOrDefault(a => a.TypeFullName == fullName);

    /// <summary>
    /// dnlib usually stores string arguments as UTF8String, so both that and System.String are
    /// accepted; any other argument type yields null.
    /// </summary>
    static string? AttrString(ModuleDef m, string fullName)
    {
        var attr = FindAttr(m, fullName);
        if (attr == null || attr.ConstructorArguments.Count == 0) return null;

        return attr.ConstructorArguments[0].Value is UTF8String utf8 ? utf8.String
             : attr.ConstructorArguments[0].Value as string;
    }

    /// <summary>
    /// Never adds a missing attribute, so a module without a title or version attribute stays
    /// without one.
    /// </summary>
    static void SetAttrString(ModuleDef m, string fullName, string value)
    {
        var attr = FindAttr(m, fullName);
        if (attr == null || attr.ConstructorArguments.Count == 0) return;

        attr.ConstructorArguments[0] = new CAArgument(
            m.CorLibTypes.String, new UTF8String(value));
    }

    // ---------------------------------------------------------------
    //  Применить правки
    // ---------------------------------------------------------------
    public static void Apply(ModuleDef m,
        string asmName, string title, Version? version,
        IDictionary<string, string> namespaceMap,
        string targetFramework)
    {
        // 1. Имя сборки и файла
        if (m.Assembly != null)
        {
            m.Assembly.Name = asmName;
            if (version != null) m.Assembly.Version = version;
        }
        var ext = Path.GetExtension(m.Name.String);
        // An existing extension is kept; otherwise the module kind picks one, e.g. "Foo" with Kind
        // Dll becomes "Foo.dll", and any other kind becomes "Foo.exe".
        m.Name = asmName + (ext.Length > 0 ? ext : m.Kind == ModuleKind.Dll ? ".dll" : ".exe");

        // 2. Заголовок и версии
        if (!string.IsNullOrEmpty(title))
        {
            // Title and Product both get the new title, which matches the fallback order the Title
            // getter uses.
            SetAttrString(m, "System.Reflection.AssemblyTitleAttribute", title);
            SetAttrString(m, "System.Reflection.AssemblyProductAttribute", title);
        }
        if (version != null)
        {
            SetAttrString(m, "System.Reflection.AssemblyFileVersionAttribute", version.ToString());
            SetAttrString(m, "System.Reflection.AssemblyInformationalVersionAttribute", version.ToString());
        }

        // 3. Неймспейсы — типы, вложенные классы и ресурсы
        var changes = namespaceMap
            .Where(kv => kv.Value != null && kv.Key != kv.Value.Trim())
            .Select(kv => (from: kv.Key, to: kv.Value.Trim()))
            .OrderByDescending(c => c.from.Length)   // сначала длинные префиксы
            .ToList();

        // The list leaves out entries whose target is null or equals the key after trimming.
        // Longer keys come first, so with both "A" and "A.B" mapped, "A.B.C" is rewritten by
        // "A.B".
        if (changes.Count > 0)
        {
            foreach (var t in m.Types)
            {
                var ns = t.Namespace.String;
                var mapped = Remap(ns, changes);
                if (mapped != null)
                    t.Namespace = mapped;
            }

            // A resource name must start with a mapped namespace plus a dot, so a resource named
            // exactly like the namespace is passed over; null signals no mapping.
            ModuleEditor.RenameResources(m, name =>
            {
                foreach (var c in changes)
                    if (name.StartsWith(c.from + ".", StringComparison.Ordinal))
                        return c.to + name.Substring(c.from.Length);
                return null;
            });
        }

        // 4. Target framework
        if (!string.IsNullOrWhiteSpace(targetFramework))
            SetTargetFramework(m, targetFramework.Trim());
    }

    /// <summary>
    /// Matches the whole namespace or a dot-bounded prefix, so "Foo" leaves "FooBar" alone while
    /// "Foo" to "Bar" turns "Foo.Util" into "Bar.Util". Returns null when nothing matches.
    /// </summary>
    static string? Remap(string ns, List<(string from, string to)> changes)
    {
        foreach (var c in changes)
        {
            if (ns == c.from) return c.to;
            if (ns.StartsWith(c.from + ".", StringComparison.Ordinal))
                return c.to + ns.Substring(c.from.Length);
        }
        return null;
    }

    static void SetTargetFramework(ModuleDef m, string moniker)
    {
        var isFx = moniker.StartsWith(".NETFramework", StringComparison.OrdinalIgnoreCase);

        // The version is everything after "Version=v", which is 9 characters long, so
        // ".NETFramework,Version=v3.5" gives "3.5". A moniker without it gives an empty version.
        var ver = moniker.Contains("Version=v")
            ? moniker.Substring(moniker.IndexOf("Version=v") + 9) : "";
        var isOld = isFx && (ver.StartsWith("2") || ver.StartsWith("3"));

        if (isFx)
        {
            // Framework 4 and later always get the v4 runtime string. Framework 2.x and 3.x get v2
            // only when the core library reference is major version 2 or lower; otherwise the
            // runtime header is left unchanged.
            if (!isOld)
                m.RuntimeVersion = "v4.0.30319";
            else if (m.CorLibTypes.AssemblyRef.Version.Major <= 2)
                m.RuntimeVersion = "v2.0.50727";
        }

        // TargetFrameworkAttribute для UI/Visual Studio
        var displayName = isFx ? ".NET Framework " + ver : moniker.StartsWith(".NETStandard") ? ".NET Standard " + ver
            : ver.StartsWith("3") ? ".NET Core " + ver : ".NET " + ver;

        // Display names come out as ".NET Framework 4.8", ".NET Standard 2.1", ".NET Core 3.1" for
        // a non-Framework 3.x version, and ".NET 8.0" otherwise.
        var attr = FindAttr(m, TfmAttr);
        if (attr != null)
        {
            attr.ConstructorArguments[0] = new CAArgument(m.CorLibTypes.String, new UTF8String(moniker));
            // Only an existing FrameworkDisplayName argument is replaced; none is added when it is
            // absent.
            for (int i = 0; i < attr.NamedArguments.Count; i++)
                if (attr.NamedArguments[i].Name == "FrameworkDisplayName")
                    attr.NamedArguments[i].Argument = new CAArgument(m.CorLibTypes.String, new UTF8String(displayName));
            return;
        }

        // Framework 2.x and 3.x targets, and modules without an assembly, never get a new
        // attribute.
        if (isOld || m.Assembly == null) return;

        // The attribute type is referenced through the core library's assembly reference, with an
        // instance constructor taking a single string.
        var attrRef = new TypeRefUser(m,
            new UTF8String("System.Runtime.Versioning"),
            new UTF8String("TargetFrameworkAttribute"),
            m.CorLibTypes.AssemblyRef);

        var ctor = new MemberRefUser(m, new UTF8String(".ctor"),
            MethodSig.CreateInstance(m.CorLibTypes.Void, m.CorLibTypes.String), attrRef);

        var ca = new CustomAttribute(ctor);
        ca.ConstructorArguments.Add(new CAArgument(m.CorLibTypes.String, new UTF8String(moniker)));
        ca.NamedArguments.Add(new CANamedArgument(
            false, m.CorLibTypes.String, new UTF8String("FrameworkDisplayName"),
            new CAArgument(m.CorLibTypes.String, new UTF8String(displayName))));
        m.Assembly.CustomAttributes.Add(ca);
    }

    // ---------------------------------------------------------------
    //  Сохранение на диск — корректный выбор писателя
    // ---------------------------------------------------------------
    public static void Save(ModuleDefMD m, string path)
    {
        // IL-only modules use the managed writer, while modules with native code go through
        // NativeWrite so their native sections are carried over.
        if (m.IsILOnly)
        {
            var opts = new ModuleWriterOptions(m);
            // KeepOldMaxStack keeps each method's stored max-stack value instead of recomputing
            // it, and the no-throw logger stops writer errors from being raised as exceptions.
            opts.MetadataOptions.Flags |= MetadataFlags.KeepOldMaxStack;
            opts.Logger = DummyLogger.NoThrowInstance;
            m.Write(path, opts);
        }
        else
        {
            // Смешанный режим (PE с нативным кодом).
            var opts = new NativeModuleWriterOptions(m, optimizeImageSize: false);
            opts.MetadataOptions.Flags |= MetadataFlags.KeepOldMaxStack;
            opts.Logger = DummyLogger.NoThrowInstance;
            m.NativeWrite(path, opts);
        }
    }

    /// <summary>
    /// Each label is shown for choice, and its moniker is what Apply receives; every entry contains
    /// "Version=v", so SetTargetFramework can extract its version.
    /// </summary>
    public static readonly (string Label, string Moniker)[] Frameworks =
    {
        ( "2.0",         ".NETFramework,Version=v2.0"   ),
        ( "3.0",         ".NETFramework,Version=v3.0"   ),
        ( "3.5",         ".NETFramework,Version=v3.5"   ),
        ( "4.0",         ".NETFramework,Version=v4.0"   ),
        ( "4.5",         ".NETFramework,Version=v4.5"   ),
        ( "4.5.2",       ".NETFramework,Version=v4.5.2" ),
        ( "4.6.1",       ".NETFramework,Version=v4.6.1" ),
        ( "4.6.2",       ".NETFramework,Version=v4.6.2" ),
        ( "4.7.2",       ".NETFramework,Version=v4.7.2" ),
        ( "4.8",         ".NETFramework,Version=v4.8"   ),
        ( "4.8.1",       ".NETFramework,Version=v4.8.1" ),
        ( "Core 3.1",    ".NETCoreApp,Version=v3.1"     ),
        ( "5.0",         ".NETCoreApp,Version=v5.0"     ),
        ( "6.0",         ".NETCoreApp,Version=v6.0"     ),
        ( "7.0",         ".NETCoreApp,Version=v7.0"     ),
        ( "8.0",         ".NETCoreApp,Version=v8.0"     ),
        ( "9.0",         ".NETCoreApp,Version=v9.0"     ),
        ( "10.0",        ".NETCoreApp,Version=v10.0"    ),
        ( "Std 2.0",     ".NETStandard,Version=v2.0"    ),
        ( "Std 2.1",     ".NETStandard,Version=v2.1"    ),
    };
}

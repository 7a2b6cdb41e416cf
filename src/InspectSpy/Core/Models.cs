/*
 * Holds the plain data one analysis produces for the report view and its JSON output.
 * AnalysisReport is the root object. It carries identity and hash fields, assessment lists
 * (behaviour chains, protections, findings), evidence lists (strings, resources, imports,
 * references) and counts. Properties marked JsonIgnore are left out of serialised output and exist
 * only for display or navigation: labels, tokens, addresses, raw resource bytes and the
 * token-to-severity map. Most entries derive SeverityText by upper-casing their Severity name, and
 * resources, imports and unflagged strings leave it blank.
 */
using System.Text.Json.Serialization;

namespace InspectSpy.Core;

/// <summary>One suspicious finding, with the metadata token and VA it lives at.</summary>
public sealed class Finding
{
    /// <summary>
    /// Severity drives both the SeverityText label below and the ordering comparisons made
    /// elsewhere.
    /// </summary>
    public Severity Severity { get; init; }
    public string Category { get; init; } = "";
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public string Evidence { get; init; } = "";
    public string Location { get; init; } = "";          // type::method, or "" if module-level
    public uint Token { get; init; }                     // 0 = not tied to source view
    public ulong Address { get; init; }                  // raw virtual address, 0 = n/a
    public string RuleId { get; init; } = "";
    public string Tag { get; init; } = "";               // capability tag, e.g. network, crypto, cred
    /// <summary>The literal text behind the finding - a string DOCUMENT alert carries
    /// its string value here; empty for "disappeared string" markers, whose preview is
    /// not a real string entry. Drives scrolling-to-string on a double-click.</summary>
    [JsonIgnore]
    public string Needle { get; init; } = "";
    /// <summary>
    /// ToUpperInvariant keeps the label independent of the current culture, so High always renders
    /// as "HIGH".
    /// </summary>
    [JsonIgnore] public string SeverityText => Severity.ToString().ToUpperInvariant();
}

/// <summary>A rule firing at assembly scope across several types at once - one that no
/// single finding can express, e.g. hooking IMAP login credentials while writing to disk.</summary>
public sealed class BehaviorChain
{
    public Severity Severity { get; init; }
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public string Evidence { get; init; } = "";   // the constituent behaviors, joined by ' · '
    /// <summary>
    /// Same label rule as Finding, with no blanking for low severities.
    /// </summary>
    [JsonIgnore] public string SeverityText => Severity.ToString().ToUpperInvariant();
}

/// <summary>One defensive technique applied to the assembly - an obfuscator or a runtime
/// packer. Shown as a chip strip above the findings.</summary>
public sealed class ProtectionInfo
{
    public Severity Severity { get; init; }   // High = a runtime packer, everything else Medium
    public string Name { get; init; } = "";
    public string Evidence { get; init; } = "";
}

/// <summary>
/// One extracted string value. Uses, Flag, Severity and Decoded have setters, so they can be
/// updated after the entry is created, for example when more matches of the same value are counted.
/// </summary>
public sealed class StringEntry
{
    public string Value { get; init; } = "";
    /// <summary>How many distinct matches share this value - number literals can
    /// number in the thousands per module.</summary>
    public int Uses { get; set; } = 1;
    public string Flag { get; set; } = "";      // e.g. IPV4, URL, SUSPICIOUS...
    public Severity Severity { get; set; }
    public string Decoded { get; set; } = "";
    public string Location { get; init; } = "";
    [JsonIgnore] public uint Token { get; init; }
    [JsonIgnore] public ulong Address { get; init; }
    /// <summary>
    /// An empty Flag means the string was never classified, and SeverityText below then stays blank
    /// whatever Severity holds.
    /// </summary>
    [JsonIgnore] public bool IsFlagged => Flag.Length > 0;
    /// <summary>
    /// The value passes through NameUtil.Visible first and is then cut by NameUtil.Shorten with a
    /// limit of 400.
    /// </summary>
    [JsonIgnore] public string Preview => NameUtil.Shorten(NameUtil.Visible(Value), 400);
    [JsonIgnore] public string SeverityText => IsFlagged ? Severity.ToString().ToUpperInvariant() : "";
}

/// <summary>
/// Name, Size, Entropy and Data are fixed when the entry is built, while Kind, Note and Severity
/// can still be changed afterwards.
/// </summary>
public sealed class ResourceEntry
{
    public string Name { get; init; } = "";
    public string Kind { get; set; } = "";       // DOTNET, C++, SELECTED, EXE, DLL, ARCHIVE...
    public long Size { get; init; }
    public double Entropy { get; init; }
    public string Note { get; set; } = "";
    public Severity Severity { get; set; }
    [JsonIgnore] public byte[]? Data { get; init; }        // only for .NET resources
    /// <summary>
    /// The thresholds are binary, so 1024 bytes is 1 KB. For example, 900 gives "900 B", 1536 gives
    /// "1.5 KB" and 3145728 gives "3.00 MB".
    /// </summary>
    [JsonIgnore] public string SizeText => Size >= 1048576 ? $"{Size / 1048576.0:0.00} MB" : Size >= 1024 ? $"{Size / 1024.0:0.0} KB" : $"{Size} B";
    /// <summary>
    /// The check is on Data rather than Entropy, so an entry without captured bytes shows "-" even
    /// when Entropy holds a number.
    /// </summary>
    [JsonIgnore] public string EntropyText => Data is null ? "-" : Entropy.ToString("0.00");
    /// <summary>
    /// Relies on the enum's order: anything ranked below Medium gets an empty label, and only
    /// Medium and above are shown.
    /// </summary>
    [JsonIgnore] public string SeverityText => Severity < Severity.Medium ? "" : Severity.ToString().ToUpperInvariant();
}

public sealed class ImportEntry
{
    public string Dll { get; init; } = "";
    public string Function { get; init; } = "";
    public string Location { get; init; } = "";        // VA of the import thunk (the call site)
    public string Note { get; init; } = "";            // capability hint
    public Severity Severity { get; init; }
    [JsonIgnore] public uint Token { get; init; }      // 0 for native modules
    [JsonIgnore] public ulong Address { get; init; }
    [JsonIgnore] public string SeverityText => Severity < Severity.Medium ? "" : Severity.ToString().ToUpperInvariant();
}

/// <summary>
/// Tool is computed on each read, and AnalyzedAt is stamped with local time when the object is
/// constructed; every other field is filled in afterwards through setters.
/// </summary>
public sealed class AnalysisReport
{
    public string Tool => "Inspect-Spy 2.0";
    public DateTime AnalyzedAt { get; init; } = DateTime.Now;

    // identity
    public string FileName { get; set; } = "";
    public string FilePath { get; set; } = "";
    public long FileSize { get; set; }
    public string Md5 { get; set; } = "";
    public string Sha1 { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string AssemblyName { get; set; } = "";
    public string AssemblyVersion { get; set; } = "";
    public string TargetFramework { get; set; } = "";
    public string RuntimeVersion { get; set; } = "";
    public string ModuleKind { get; set; } = "";
    public string Platform { get; set; } = "";
    public bool IsILOnly { get; set; }
    public string EntryPoint { get; set; } = "";
    // native PE
    public bool IsNative { get; set; }
    public string Compiler { get; set; } = "";
    public string ImpHash { get; set; } = "";
    public string Compiled { get; set; } = "";

    // assessment
    public string Verdict { get; set; } = "";
    public string VerdictArabic { get; set; } = "";
    public List<BehaviorChain> Behaviors { get; set; } = new();
    public List<ProtectionInfo> Protections { get; set; } = new();
    public List<Finding> Findings { get; set; } = new();
    public int Score { get; set; }
    public Severity VerdictSeverity { get; set; }

    // evidence
    public List<StringEntry> Strings { get; set; } = new();
    public List<ResourceEntry> Resources { get; set; } = new();
    public List<ImportEntry> Imports { get; set; } = new();
    public List<string> References { get; set; } = new();

    // counts
    public int TypeCount { get; set; }
    public int MethodCount { get; set; }

    /// <summary>token → worst severity, for tree colouring</summary>
    [JsonIgnore] public Dictionary<uint, Severity> TokenSeverity { get; } = new();

    /// <summary>Identity rows for the report card. Native binaries get the compiler and
    /// code/import counts in place of the .NET framework/type rows.</summary>
    [JsonIgnore]
    public List<KeyValuePair<string, string>> Identity => new()
    {
        KV("FILE", FileName),
        KV("SIZE", FileSize >= 1048576 ? $"{FileSize / 1048576.0:0.00} MB" : $"{FileSize / 1024.0:0.0} KB"),
        KV("ASSEMBLY", AssemblyName + (AssemblyVersion.Length > 0 ? "  v" + AssemblyVersion : "")),
        IsNative
            ? KV("COMPILER", Compiler.Length > 0 ? Compiler : "unknown")
            : KV("FRAMEWORK", TargetFramework.Length > 0 ? TargetFramework : RuntimeVersion),
        KV("KIND", ModuleKind),
        KV("PLATFORM", Platform + (IsILOnly || IsNative ? "" : "  · mixed-mode")),
        KV("ENTRY", EntryPoint.Length > 0 ? EntryPoint : "n/a"),
        IsNative
            ? KV("CODE", $"{MethodCount:N0} functions · {ImportCount:N0} imports")
            : KV("TYPES", $"{TypeCount:N0} types · {MethodCount:N0} methods"),
        IsNative ? KV("COMPILED", Compiled) : KV("REFS", $"{References.Count} assemblies"),
        IsNative ? KV("IMPHASH", ImpHash) : KV("SHA1", Sha1),
        KV("MD5", Md5),
        KV("SHA256", Sha256),
    };

    /// <summary>
    /// Set separately from the Imports list, and read only by the native CODE row of Identity.
    /// </summary>
    [JsonIgnore] public int ImportCount { get; set; }

    /// <summary>
    /// Turns a null value into "" so every Identity row has text to show.
    /// </summary>
    private static KeyValuePair<string, string> KV(string k, string v) => new(k, v ?? "");
}

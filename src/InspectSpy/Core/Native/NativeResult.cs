/*
 * What one native analysis produces: the report, the disassembled program and the PE it came
 * from, together with the code the file carries (.NET assemblies from a single-file bundle or
 * carved from resources, a PyInstaller archive), the strings recovered by decryption and the
 * worst severity seen in each function.
 */
namespace InspectSpy.Core.Native;

public sealed class NativeResult
{
    public AnalysisReport Report { get; init; } = new();
    public NativeProgram Program { get; init; } = null!;
    public PeImage Pe { get; init; } = null!;
    public List<EmbeddedAssembly> Embedded { get; } = new();
    /// <summary>Relative paths of every file in a .NET single-file bundle.</summary>
    public List<string> BundleFiles { get; set; } = new();
    public PyArchive? Python { get; set; }
    /// <summary>Recovered text, the address of its cipher bytes, the function that decodes it and how.</summary>
    public List<(string Text, ulong CipherAddr, ulong FuncAddr, string Algo)> Decoded { get; } = new();
    public Dictionary<ulong, Severity> FunctionSeverity { get; } = new();
}

/// <summary>A managed assembly found inside a native file.</summary>
public sealed class EmbeddedAssembly
{
    public string Name { get; init; } = "";
    public string Source { get; init; } = "";
    public byte[] Data { get; init; } = Array.Empty<byte>();
}

/// <summary>A PyInstaller archive: the Python version it was built with (311 for 3.11) and its table of contents.</summary>
public sealed class PyArchive
{
    public int PythonVersion { get; init; }
    public List<PyEntry> Entries { get; } = new();
}

/// <summary>One PyInstaller table-of-contents entry; Offset is absolute in the file.</summary>
public sealed class PyEntry
{
    public string Name { get; init; } = "";
    public char Type { get; init; }
    public long Offset { get; init; }
    public int CompressedSize { get; init; }
    public int Size { get; init; }
    public bool Compressed { get; init; }
}

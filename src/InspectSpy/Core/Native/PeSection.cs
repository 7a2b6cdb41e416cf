/*
 * Describes one PE section: its addresses, sizes, raw characteristic bits and computed entropy,
 * with RWX flags and a span read from those values.
 */
namespace InspectSpy.Core.Native;

/// <summary>A PE section with its flags and entropy.</summary>
public sealed class PeSection
{
    public string Name { get; init; } = "";
    public uint VirtualAddress { get; init; }
    public uint VirtualSize { get; init; }
    public uint RawOffset { get; init; }
    public uint RawSize { get; init; }
    public uint Characteristics { get; init; }
    public double Entropy { get; set; }

    public bool IsExecutable => (Characteristics & 0x20000000) != 0 || (Characteristics & 0x00000020) != 0;
    public bool IsWritable   => (Characteristics & 0x80000000) != 0;
    public bool IsReadable   => (Characteristics & 0x40000000) != 0;

    /// <summary>
    /// Span is the larger of virtual and raw size, e.g. virtual 0x800 and raw 0x1000 give 0x1000.
    /// </summary>
    public uint Span => Math.Max(VirtualSize, RawSize);
    /// <summary>
    /// Letters always come in R, W, X order, with a dash for each missing permission, e.g. "R-X".
    /// </summary>
    public string Flags => (IsReadable ? "R" : "-") + (IsWritable ? "W" : "-") + (IsExecutable ? "X" : "-");
}

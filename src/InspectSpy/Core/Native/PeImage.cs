/*
 * Parses a PE32 or PE32+ image held in a byte array without mapping it. Parse runs ParseHeaders
 * first, which fills the header fields, the 16-entry data directory and the section list; every
 * table parser after it finds its data through RvaToOffset and SectionOfRva, which rely on those.
 * Each table parser runs through Safe, so an exception in one leaves the other lists filled, while
 * a header failure propagates out of Parse. Results collect in the public lists of PeImport,
 * PeExport and PeResource records. Last, each section with raw data gets an entropy value over its
 * bytes, clipped to the buffer.
 */
using System.Text;

namespace InspectSpy.Core.Native;

/// <summary>
/// One imported function; IatRva is the IAT start plus the entry index times the pointer size.
/// </summary>
public sealed class PeImport
{
    public string Dll { get; init; } = "";
    public string Name { get; init; } = "";   // empty when ordinal-only
    /// <summary>
    /// Stays -1 for imports by name; otherwise holds the low 16 bits of an ordinal thunk.
    /// </summary>
    public int Ordinal { get; init; } = -1;
    public uint IatRva { get; init; }
    public bool Delayed { get; init; }
    /// <summary>
    /// Falls back to the ordinal, e.g. ordinal 7 shows as "#7".
    /// </summary>
    public string Display => Name.Length > 0 ? Name : "#" + Ordinal;
}

public sealed class PeExport
{
    public string Name { get; init; } = "";
    public int Ordinal { get; init; }
    public uint Rva { get; init; }
    /// <summary>
    /// Set only when the function RVA lies inside the export directory's own range, holding the
    /// string found there; otherwise null.
    /// </summary>
    public string? Forwarder { get; init; }
}

public sealed class PeResource
{
    /// <summary>
    /// A ResTypes name, a decimal id, or a string name from the resource tree.
    /// </summary>
    public string Type { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Parsed from the third-level entry name, or 0 when that name is not numeric.
    /// </summary>
    public int Lang { get; init; }
    public uint Rva { get; init; }
    /// <summary>
    /// A copy of the resource bytes, capped at 64 MiB.
    /// </summary>
    public byte[] Data { get; init; }
}

/// <summary>Lightweight PE/PE32+ parser. Reads headers, sections, import/export tables, TLS callbacks,
/// resource tree and exception (.pdata) directory from a byte buffer. No imaging is performed; RVAs are
/// translated to file offsets explicitly.</summary>
public sealed class PeImage
{
    public byte[] Data { get; private set; }
    public bool Is64 { get; private set; }
    public ushort Machine { get; private set; }
    public ulong ImageBase { get; private set; }
    public uint EntryRva { get; private set; }
    public ushort Subsystem { get; private set; }
    public uint TimeDateStamp { get; private set; }
    public byte LinkerMajor { get; private set; }
    public byte LinkerMinor { get; private set; }
    public ushort Characteristics { get; private set; }
    public ushort DllCharacteristics { get; private set; }
    public uint SizeOfImage { get; private set; }
    public uint SizeOfHeaders { get; private set; }
    public int PeOffset { get; private set; }
    /// <summary>
    /// File offset just past the furthest raw byte of the headers or any section, moved past the
    /// certificate table when that table starts exactly there.
    /// </summary>
    public long OverlayOffset { get; private set; }
    /// <summary>
    /// Clamped at zero; ends at overlayEnd when a trailing certificate table was trimmed, otherwise
    /// at the end of Data, e.g. offset 0x5000 and overlayEnd 0x6000 give 0x1000.
    /// </summary>
    public long OverlaySize => Math.Max(0, (overlayEnd < 0 ? Data.Length : overlayEnd) - OverlayOffset);

    public readonly List<PeSection> Sections = new();
    public readonly List<PeImport> Imports = new();
    public readonly List<PeExport> Exports = new();
    public readonly List<ulong> TlsCallbacks = new();
    public readonly List<PeResource> Resources = new();
    /// <summary>
    /// Begin and end RVA pairs from the exception directory, filled only for PE32+.
    /// </summary>
    public readonly List<(uint Begin, uint End)> RuntimeFunctions = new();
    public readonly List<(int ProductId, int BuildId, int Count)> Rich = new();

    /// <summary>
    /// Data directory entries; any entries the header does not declare stay zero.
    /// </summary>
    private readonly (uint rva, uint size)[] dirs = new (uint, uint)[16];
    /// <summary>
    /// -1 means the overlay runs to the end of the file.
    /// </summary>
    private long overlayEnd = -1;

    public bool IsDll => (Characteristics & 0x2000) != 0;
    public bool IsDotNet => dirs[14] is (not 0, > 0);
    public bool HasSignature => dirs[4] is (not 0, > 0);
    /// <summary>
    /// Only the x86 and x64 machine values count; ARM values do not.
    /// </summary>
    public bool IsX86Family => Machine is 0x014C or 0x8664;
    public int Bitness => Is64 ? 64 : 32;
    public ulong EntryVa => ImageBase + EntryRva;

    public string MachineName => Machine switch
    {
        0x014C => "x86", 0x8664 => "x64", 0xAA64 => "ARM64", 0x01C0 => "ARM", 0x01C4 => "ARMv7",
        _ => "0x" + Machine.ToString("X4"),
    };
    public string SubsystemName => Subsystem switch
    {
        1 => "Native (driver)", 2 => "GUI", 3 => "Console", 9 => "WinCE", 10 => "EFI app",
        _ => "subsystem " + Subsystem,
    };

    // ---- public API ----
    public static PeImage Parse(byte[] data)
    {
        // Data is set before any parsing because every read helper uses it.
        var p = new PeImage { Data = data };
        // Not wrapped in Safe, so a BadImageFormatException leaves Parse, since the later parsers
        // need these header fields.
        p.ParseHeaders();
        p.Safe(p.ParseImports);
        p.Safe(p.ParseDelayImports);
        p.Safe(p.ParseExports);
        p.Safe(p.ParseTls);
        p.Safe(p.ParseResources);
        p.Safe(p.ParsePdata);
        p.Safe(p.ParseRich);
        foreach (var s in p.Sections)
            if (s.RawSize > 0 && s.RawOffset < data.Length)
            {
                // Clips the raw size to the buffer, e.g. RawOffset 0x400 and RawSize 0x1000 in a
                // 0x800-byte file read 0x400 bytes.
                int n = (int)Math.Min(s.RawSize, data.Length - s.RawOffset);
                s.Entropy = Analyzer.Entropy(new ArraySegment<byte>(data, (int)s.RawOffset, n).ToArray());
            }
        return p;
    }

    /// <summary>
    /// Swallows any exception; whatever a parser added to its list before failing stays there.
    /// </summary>
    private void Safe(Action a) { try { a(); } catch { /* tolerate malformed sub-tables */ } }

    // ---- integer helpers (out-of-range reads yield 0) ----
    private ushort U16(long o) => o < 0 || o + 2 > Data.Length ? (ushort)0 : BitConverter.ToUInt16(Data, (int)o);
    /// <summary>
    /// A read partly outside Data returns 0, which the table loops treat as a terminator.
    /// </summary>
    private uint U32(long o)   => o < 0 || o + 4 > Data.Length ? 0 : BitConverter.ToUInt32(Data, (int)o);
    private ulong U64(long o)  => o < 0 || o + 8 > Data.Length ? 0 : BitConverter.ToUInt64(Data, (int)o);

    public PeSection? SectionOfRva(uint rva)
    {
        // Returns the first section whose virtual range holds rva; a span of at least 1 lets a
        // zero-span section still match its start address.
        foreach (var s in Sections)
            if (rva >= s.VirtualAddress && rva < s.VirtualAddress + Math.Max(s.Span, 1)) return s;
        return null;
    }

    /// <summary>Translate an RVA to a file offset. Returns -1 if invalid.</summary>
    public long RvaToOffset(uint rva)
    {
        // RVAs below SizeOfHeaders map to the same file offset, since the headers are not inside
        // any section.
        if (rva < SizeOfHeaders) return rva < Data.Length ? rva : -1;
        var s = SectionOfRva(rva);
        if (s == null) return -1;
        uint within = rva - s.VirtualAddress;
        // Bytes beyond the section's raw data have no file bytes behind them.
        if (within >= s.RawSize) return -1;
        long o = s.RawOffset + within;
        return o < Data.Length ? o : -1;
    }

    /// <summary>
    /// Rejects VAs below ImageBase or more than 4 GiB above it before narrowing to a 32-bit RVA.
    /// </summary>
    public long VaToOffset(ulong va) => va >= ImageBase && va - ImageBase <= uint.MaxValue ? RvaToOffset((uint)(va - ImageBase)) : -1;

    /// <summary>True if VA falls inside an executable section.</summary>
    public bool IsExecutableVa(ulong va)
    {
        if (va < ImageBase) return false;
        var s = SectionOfRva((uint)(va - ImageBase));
        // Needs both an executable section and a file offset, so a VA in a section's tail beyond
        // its raw data returns false.
        return s is { IsExecutable: true } && VaToOffset(va) >= 0;
    }

    public string CString(long off, int max = 512)
    {
        // A negative offset from a failed RvaToOffset yields an empty string; otherwise reads
        // ASCII up to a zero byte or max bytes.
        if (off < 0 || off >= Data.Length) return "";
        int e = (int)off;
        while (e < Data.Length && e - off < max && Data[e] != 0) e++;
        return Encoding.ASCII.GetString(Data, (int)off, e - (int)off);
    }

    public (uint rva, uint size) Dir(int i) => dirs[i];

    // ---- parsing ----
    private void ParseHeaders()
    {
        if (Data.Length < 0x40 || Data[0] != 'M' || Data[1] != 'Z') throw new BadImageFormatException("missing MZ header");
        // The dword at 0x3C gives the PE header offset.
        PeOffset = (int)U32(0x3C);
        if (PeOffset <= 0 || PeOffset + 24 > Data.Length || U32(PeOffset) != 0x00004550) throw new BadImageFormatException("missing PE signature");
        // The COFF header follows the 4-byte signature, and the optional header starts 20 bytes
        // after it.
        long coff = PeOffset + 4;
        Machine = U16(coff);
        int nSec = U16(coff + 2);
        TimeDateStamp = U32(coff + 4);
        int szOpt = U16(coff + 16);
        Characteristics = U16(coff + 18);
        long opt = coff + 20;
        ushort magic = U16(opt);
        // The magic picks PE32 or PE32+, which moves ImageBase and the data directory.
        if (magic is not (0x10B or 0x20B)) throw new BadImageFormatException("unknown optional header");
        Is64 = magic == 0x20B;
        LinkerMajor = Data[opt + 2]; LinkerMinor = Data[opt + 3];
        EntryRva = U32(opt + 16);
        // PE32 keeps BaseOfData at offset 24, so its 32-bit ImageBase sits at 28.
        ImageBase = Is64 ? U64(opt + 24) : U32(opt + 28);
        SizeOfImage = U32(opt + 56);
        SizeOfHeaders = U32(opt + 60);
        Subsystem = U16(opt + 68);
        DllCharacteristics = U16(opt + 70);
        // Declared directory count; the loop reads at most 16 entries, so extra entries are
        // ignored.
        int nDirs = (int)U32(opt + (Is64 ? 108 : 92));
        long dirOff = opt + (Is64 ? 112 : 96);
        for (int i = 0; i < Math.Min(16, nDirs); i++) dirs[i] = (U32(dirOff + i * 8), U32(dirOff + i * 8 + 4));
        // sections
        long sec = opt + szOpt;
        // end tracks the furthest raw byte in use; the section table starts right after the
        // optional header at opt plus its declared size.
        long end = SizeOfHeaders;
        // Reads at most 96 headers of 40 bytes each and stops at one that runs past the buffer.
        for (int i = 0; i < Math.Min(nSec, 96); i++)
        {
            long o = sec + i * 40;
            if (o + 40 > Data.Length) break;
            var s = new PeSection
            {
                Name = Encoding.ASCII.GetString(Data, (int)o, 8).TrimEnd('\0'),
                VirtualSize = U32(o + 8), VirtualAddress = U32(o + 12),
                RawSize = U32(o + 16), RawOffset = U32(o + 20), Characteristics = U32(o + 36),
            };
            Sections.Add(s);
            if (s.RawSize > 0) end = Math.Max(end, (long)s.RawOffset + s.RawSize);
        }
        // E.g. a last section at 0x2000 with 0x600 raw bytes puts the overlay at 0x2600.
        OverlayOffset = Math.Min(end, Data.Length);
        // signed images keep their Authenticode blob at the file offset recorded in the security directory,
        // outside any section - so the string-bearing region starts past the certificate table
        var (secRva, secSize) = dirs[4];
        if (secRva != 0 && secRva == OverlayOffset)
            OverlayOffset = Math.Min(Data.Length, (long)secRva + secSize);
        else if (secRva > OverlayOffset && (long)secRva + secSize + 16 >= Data.Length)
            // certificate table trails the file without being counted in any section's raw extent:
            // trim it as well, or the table's DER bytes leak into the strings
            overlayEnd = secRva;
    }

    private void ParseImports()
    {
        // Reads 20-byte descriptors until an all-zero one or 2048 of them.
        var (rva, _) = dirs[1];
        if (rva == 0) return;
        long off = RvaToOffset(rva);
        if (off < 0) return;
        int ptr = Is64 ? 8 : 4;
        for (int n = 0; n < 2048; n++)
        {
            uint orig = U32(off), name = U32(off + 12), iat = U32(off + 16);   // ILT, Name, FirstThunk
            if (orig == 0 && iat == 0 && name == 0) break;
            string dll = CString(RvaToOffset(name), 256);
            // Uses the lookup table when present, else reads names from the IAT itself; IatRva is
            // always based on the IAT.
            if (dll.Length > 0) ReadThunks(dll, orig != 0 ? orig : iat, iat, ptr, false);
            off += 20;
        }
    }
    private void ReadThunks(string dll, uint lookupRva, uint iatRva, int ptr, bool delayed)
    {
        long o = RvaToOffset(lookupRva);
        if (o < 0) return;
        // The 8192 cap bounds a table that lacks a zero terminator.
        for (int i = 0; i < 8192; i++)
        {
            ulong th = Is64 ? U64(o + i * ptr) : U32(o + i * ptr);
            if (th == 0) break;
            // The high bit marks an ordinal import, and its position depends on pointer size.
            bool ordinal = Is64 ? (th & 0x8000000000000000) != 0 : (th & 0x80000000) != 0;
            string name = "";
            int ord = -1;
            if (ordinal) ord = (int)(th & 0xFFFF);
            else
            {
                // A name thunk points at a 2-byte hint followed by the name, hence the +2 below;
                // a thunk that maps to no file offset leaves the name empty.
                long nameOff = RvaToOffset((uint)(th & 0x7FFFFFFF));
                if (nameOff >= 0) name = CString(nameOff + 2, 256);
            }
            Imports.Add(new PeImport { Dll = dll, Name = name, Ordinal = ord, IatRva = (uint)(iatRva + i * ptr), Delayed = delayed });
        }
    }

    private void ParseDelayImports()
    {
        var (rva, size) = dirs[13];
        if (rva == 0) return;
        long off = RvaToOffset(rva);
        if (off < 0) return;
        int ptr = Is64 ? 8 : 4;
        // 32-byte descriptors, read until one has neither name nor IAT, or after 1024.
        for (int n = 0; n < 1024; n++, off += 32)
        {
            uint attrs = U32(off), name = U32(off + 4), iat = U32(off + 12), lookup = U32(off + 16);
            if (name == 0 && iat == 0) break;
            // if the descriptor uses absolute VAs (attrs bit 0 clear), convert to RVA
            if ((attrs & 1) == 0) { name -= (uint)ImageBase; iat -= (uint)ImageBase; lookup -= (uint)ImageBase; }
            string dll = CString(RvaToOffset(name), 256);
            if (dll.Length > 0) ReadThunks(dll, lookup, iat, ptr, true);
        }
    }

    private void ParseExports()
    {
        var (rva, size) = dirs[0];
        if (rva == 0) return;
        long off = RvaToOffset(rva);
        if (off < 0) return;
        // Ordinal base, function count and name count, followed by the RVAs of the function, name
        // and name-ordinal arrays.
        uint ordBase = U32(off + 16), nFuncs = U32(off + 20), nNames = U32(off + 24);
        long funcs = RvaToOffset(U32(off + 28)), names = RvaToOffset(U32(off + 32)), ords = RvaToOffset(U32(off + 36));
        if (funcs < 0 || nFuncs > 65536) return;
        var nameOf = new Dictionary<uint, string>();
        // Maps a function-array index taken from the name-ordinal array to its name; when two
        // names share an index, the later one wins.
        if (names >= 0 && ords >= 0)
            for (uint i = 0; i < Math.Min(nNames, 65536u); i++)
                nameOf[U16(ords + i * 2)] = CString(RvaToOffset(U32(names + i * 4)), 256);
        // Every nonzero function slot becomes an export, unnamed ones with an empty Name; e.g.
        // base 1 and index 4 give ordinal 5.
        for (uint i = 0; i < nFuncs; i++)
        {
            uint fr = U32(funcs + i * 4);
            if (fr == 0) continue;
            bool fwd = fr >= rva && fr < rva + size;
            Exports.Add(new PeExport
            {
                Name = nameOf.TryGetValue(i, out var nm) ? nm : "",
                Ordinal = (int)(ordBase + i),
                Rva = fr,
                Forwarder = fwd ? CString(RvaToOffset(fr), 256) : null,
            });
        }
    }

    private void ParseTls()
    {
        var (rva, _) = dirs[9];
        if (rva == 0) return;
        long off = RvaToOffset(rva);
        if (off < 0) return;
        // The callback array address is a VA, not an RVA, so VaToOffset resolves it.
        ulong cbVa = Is64 ? U64(off + 0x18) : U32(off + 0x0C);
        if (cbVa == 0) return;
        long cbOff = VaToOffset(cbVa);
        if (cbOff < 0) return;
        int ptr = Is64 ? 8 : 4;
        // Reads up to 64 callback VAs, stopping at a zero one.
        for (int i = 0; i < 64; i++)
        {
            ulong cb = Is64 ? U64(cbOff + i * ptr) : U32(cbOff + i * ptr);
            if (cb == 0) break;
            TlsCallbacks.Add(cb);
        }
    }

    private void ParseResources()
    {
        var (rva, _) = dirs[2];
        if (rva == 0) return;
        long root = RvaToOffset(rva);
        if (root < 0) return;
        // Walks the three tree levels of type, name and language, keeping directories at the first
        // two levels and data entries at the third.
        foreach (var (type, childOff, isDirA) in Entries(root, root, true))
        {
            if (!isDirA) continue;
            string t = type;
            foreach (var (name, l2Off, isDirB) in Entries(root, root + childOff, false))
            {
                string nm = name;
                if (!isDirB) continue;
                foreach (var (lang, l3Off, isDirC) in Entries(root, root + l2Off, false))
                {
                    if (isDirC) continue;
                    long de = root + l3Off;
                    uint dataRva = U32(de), size = U32(de + 4);
                    long fo = RvaToOffset(dataRva);
                    // Skips out-of-range or empty entries, and every entry once more than 4000
                    // resources are collected.
                    if (fo < 0 || size == 0 || fo + size > Data.Length || Resources.Count > 4000) continue;
                    int n = (int)Math.Min(size, 64u << 20);
                    var blob = new byte[n];
                    Buffer.BlockCopy(Data, (int)fo, blob, 0, n);
                    Resources.Add(new PeResource { Type = t, Name = nm, Lang = int.TryParse(lang, out var l) ? l : 0, Rva = dataRva, Data = blob });
                }
            }
        }
    }
    private IEnumerable<(string name, uint childOff, bool isDir)> Entries(long root, long dir, bool isType)
    {
        // Named plus id entry counts; 8-byte entries follow the 16-byte directory header, capped
        // at 4096.
        ushort nn = U16(dir + 12), ni = U16(dir + 14);
        int n = Math.Min(nn + ni, 4096);
        var list = new List<(string, uint, bool)>(n);
        for (int i = 0; i < n; i++)
        {
            long e = dir + 16 + i * 8;
            uint nameField = U32(e), offField = U32(e + 4);
            string name;
            // High bit set: a root-relative offset to a length-prefixed UTF-16 name; a name
            // running past the buffer becomes "?".
            if ((nameField & 0x80000000) != 0)
            {
                long s = root + (nameField & 0x7FFFFFFF);
                int len = U16(s);
                name = s + 2 + len * 2 <= Data.Length ? Encoding.Unicode.GetString(Data, (int)s + 2, len * 2) : "?";
            }
            else
            {
                int id = (int)nameField & 0xFFFF;
                // Only type-level ids go through ResTypes, e.g. 16 becomes VERSION; other ids stay
                // decimal.
                name = isType && ResTypes.TryGetValue(id, out var rt) ? rt : id.ToString();
            }
            // The offset's high bit marks a subdirectory; the offset stays relative to the root.
            list.Add((name, offField & 0x7FFFFFFF, (offField & 0x80000000) != 0));
        }
        return list;
    }

    private void ParsePdata()
    {
        // Runs only for PE32+; entries are 12 bytes, of which the first two dwords are read.
        if (!Is64) return;
        var (rva, size) = dirs[3];
        if (rva == 0) return;
        long off = RvaToOffset(rva);
        if (off < 0) return;
        // Entry count comes from the directory size, capped at 400000; reading stops at the first
        // zero begin.
        int n = (int)Math.Min(size / 12, 400000);
        for (int i = 0; i < n; i++)
        {
            uint begin = U32(off + i * 12), end = U32(off + i * 12 + 4);
            if (begin == 0) break;
            RuntimeFunctions.Add((begin, end));
        }
    }

    private void ParseRich()
    {
        // Searches 4-byte aligned positions from 0x80 up to the PE header for the closing "Rich"
        // marker.
        int start = Math.Min(PeOffset, Data.Length - 4);
        int anchor = -1;
        for (int i = 0x80; i < start; i += 4)
            if (Data[i] == 'R' && Data[i + 1] == 'i' && Data[i + 2] == 'c' && Data[i + 3] == 'h') { anchor = i; break; }
        if (anchor < 0) return;
        // The dword after the marker is the XOR key for every dword before it.
        uint key = U32(anchor + 4);
        int dans = -1;
        // Scans backward for the start marker, identified when its XOR with the key equals a fixed
        // constant.
        for (int i = anchor - 4; i >= 0x40; i -= 4)
            if ((U32(i) ^ key) == 0x536E6144) { dans = i; break; }
        if (dans < 0) return;
        // Skips 16 bytes after the start marker, then reads 8-byte pairs up to the closing marker.
        for (int i = dans + 16; i < anchor; i += 8)
        {
            // E.g. a decoded first dword 0x00FD7809 gives product 0xFD and build 0x7809.
            uint a = U32(i) ^ key, b = U32(i + 4) ^ key;
            Rich.Add(((int)(a >> 16), (int)(a & 0xFFFF), (int)b));
        }
    }

    /// <summary>
    /// Resource type ids with names; ids missing here show as numbers.
    /// </summary>
    private static readonly Dictionary<int, string> ResTypes = new()
    {
        [1] = "CURSOR", [2] = "BITMAP", [3] = "ICON", [4] = "MENU", [5] = "DIALOG", [6] = "STRING", [7] = "FONTDIR", [8] = "FONT",
        [9] = "ACCELERATOR", [10] = "RCDATA", [11] = "MESSAGETABLE", [12] = "GROUP_CURSOR", [14] = "GROUP_ICON", [16] = "VERSION",
        [17] = "DLGINCLUDE", [19] = "PLUGPLAY", [20] = "VXD", [21] = "ANICURSOR", [22] = "ANIICON", [23] = "HTML", [24] = "MANIFEST",
    };
}

/*
 * Parses the headers of a PE image byte array into tree nodes, recording each field with its file
 * offset, size, hex value and, where one applies, a decoded meaning. Build creates a "PE" folder,
 * and Fill walks the DOS header, COFF header, optional header and section table. When data
 * directory 14 resolves to a file offset, it continues into the Cor20 header, metadata root and
 * stream headers, adding one child node per structure. A single Reader holds the current position
 * and the structure being filled, so each structure must be opened with Begin before its Num and
 * Raw calls and closed with End. Fill returns early when a later structure cannot be located.
 */
namespace InspectSpy.Core;

using System.Text;

/// <summary>Full PE header breakdown: every DOS / COFF / Optional header and
/// data-directory field parsed and shown with offset, value and meaning.</summary>
public static class PeInfo
{
    public static TreeNode Build(byte[] d, TreeNode root)
    {
        var pe = new TreeNode { Name = "PE", FullName = "PE", Kind = NodeKind.Folder, Parent = root };
        // Fill adds children as it goes, so if malformed input makes a read throw (for example
        // BitConverter past the array end), the nodes already added stay in place.
        try { Fill(d, pe); } catch { /* leave partial */ }
        return pe;
    }

    // ---- little-endian reader ----------------------------------------------
    sealed class Reader
    {
        /// <summary>
        /// S is the structure currently being filled, and Pos is the absolute file offset of the
        /// next field to read.
        /// </summary>
        readonly byte[] d;
        public PeStruct S;
        public int Pos;
        public Reader(byte[] d) =>
            this.d = d;

        /// <summary>
        /// Assembles size bytes little-endian by starting at the highest byte and shifting left, so
        /// bytes 4D 5A give 0x5A4D. Bytes past the array read as zero. The value is shown padded to
        /// size*2 hex digits, and Pos advances by size.
        /// </summary>
        public ulong Num(string name, int size, Func<ulong,string>? info = null)
        {
            ulong v = 0;
            for (int i = size - 1; i >= 0; i--)
                v = (v << 8) | (uint)(Pos + i < d.Length ? d[Pos + i] : 0);
            S.Fields.Add(new PeField {
                Offset = Pos, Size = size, Name = name,
                Value = "0x" + v.ToString("X" + (size * 2)),
                Info = info?.Invoke(v) ?? "",
            });
            Pos += size;
            return v;
        }
        public void Raw(string name, int size, bool ascii = false)
        {
            // Clamps the shown bytes to what remains in the file, but Pos still advances by the
            // full declared size so later fields keep their layout offsets.
            int n = Math.Max(0, Math.Min(size, d.Length - Pos));
            var span = d.AsSpan(Pos, n);
            // ASCII mode quotes the text and drops trailing NULs, while hex mode shows at most the
            // first 16 bytes followed by an ellipsis.
            string text = ascii
                ? "\"" + Encoding.ASCII.GetString(span).TrimEnd('\0') + "\""
                : Convert.ToHexString(span.Length > 16 ? span[..16] : span) + (span.Length > 16 ? "…" : "");
            S.Fields.Add(new PeField { Offset = Pos, Size = size, Name = name, Value = text });
            Pos += size;
        }
        public PeStruct Begin(string title, int at)
        {
            // Begin moves Pos to an absolute offset, so a structure does not depend on where the
            // previous one ended unless the caller passes r.Pos.
            Pos = at;
            S = new PeStruct { Title = title, Offset = at };
            return S;
        }
        public PeStruct End()
        {
            // Size is the number of bytes consumed since Begin. For the DOS header this is 2 +
            // 13*2 + 8 + 4 + 20 + 4 = 64, which puts e_lfanew at offset 60, the same offset
            // Timestamp reads.
            var s = S;
            return WithFields(new PeStruct {
                Title = s.Title, Offset = s.Offset, Size = Pos - s.Offset,
            }, s.Fields);
        }
    }

    private static void Add(TreeNode folder, PeStruct s) =>
        folder.Children.Add(new TreeNode {
            Name = s.Title, FullName = "PE/" + s.Title,
            Kind = NodeKind.Section, Parent = folder, Payload = s,
        });

    private static PeStruct WithFields(PeStruct s, List<PeField> fields) { s.Fields.AddRange(fields); return s; }

    /// <summary>
    /// Names are indexed by data-directory slot, and slot 14 is the one Fill follows to find the
    /// CLR header.
    /// </summary>
    static readonly string[] Dirs =
        ["Export", "Import", "Resource", "Exception", "Security", "BaseReloc", "Debug",
         "Architecture", "GlobalPtr", "TLS", "LoadConfig", "BoundImport", "IAT",
         "DelayImport", "CLR Runtime Header", "Reserved"];

    private static void Fill(byte[] d, TreeNode folder)
    {
        var r = new Reader(d);

        // ---- DOS header ----
        r.Begin("DOS Header", 0);
        r.Num("e_magic", 2, v => v == 0x5A4D ? "MZ" : "");
        foreach (var n in new[] { "e_cblp", "e_cp", "e_crlc", "e_cparhdr",
            "e_minalloc", "e_maxalloc", "e_ss", "e_sp", "e_csum", "e_ip",
            "e_cs", "e_lfarlc", "e_ovno" })
            r.Num(n, 2);
        r.Raw("e_res", 8);
        r.Num("e_oemid", 2); r.Num("e_oeminfo", 2);
        r.Raw("e_res2", 20);
        // e_lfanew is used as the absolute offset where the PE signature and file header begin.
        int e_lfanew = (int)r.Num("e_lfanew", 4);
        Add(folder, r.End());

        // ---- COFF header ----
        r.Begin("File Header", e_lfanew);
        r.Num("Signature", 4, v => v == 0x00004550 ? "PE" : "");
        r.Num("Machine", 2, v => v switch { 0x014C => "i386", 0x8664 => "AMD64", 0xAA64 => "ARM64", 0x01C4 => "ARMNT", _ => "" });
        int numSections = (int)r.Num("NumberOfSections", 2);
        r.Num("TimeDateStamp", 4, v => Stamp((uint)v));
        r.Num("PointerToSymbolTable", 4);
        r.Num("NumberOfSymbols", 4);
        // The section table starts SizeOfOptionalHeader bytes after the optional header, whatever
        // fields were actually parsed from it.
        uint optSize = (uint)r.Num("SizeOfOptionalHeader", 2);
        r.Num("Characteristics", 2, v => Flags(v, (0x0002, "Executable"), (0x0020, "LargeAddressAware"),
            (0x0100, "32Bit"), (0x2000, "Dll")));
        Add(folder, r.End());

        // ---- Optional header ----
        int optAt = r.Pos;
        // Magic is read before Begin so the title can name the format. 0x20B (PE32+) drops
        // BaseOfData and widens ImageBase and the four stack and heap sizes to 8 bytes.
        bool pe64 = BitConverter.ToUInt16(d, optAt) == 0x020B;
        r.Begin(pe64 ? "Optional Header (64-bit)" : "Optional Header (32-bit)", optAt);
        r.Num("Magic", 2, v => v == 0x020B ? "PE32+" : "PE32");
        r.Num("MajorLinkerVersion", 1); r.Num("MinorLinkerVersion", 1);
        r.Num("SizeOfCode", 4); r.Num("SizeOfInitializedData", 4);
        r.Num("SizeOfUninitializedData", 4);
        r.Num("AddressOfEntryPoint", 4);
        r.Num("BaseOfCode", 4);
        if (!pe64) r.Num("BaseOfData", 4);
        r.Num("ImageBase", pe64 ? 8 : 4);
        r.Num("SectionAlignment", 4);
        r.Num("FileAlignment", 4);
        foreach (var n in new[] { "MajorOperatingSystemVersion", "MinorOperatingSystemVersion",
            "MajorImageVersion", "MinorImageVersion", "MajorSubsystemVersion", "MinorSubsystemVersion" })
            r.Num(n, 2);
        r.Num("Win32VersionValue", 4);
        r.Num("SizeOfImage", 4);
        r.Num("SizeOfHeaders", 4);
        r.Num("CheckSum", 4);
        r.Num("Subsystem", 2, v => v switch { 1 => "Native", 2 => "Windows GUI", 3 => "Windows Console", _ => "" });
        r.Num("DllCharacteristics", 2, v => Flags(v,
            (0x0020, "HighEntropyVA"), (0x0040, "DynamicBase"), (0x0100, "NxCompat"), (0x0400, "NoSEH"), (0x8000, "TerminalServerAware")));
        foreach (var n in new[] { "SizeOfStackReserve", "SizeOfStackCommit", "SizeOfHeapReserve", "SizeOfHeapCommit" })
            r.Num(n, pe64 ? 8 : 4);
        r.Num("LoaderFlags", 4);
        // The count is capped at 16 so neither dirs nor Dirs is indexed out of range. Slots beyond
        // the count stay zero, so a missing slot 14 stops Fill before the CLR header.
        uint numDirs = Math.Min(16, (uint)r.Num("NumberOfRvaAndSizes", 4));
        var dirs = new uint[16];
        for (int i = 0; i < numDirs; i++)
        {
            dirs[i] = (uint)r.Num(Dirs[i] + " RVA", 4);
            r.Num(Dirs[i] + " Size", 4);
        }
        Add(folder, r.End());

        // ---- section table ----
        int secStart = optAt + (int)optSize;
        var secs = new List<(uint va, uint vs, uint raw, uint rsz)>();
        // Each section header is 40 bytes (8 name, six 4-byte fields, two 2-byte counts, 4
        // characteristics). The loop stops at NumberOfSections or when a whole header no longer
        // fits.
        for (int i = 0; i < numSections && secStart + 40 <= d.Length; i++, secStart += 40)
        {
            // The name is read directly so it can appear in the title before Begin records the
            // fields.
            string name = Encoding.ASCII.GetString(d, secStart, 8).TrimEnd('\0');
            r.Begin($"Section #{i}: {name}", secStart);
            r.Raw("Name", 8, ascii: true);
            uint vsize = (uint)r.Num("VirtualSize", 4);
            uint va = (uint)r.Num("VirtualAddress", 4);
            uint rsize = (uint)r.Num("SizeOfRawData", 4);
            uint rptr = (uint)r.Num("PointerToRawData", 4);
            r.Num("PointerToRelocations", 4);
            r.Num("PointerToLinenumbers", 4);
            r.Num("NumberOfRelocations", 2);
            r.Num("NumberOfLinenumbers", 2);
            r.Num("Characteristics", 4, v => Flags(v, (0x20, "Code"), (0x40, "InitData"),
                (0x80, "UninitData"), (0x20000000, "Execute"), (0x40000000, "Read"), (0x80000000, "Write")));
            Add(folder, r.End());
            secs.Add((va, vsize, rptr, rsize));
        }

        // ---- CLR header (data directory 14) ----
        uint clrRva = dirs[14];
        // An RVA of zero means there is no managed header. 72 bytes is the fixed Cor20 size: 24
        // bytes of leading fields plus six 8-byte directory pairs.
        int clrOff = clrRva == 0 ? -1 : RvaToOffset(clrRva, secs);
        if (clrOff < 0 || clrOff + 72 > d.Length) return;
        r.Begin("Cor20 Header", clrOff);
        r.Num("cb", 4);
        r.Num("MajorRuntimeVersion", 2); r.Num("MinorRuntimeVersion", 2);
        uint mdRva = (uint)r.Num("MetaData RVA", 4);
        r.Num("MetaData Size", 4);
        r.Num("Flags", 4, v => Flags(v, (1, "ILOnly"), (2, "32BitRequired"), (8, "StrongNameSigned"),
            (0x10, "NativeEntryPoint"), (0x00020000, "32BitPreferred")));
        r.Num("EntryPointToken", 4);
        foreach (var n in new[] { "Resources", "StrongNameSignature", "CodeManagerTable", "VTableFixups",
            "ExportAddressTableJumps", "ManagedNativeHeader" })
        {
            r.Num(n + " RVA", 4);
            r.Num(n + " Size", 4);
        }
        Add(folder, r.End());

        // ---- metadata root ----
        int md = RvaToOffset(mdRva, secs);
        // 16 bytes covers the fixed part up to and including the version-string length.
        if (md < 0 || md + 16 > d.Length) return;
        r.Begin("Storage Signature", md);
        r.Num("lSignature", 4, v => v == 0x424A5342 ? "BSJB" : "");
        r.Num("iMajorVer", 2); r.Num("iMinorVer", 2); r.Num("iExtraData", 4);
        int verLen = (int)r.Num("iVersionString", 4);
        // The version string length comes straight from the file, and Raw clamps what it displays
        // to the bytes that exist.
        r.Raw("pVersion", verLen, ascii: true);
        Add(folder, r.End());

        // The storage header follows the version string directly, so it starts at r.Pos.
        r.Begin("Storage Header", r.Pos);
        r.Num("fFlags", 1); r.Num("pad", 1);
        int streams = (int)r.Num("iStreams", 2);
        Add(folder, r.End());

        int sp = r.Pos;
        // Each stream header is a 4-byte offset, a 4-byte size and a NUL-terminated name. The name
        // must end within the file, otherwise the loop stops.
        for (int i = 0; i < streams && sp + 8 < d.Length; i++)
        {
            int nameStart = sp + 8;
            int end = Array.IndexOf(d, (byte)0, nameStart);
            if (end < 0) break;
            string sname = Encoding.ASCII.GetString(d, nameStart, end - nameStart);
            r.Begin($"Storage Stream #{i}: {sname}", sp);
            // iOffset is relative to the metadata root, so adding md gives the absolute file
            // offset shown beside the value.
            r.Num("iOffset", 4, v => $"file 0x{md + (long)v:X8}");
            r.Num("iSize", 4);
            // Name length plus its terminator is rounded up to a multiple of 4, so "#~" (3 bytes)
            // takes 4 and "#Strings" (9 bytes) takes 12.
            int namePadded = (end - nameStart + 1 + 3) & ~3;
            r.Raw("rcName", namePadded, ascii: true);
            Add(folder, r.End());
            sp = r.Pos;
        }
    }

    // ---- helpers --------------------------------------------------------------

    static string Stamp(uint v)
    {
        var t = DateTimeOffset.FromUnixTimeSeconds(v);
        // Values before 1995 or more than a year ahead are not shown as dates and are labelled as
        // a reproducible build.
        if (t.Year < 1995 || t > DateTimeOffset.UtcNow.AddYears(1))
            return "<Unknown> (reproducible build)";
        return t.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
    }

    /// <summary>Raw link timestamp of the image with its readable form.</summary>
    public static string Timestamp(byte[] d)
    {
        try
        {
            // Reads e_lfanew at offset 60, then the stamp 8 bytes past the signature (4 signature
            // + 2 machine + 2 section count). Any out-of-range read yields "?".
            int peAt = BitConverter.ToInt32(d, 60);
            uint stamp = BitConverter.ToUInt32(d, peAt + 8);
            return $"{stamp:X8} ({Stamp(stamp)})";
        }
        catch { return "?"; }
    }

    /// <summary>File offset a given RVA falls at, per the section table.</summary>
    static int RvaToOffset(uint rva, List<(uint va, uint vs, uint raw, uint rsz)> secs)
    {
        // A section spans the larger of its virtual and raw size, and the first match wins. For
        // example, va 0x2000, raw 0x200 and rva 0x2008 map to offset 0x208.
        foreach (var s in secs)
            if (rva >= s.va && rva < s.va + Math.Max(s.vs, s.rsz))
                return (int)(rva - s.va + s.raw);
        return -1;
    }

    /// <summary>
    /// Lists the name of every mask that shares a set bit with v, comma-separated. Unnamed bits are
    /// ignored, and the result is empty when nothing matches.
    /// </summary>
    private static string Flags(ulong v, params (ulong mask, string name)[] names) =>
        string.Join(", ", names.Where(n => (v & n.mask) != 0).Select(n => n.name));
}

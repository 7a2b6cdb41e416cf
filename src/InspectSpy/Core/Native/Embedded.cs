/*
 * Finds code that a native file carries inside it. DotNetBundle reads the manifest of a .NET
 * single-file host (located through the bundle signature that the host keeps beside the header
 * offset) and returns its managed assemblies. CarvePe cuts whole PE images out of a byte range by
 * their headers, and IsDotNetPe tells whether one has a CLR header. PyInstaller reads the archive
 * cookie at the end of the file and its table of contents; PyExtract returns one entry's bytes
 * (inflated when stored compressed) and PycHeader gives the .pyc header for the archive's Python
 * version.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Reflection.PortableExecutable;
using System.Text;

namespace InspectSpy.Core.Native;

public static class Embedded
{
    // SHA-256 of ".net core bundle", which the apphost stores right after the 8-byte header offset.
    private static readonly byte[] BundleSignature =
    {
        0x8b, 0x12, 0x02, 0xb9, 0x6a, 0x61, 0x20, 0x38, 0x72, 0x7b, 0x93, 0x02, 0x14, 0xd7, 0xa0, 0x32,
        0x13, 0xf5, 0xb9, 0xe6, 0xef, 0xae, 0x33, 0x18, 0xee, 0x3b, 0x2d, 0xce, 0x24, 0xb3, 0x6a, 0xae,
    };

    private static readonly byte[] PyCookie = { (byte)'M', (byte)'E', (byte)'I', 0x0C, 0x0B, 0x0A, 0x0B, 0x0E };

    /// <summary>The managed assemblies of a single-file bundle; files gets every bundled path.</summary>
    public static List<EmbeddedAssembly> DotNetBundle(byte[] data, out List<string> files)
    {
        var list = new List<EmbeddedAssembly>();
        files = new List<string>();
        int sig = data.AsSpan().IndexOf(BundleSignature);
        if (sig < 8) return list;
        long header = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(sig - 8));
        if (header <= 0 || header >= data.Length) return list;
        try
        {
            using var r = new BinaryReader(new MemoryStream(data, writable: false), Encoding.UTF8);
            r.BaseStream.Position = header;
            uint major = r.ReadUInt32(); r.ReadUInt32();
            int count = r.ReadInt32();
            r.ReadString();                                    // bundle id
            if (major >= 2) r.BaseStream.Position += 8 * 4 + 8; // deps.json and runtimeconfig locations, flags
            for (int i = 0; i < count; i++)
            {
                long offset = r.ReadInt64(), size = r.ReadInt64();
                long compressed = major >= 6 ? r.ReadInt64() : 0;
                byte type = r.ReadByte();
                string path = r.ReadString();
                files.Add(path);
                if (type != 1) continue;                       // 1 = assembly
                byte[] bytes;
                if (compressed > 0)
                {
                    using var z = new DeflateStream(new MemoryStream(data, (int)offset, (int)compressed), CompressionMode.Decompress);
                    var ms = new MemoryStream();
                    z.CopyTo(ms);
                    bytes = ms.ToArray();
                }
                else bytes = data.AsSpan((int)offset, (int)size).ToArray();
                list.Add(new EmbeddedAssembly { Name = path, Source = ".NET single-file bundle", Data = bytes });
            }
        }
        catch (Exception) when (list.Count == 0) { files.Clear(); }
        catch (Exception) { }
        return list;
    }

    /// <summary>Up to max PE images found in data, each with its offset, sized by its last section.</summary>
    public static IEnumerable<(int off, byte[] pe)> CarvePe(byte[] data, int max)
    {
        int found = 0;
        for (int off = 0; off + 0x40 < data.Length && found < max; off++)
        {
            if (data[off] != 'M' || data[off + 1] != 'Z') continue;
            int lfanew = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(off + 0x3C));
            int nt = off + lfanew;
            if (lfanew <= 0 || nt + 24 > data.Length || BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(nt)) != 0x4550) continue;
            int sections = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(nt + 6));
            int optSize = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(nt + 20));
            int table = nt + 24 + optSize;
            if (table + sections * 40 > data.Length) continue;
            long end = table + sections * 40 - off;
            for (int s = 0; s < sections; s++)
            {
                var h = data.AsSpan(table + s * 40);
                end = Math.Max(end, (long)BinaryPrimitives.ReadUInt32LittleEndian(h[20..]) + BinaryPrimitives.ReadUInt32LittleEndian(h[16..]));
            }
            end = Math.Min(end, data.Length - off);
            found++;
            yield return (off, data.AsSpan(off, (int)end).ToArray());
            off += (int)end - 1;
        }
    }

    public static bool IsDotNetPe(byte[] pe)
    {
        try
        {
            using var r = new PEReader(new MemoryStream(pe, writable: false));
            return r.PEHeaders.CorHeader != null;
        }
        catch { return false; }
    }

    /// <summary>The PyInstaller archive at the end of data, or null when there is none.</summary>
    public static PyArchive? PyInstaller(byte[] data)
    {
        int cookie = data.AsSpan().LastIndexOf(PyCookie);
        if (cookie < 0 || cookie + 24 > data.Length) return null;
        var c = data.AsSpan(cookie);
        int length = BinaryPrimitives.ReadInt32BigEndian(c[8..]);
        int toc = BinaryPrimitives.ReadInt32BigEndian(c[12..]);
        int tocLength = BinaryPrimitives.ReadInt32BigEndian(c[16..]);
        int version = BinaryPrimitives.ReadInt32BigEndian(c[20..]);
        // Newer archives add a 64-byte Python library name, so the cookie is 88 bytes long.
        int cookieSize = c.Length >= 88 && Encoding.ASCII.GetString(c[24..88]).Contains("python", StringComparison.OrdinalIgnoreCase) ? 88 : 24;
        long start = (long)cookie + cookieSize - length;
        if (start < 0 || start + toc + tocLength > data.Length) return null;
        var py = new PyArchive { PythonVersion = version };
        long p = start + toc, tocEnd = p + tocLength;
        while (p + 18 <= tocEnd)
        {
            var e = data.AsSpan((int)p);
            int entrySize = BinaryPrimitives.ReadInt32BigEndian(e);
            if (entrySize < 18 || p + entrySize > tocEnd) break;
            py.Entries.Add(new PyEntry
            {
                Offset = start + BinaryPrimitives.ReadInt32BigEndian(e[4..]),
                CompressedSize = BinaryPrimitives.ReadInt32BigEndian(e[8..]),
                Size = BinaryPrimitives.ReadInt32BigEndian(e[12..]),
                Compressed = e[16] != 0,
                Type = (char)e[17],
                Name = Encoding.UTF8.GetString(e.Slice(18, entrySize - 18)).TrimEnd('\0'),
            });
            p += entrySize;
        }
        return py;
    }

    public static byte[] PyExtract(byte[] data, PyEntry e)
    {
        var raw = data.AsSpan((int)e.Offset, e.CompressedSize).ToArray();
        if (!e.Compressed) return raw;
        using var z = new ZLibStream(new MemoryStream(raw), CompressionMode.Decompress);
        var ms = new MemoryStream();
        z.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// The .pyc header for a version packed as 27, 38 or 311: the magic number, then the zeroed
    /// fields that follow it (4 bytes up to 3.2, 8 up to 3.6, 12 from 3.7).
    /// </summary>
    public static byte[] PycHeader(int version)
    {
        int major = version >= 100 ? version / 100 : version / 10, minor = version >= 100 ? version % 100 : version % 10;
        int v = major * 100 + minor;
        ushort magic = v switch
        {
            <= 207 => 62211, 303 => 3230, 304 => 3310, 305 => 3351, 306 => 3379, 307 => 3394,
            308 => 3413, 309 => 3425, 310 => 3439, 311 => 3495, 312 => 3531, _ => 3571,
        };
        var h = new byte[v <= 302 ? 8 : v <= 306 ? 12 : 16];
        BinaryPrimitives.WriteUInt16LittleEndian(h, magic);
        h[2] = 0x0D; h[3] = 0x0A;
        return h;
    }
}

/*
 * Turns raw image bytes into text: a classic hexdump, plus views of a single method body located
 * through dnlib. Body converts a method's RVA to a file offset and decodes the tiny or fat header
 * to get header and code sizes. Method and BodyHex build on Body: Method either hands the span to
 * Dump or lists each IL instruction next to its file offset and bytes, and BodyHex returns the
 * span as one hex string.
 */
using System.Text;
using dnlib.DotNet;

namespace InspectSpy.Core;

/// <summary>Hexdump es metodustorzs-nezet (hex + IL utasitasok).</summary>
public static class HexView
{
    /// <summary>Canonical hexdump: offset │ 00 01 ... 0F │ ascii.</summary>
    public static string Dump(byte[] d, int start, int length, int max = 4 * 1024 * 1024)
    {
        // The length is capped by max and by the bytes left after start; for example, start 0x100
        // with length 20 on a 0x110-byte array gives 16 bytes.
        length = Math.Min(Math.Min(length, max), d.Length - start);
        var sb = new StringBuilder(length * 5);
        sb.Append($"// offset 0x{start:X8}   {length:N0} bytes\n\n");
        sb.Append("Offset    00 01 02 03 04 05 06 07  08 09 0A 0B 0C 0D 0E 0F\n");
        // One row per 16 bytes; a short last row is padded so the ASCII column stays aligned.
        for (int i = 0; i < length; i += 16)
        {
            sb.Append((start + i).ToString("X8")).Append("  ");
            var asc = new StringBuilder(16);
            for (int j = 0; j < 16; j++)
            {
                if (i + j < length)
                {
                    byte b = d[start + i + j];
                    // An extra space after the eighth byte splits each row into two groups of
                    // eight.
                    sb.Append(b.ToString("X2")).Append(j == 7 ? "  " : " ");
                    // Only printable ASCII from 32 to 126 is shown as itself; every other byte
                    // appears as '.'.
                    asc.Append(b is >= 32 and < 127 ? (char)b : '.');
                }
                else sb.Append(j == 7 ? "    " : "   ");
            }
            sb.Append(" |").Append(asc).Append("|\n");
        }
        // The note counts the bytes beyond the shown range, whether it was cut by max or by the
        // requested length.
        if (d.Length - start > length)
            sb.Append($"\n// … {d.Length - start - length:N0} more bytes");
        return sb.ToString();
    }

    /// <summary>Method body (header + code) file offset. (-1, 0, 0) if none.</summary>
    public static (int offset, int header, int code) Body(ModuleDefMD m, byte[] d, MethodDef? md)
    {
        // An RVA of 0 means there is no IL body, so (-1, 0, 0) signals that there is nothing to
        // show.
        if (md is null || md.RVA == 0) return (-1, 0, 0);
        int off = (int)m.Metadata.PEImage.ToFileOffset(md.RVA);
        if (off < 0 || off >= d.Length) return (-1, 0, 0);
        byte b = d[off];
        // In a tiny header the low two bits are 2 and the upper six bits give the code size; for
        // example 0x2E gives 46 >> 2 = 11 code bytes after a 1-byte header.
        if ((b & 3) == 2)                                   // tiny header
            return (off, 1, b >> 2);
        // In a fat header, the high nibble of the second byte counts 4-byte units, so 0x30 means
        // 12 header bytes; the code size is the 32-bit value at offset 4.
        int header = (d[off + 1] >> 4) * 4;                 // fat header
        int code = BitConverter.ToInt32(d, off + 4);
        return (off, header, code);
    }

    /// <summary>Selected method body as side-by-side hex + IL instructions.</summary>
    public static string Method(ModuleDefMD m, byte[] d, MethodDef? md, bool instructions)
    {
        var (off, header, code) = Body(m, d, md);
        if (off < 0) return "// " + Lang.L("هذي الميثود ما لها جسم (abstract / extern / P/Invoke).",
                                           "This method has no body (abstract / extern / P/Invoke).");
        var sb = new StringBuilder();
        sb.Append("// ").Append(NameUtil.Clean(md!.FullName)).Append('\n');
        sb.Append($"// RVA 0x{(uint)md.RVA:X8}   file offset 0x{off:X8}   " +
                  $"header {header} bytes   code {code} bytes\n\n");

        // Without instructions, the header and code are shown as one hexdump.
        if (!instructions)
            return sb.Append(Dump(d, off, header + code)).ToString();

        sb.Append("File      IL       Bytes                     Instruction\n");
        // At most 12 header bytes (24 hex digits) are shown, matching the width of the bytes
        // column.
        sb.Append($"{off:X8}  header   {Convert.ToHexString(d, off, Math.Min(header, 12)),-24}  " +
                  $"{(header == 1 ? "tiny" : "fat")} header\n");
        if (md.Body is null) return sb.ToString();

        foreach (var ins in md.Body.Instructions)
        {
            // The file position is the body start plus the header size plus the IL offset; for
            // example 0x1000 + 12 + 0x0A = 0x1016.
            int file = off + header + (int)ins.Offset;
            // The byte count is clamped to the end of the image, and at most 12 bytes are printed
            // per row.
            int len = Math.Min(ins.GetSize(), Math.Max(0, d.Length - file));
            string bytes = len > 0 ? Convert.ToHexString(d, file, Math.Min(len, 12)) : "";
            sb.Append($"{file:X8}  IL_{ins.Offset:X4}  {bytes,-24}  {ins}\n");
        }
        return sb.ToString();
    }

    public static string BodyHex(ModuleDefMD m, byte[] d, MethodDef? md)
    {
        var (off, header, code) = Body(m, d, md);
        // The hex string stops at the end of the image even if the header claims a longer code
        // size.
        return off < 0 ? "" : Convert.ToHexString(d, off, Math.Min(header + code, d.Length - off));
    }
}

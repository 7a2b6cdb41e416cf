namespace InspectSpy.Core;

using ICSharpCode.Decompiler.Util;

/// <summary>Expands one embedded resource into its individual items so the user
/// can preview or save each file separately, not the whole set.</summary>
public static class ResourceItems
{
    /// <summary>Individual items inside a resource. For a .resources set this is
    /// every resource in it, decoded; for a compressed payload it is the inflated
    /// content. Best effort, never throws.</summary>
    public static List<ResourceEntry> Expand(ResourceEntry res)
    {
        var list = new List<ResourceEntry>();
        if (res?.Data == null) return list;
        try
        {
            if (res.Kind == ".NET resources")
                ReadSet(res, list);
            else if (res.Name.EndsWith(".compressed", StringComparison.OrdinalIgnoreCase)
                     || res.Name.StartsWith("costura.", StringComparison.OrdinalIgnoreCase))
            {
                var raw = Inflate(res.Data);
                if (raw != null)
                    list.Add(Entry(
                        res.Name + "/" + res.Name.Replace(".compressed", "", StringComparison.OrdinalIgnoreCase),
                        raw));
            }
        }
        catch { }
        return list;
    }

    private static void ReadSet(ResourceEntry res, List<ResourceEntry> list)
    {
            using var rf = new ResourcesFile(new MemoryStream(res.Data, false), false);
            foreach (var kv in rf)
            {
                if (list.Count >= 5000) break;
                string path = res.Name + "/" + kv.Key;
                switch (kv.Value)
                {
                    case string s: list.Add(Entry(path, System.Text.Encoding.UTF8.GetBytes(s), "string")); break;
                    case byte[] b: list.Add(Entry(path, b)); break;
                    case MemoryStream ms: list.Add(Entry(path, ms.ToArray())); break;
                    case ResourceSerializedObject rso:
                        byte[]? blob; try { blob = rso.GetBytes(); } catch { blob = null; }
                        string type = string.IsNullOrEmpty(rso.TypeName) && blob != null ? Guess(blob) : rso.TypeName;
                        byte[]? raw = blob == null ? null : ExtractImage(blob, type ?? "");
                        list.Add(raw != null
                            ? Entry(path, raw, Short(type) + " image")
                            : Entry(path, blob, Short(type)));
                        break;
                    case null: list.Add(new ResourceEntry { Name = path, Kind = "null" }); break;
                    default: list.Add(Entry(path, System.Text.Encoding.UTF8.GetBytes(kv.Value.ToString() ?? ""),
                        kv.Value.GetType().Name)); break;
                }
            }
        }

        /// <summary>Figures out what a serialized blob holds even when the file has
        /// no type bound (a .resources set serialized without a type map): scan the
        /// raw bytes for a .NET type name.</summary>
        static string Guess(byte[] blob)
        {
            string text = System.Text.Encoding.Latin1.GetString(blob, 0, Math.Min(blob.Length, 512));
            foreach (var t in new[] { "System.Drawing.Bitmap", "System.Drawing.Icon",
                "System.Windows.Forms.ImageListStreamer", "System.Drawing.Image" })
                if (text.Contains(t, StringComparison.Ordinal)) return t;
            return "";
        }

        /// <summary>Short human label for a .NET type name.</summary>
        static string Short(string typeName)
        {
            if (string.IsNullOrEmpty(typeName)) return "object";
            string n = typeName.Split(',')[0];
            int i = n.LastIndexOf('.');
            return i >= 0 ? n[(i + 1)..] : n;
        }

        static ResourceEntry Entry(string name, byte[]? data, string? kind = null)
        {
            data ??= [];
            return new()
            {
                Name = name,
                Size = data.Length,
                Entropy = data.Length > 0 ? Analyzer.Entropy(data) : 0,
                Data = data,
                Kind = kind ?? Sniff(data),
                Severity = AssemblySession.IsPe(data) ? Severity.High : Severity.Info,
                Note = AssemblySession.IsPe(data) ? Lang.L("ملف تنفيذي", "executable") : "",
            };
        }

        static string Sniff(byte[] d) =>
            AssemblySession.IsPe(d) ? "PE executable" :
            AssemblySession.LooksLikeImage(d) ? "image" :
            d.Length >= 2 && d[0] == 'P' && d[1] == 'K' ? "ZIP archive" :
            d.Length >= 2 && d[0] == 0x1F && d[1] == 0x8B ? "GZIP" :
            "binary";

        /// <summary>Finds the start of an image inside a serialized blob: the decoder
        /// puts the type name first, so the raw bytes come after a format signature.</summary>
        static byte[]? ExtractImage(byte[] blob, string type)
        {
            int at = Find(blob, [137, 80, 78, 71, 13, 10, 26, 10]);      // PNG
            if (at < 0) at = Find(blob, [0xFF, 0xD8, 0xFF]);             // JPEG
            if (at < 0) at = Find(blob, [0x47, 0x49, 0x46, 0x38]);       // GIF
            if (at < 0 && type.Contains("Icon", StringComparison.Ordinal))
                at = Find(blob, [0, 0, 1, 0]);                            // ICO
            if (at < 0 && type.Contains("Bitmap", StringComparison.Ordinal))
                for (int from = 0; (at = Find(blob, [0x42, 0x4D], from)) >= 0; from = at + 1)
                    if (AssemblySession.LooksLikeImage(blob[at..])) break;
            if (at < 0) return null;
            var img = blob[at..];
            return AssemblySession.LooksLikeImage(img) ? img : null;
        }

        static int Find(byte[] hay, byte[] needle, int from = 0)
        {
            for (int i = from; i + needle.Length <= hay.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }

        static byte[]? Inflate(byte[] data)
        {
            try { using var ds = new System.IO.Compression.DeflateStream(new MemoryStream(data), System.IO.Compression.CompressionMode.Decompress);
                using var ms = new MemoryStream(); ds.CopyTo(ms); return ms.Length > 0 ? ms.ToArray() : null; }
            catch { return null; }
        }
}

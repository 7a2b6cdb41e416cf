/*
 * What a file says about itself: the version strings of its VERSION resource, whether it carries
 * an Authenticode signature and who signed it, and its main icon. Read never throws: a file that
 * is not a PE, or whose parts can't be read, gives empty facts.
 */
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InspectSpy.Core.Native;

namespace InspectSpy.Core;

public sealed class FileFacts
{
    public string Product { get; private set; } = "";
    public string Description { get; private set; } = "";
    public string Company { get; private set; } = "";
    public string FileVersion { get; private set; } = "";
    public string Copyright { get; private set; } = "";
    public bool Signed { get; private set; }
    /// <summary>The signer certificate's simple name; empty when unsigned.</summary>
    public string Signer { get; private set; } = "";

    private byte[]? ico;
    // Typed object, so that loading this class does not load the WPF imaging types.
    private object? icon;

    /// <summary>The main icon as a frozen image, made on first use; null when there is none.</summary>
    public ImageSource? Icon => (ImageSource?)(icon ??= MakeIcon());

    public static FileFacts Read(string path)
    {
        var f = new FileFacts();
        PeImage pe;
        try { pe = PeImage.Parse(File.ReadAllBytes(path)); }
        catch { return f; }
        try
        {
            var ver = pe.Resources.Find(r => r.Type == "VERSION");
            if (ver != null)
            {
                var s = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Walk(ver.Data, 0, ver.Data.Length, 0, s);
                f.Product = s.GetValueOrDefault("ProductName", "").Trim();
                f.Description = s.GetValueOrDefault("FileDescription", "").Trim();
                f.Company = s.GetValueOrDefault("CompanyName", "").Trim();
                f.FileVersion = s.GetValueOrDefault("FileVersion", "").Trim();
                f.Copyright = s.GetValueOrDefault("LegalCopyright", "").Trim();
            }
        }
        catch { }
        try { f.ico = ResourceOps.BuildIco(pe.Resources); } catch { }
        if (pe.HasSignature)
        {
            try
            {
                // The security directory holds a file offset, not an RVA: a WIN_CERTIFICATE
                // (length, revision, type) whose body is the PKCS#7 signed data.
                var (off, size) = pe.Dir(4);
                int len = (int)Math.Min(BitConverter.ToUInt32(pe.Data, (int)off), size);
                var cms = new SignedCms();
                cms.Decode(pe.Data.AsSpan((int)off + 8, len - 8).ToArray());
                f.Signed = true;
                f.Signer = cms.SignerInfos.Count > 0 && cms.SignerInfos[0].Certificate is { } c
                    ? c.GetNameInfo(X509NameType.SimpleName, false) : "";
            }
            catch { }
        }
        return f;
    }

    /// <summary>
    /// The line under the headline: the company, else the signer, else "unknown publisher";
    /// with <paramref name="withVersion"/> the file version follows.
    /// </summary>
    public string PublisherLine(bool withVersion)
    {
        var who = Company.Length > 0 ? Company : Signer.Length > 0 ? Signer : "unknown publisher";
        return withVersion && FileVersion.Length > 0 ? who + "  ·  " + FileVersion : who;
    }

    private ImageSource? MakeIcon()
    {
        if (ico == null) return null;
        // OnLoad decodes the frame at once; the frozen frame can be shown from any thread.
        try { var frame = BitmapFrame.Create(new MemoryStream(ico), BitmapCreateOptions.None, BitmapCacheOption.OnLoad); frame.Freeze(); return frame; }
        catch { return null; }
    }

    /// <summary>
    /// Walks VS_VERSIONINFO blocks (length, value length, type, UTF-16 key, value, children, each
    /// 4-byte aligned): the root's children after its fixed info, StringFileInfo's string tables,
    /// and each table's strings into <paramref name="into"/>, the first table winning.
    /// </summary>
    private static void Walk(byte[] d, int off, int end, int depth, Dictionary<string, string> into)
    {
        while (off + 6 <= end)
        {
            int len = BitConverter.ToUInt16(d, off), valLen = BitConverter.ToUInt16(d, off + 2);
            if (len < 6) return;
            int blockEnd = Math.Min(off + len, end);
            int k = off + 6, ke = k;
            while (ke + 1 < blockEnd && (d[ke] | d[ke + 1]) != 0) ke += 2;
            string key = Encoding.Unicode.GetString(d, k, ke - k);
            int v = Align4(ke + 2);
            if (depth == 0) Walk(d, Align4(v + valLen), blockEnd, 1, into);
            else if (depth == 1) { if (key == "StringFileInfo") Walk(d, v, blockEnd, 2, into); }
            else if (depth == 2) Walk(d, v, blockEnd, 3, into);
            else
            {
                int ve = v;
                while (ve + 1 < blockEnd && (d[ve] | d[ve + 1]) != 0) ve += 2;
                if (ve > v) into.TryAdd(key, Encoding.Unicode.GetString(d, v, ve - v));
            }
            if (depth == 0) return;
            off = Align4(off + len);
        }
    }

    private static int Align4(int x) => (x + 3) & ~3;
}

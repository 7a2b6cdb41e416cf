/*
 * Tests the native-image path end to end: a generated x64 executable, and variants with a managed
 * assembly or a packed script archive appended, are saved to temp files and opened with
 * AssemblySession.Load. The resulting report, node tree and rendered views are then checked. Other
 * tests call FileFacts, ResourceOps and VirusTotal directly on the same generated image, with no
 * session.
 */
using InspectSpy.Core;
using InspectSpy.Core.Native;
using Xunit;

namespace InspectSpy.Tests;

/// <summary>The jobs on a native PE, and the Core logic that the program's handlers call.</summary>
public class NativeJobsTests
{
    [Fact]
    public void LoadAnalysesANativePe()
    {
        var path = TestFiles.Save(TestFiles.Native(), ".exe");
        using var s = AssemblySession.Load(path, null);
        Assert.True(s.IsNative);
        Assert.True(s.Report.IsNative);
        Assert.Contains(s.Report.Imports, i => i.Function == "CreateRemoteThread");
        Assert.Contains(s.Report.Findings, f => f.Category == Rules.INJECT);

        // 0x140001000 is the image base 0x140000000 plus the .text RVA 0x1000, so this is where
        // the code bytes begin.
        var fn = s.AddrMap![0x140001000];
        Assert.Equal(NodeKind.Function, fn.Kind);
        // View 1 is expected to name the called import, and view 2 to show the opcode bytes of the
        // first instruction (sub rsp,28h).
        Assert.Contains("VirtualAllocEx", s.Render(fn, 1, default));
        Assert.Contains("48 83 EC 28", s.Render(fn, 2, default));
        var pseudo = s.Render(fn, 0, default);
        Assert.Contains("CreateRemoteThread", pseudo);
        // The locked decrement of [rbx] must come out as a four-space-indented C-style statement.
        Assert.Contains("    dword ptr [rbx]--;", pseudo);
        // The import table stores KERNEL32.dll, but the DLL node is expected under a lowercase
        // name.
        Assert.Contains(s.AllNodes, n => n.Kind == NodeKind.Import && n.Parent!.Kind == NodeKind.ImportDll && n.Parent.Name == "kernel32.dll");
    }

    [Fact]
    public void AnAssemblyAppendedAfterTheImageIsCarvedOut()
    {
        var managed = TestFiles.Bytes(TestFiles.Managed());
        // 0xA00 is where the raw data of .rsrc ends (0x600 + 0x400), so the managed bytes start
        // right after the last section, as an overlay.
        var path = TestFiles.Save([.. TestFiles.Native()[..0xA00], .. managed], ".exe");
        using var s = AssemblySession.Load(path, null);
        Assert.Contains(s.Report.Findings, f => f.Severity == Severity.Critical && f.Title.Contains("overlay"));
        var node = Assert.Single(s.Root.Children.First(n => n.Name.StartsWith("Embedded .NET")).Children);
        Assert.Equal(managed, ((EmbeddedAssembly)node.Payload!).Data);
    }

    [Fact]
    public void APyInstallerArchiveFollowedByASignatureIsRead()
    {
        var packed = new MemoryStream();
        using (var z = new System.IO.Compression.ZLibStream(packed, System.IO.Compression.CompressionLevel.Optimal, true))
            z.Write("print('hello from python')"u8);
        byte[] data = packed.ToArray(), name = "main\0\0"u8.ToArray();
        // Writes each int as four big-endian bytes.
        static byte[] BE(params int[] v) => v.SelectMany(x => BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(x))).ToArray();
        // The entry length 24 is 16 bytes of ints, two single bytes and the 6-byte name; 26 is the
        // script's length in bytes before compression.
        byte[] toc = [.. BE(18 + name.Length, 0, data.Length, 26), 1, (byte)'s', .. name];
        // The first int, data + toc + 88, counts the cookie too: 8 + 16 + 13 + 51 = 88 bytes.
        byte[] cookie = [.. "MEI\x0C\x0B\x0A\x0B\x0E"u8, .. BE(data.Length + toc.Length + 88, data.Length, toc.Length, 311), .. "python311.dll"u8, .. new byte[51]];
        // The 256 trailing zero bytes keep the cookie away from the end of the file.
        var path = TestFiles.Save([.. TestFiles.Native(), .. data, .. toc, .. cookie, .. new byte[256]], ".exe");

        using var s = AssemblySession.Load(path, null);
        var script = Assert.Single(s.Root.Children.First(n => n.Name.StartsWith("Python")).Children);
        // The padding NULs in the stored name must be trimmed.
        Assert.Equal("main", script.FullName);
        Assert.Contains("hello from python", s.Render(script, 0, default));
    }

    [Fact]
    public void FileFactsReadTheVersionResource()
    {
        var f = FileFacts.Read(TestFiles.Save(TestFiles.Native(), ".exe"));
        Assert.Equal("Acme Ltd", f.Company);
        Assert.Equal("1.2.3.4", f.FileVersion);
        Assert.False(f.Signed);
        // The publisher line joins company and version with a separator; Signed is false because
        // the image carries no certificate.
        Assert.Equal("Acme Ltd  ·  1.2.3.4", f.PublisherLine(true));

        var none = FileFacts.Read(TestFiles.Save("not a PE"u8.ToArray(), ".txt"));
        // A file that is not a PE falls back to a fixed text.
        Assert.Equal("unknown publisher", none.PublisherLine(true));
    }

    [Fact]
    public void IconsAreBuiltFromTheIconGroup()
    {
        var pe = PeImage.Parse(TestFiles.Native());
        var ico = ResourceOps.BuildIco(pe.Resources)!;
        // ICO header (reserved 0, type 1, count 1), then the entry's 1x1 size.
        Assert.Equal(new byte[] { 0, 0, 1, 0, 1, 0, 1, 1 }, ico[..8]);
        // Offset 18 is the image-offset field of the only 16-byte entry; 22 = 6-byte header + 16.
        Assert.Equal(22, BitConverter.ToInt32(ico, 18));
        Assert.Equal(TestFiles.IconImage, ico[22..]);
        Assert.Null(ResourceOps.BuildIco(pe.Resources.Where(r => r.Type != "ICON").ToList()));

        var single = ResourceOps.SingleIcon(pe.Resources.First(r => r.Type == "ICON"))!;
        Assert.Equal(ico, single);

        // A second group gives its own image when it is the one chosen.
        var group = pe.Resources.First(r => r.Type == "GROUP_ICON").Data.ToArray();
        // The last two bytes are the entry's icon ID; setting the low byte to 9 points it at the
        // ICON named "9".
        group[^2] = 9;
        var second = new PeResource { Type = "GROUP_ICON", Name = "2", Data = group };
        var res = pe.Resources.Concat([second, new PeResource { Type = "ICON", Name = "9", Data = [7, 7] }]).ToList();
        Assert.Equal(new byte[] { 7, 7 }, ResourceOps.BuildIco(res, second)![22..]);
    }

    [Fact]
    public void VirusTotalLinkUsesTheLowercaseHash() =>
        Assert.Equal("https://www.virustotal.com/gui/file/abcdef", VirusTotal.ReportUrl("ABCDEF"));
}

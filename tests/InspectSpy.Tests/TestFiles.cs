/*
 * Builds test inputs in memory. A small managed module is made with dnlib, and a hand-laid PE32+
 * image is filled field by field through the W helpers. Section, Rsrc and the Version/Block/Text
 * chain write its section table, resource tree and version resource. Save writes any byte array to
 * a uniquely named temp file for the loaders to open.
 */
using System.Text;
using dnlib.DotNet;
using dnlib.DotNet.Emit;
using dnlib.DotNet.MD;

namespace InspectSpy.Tests;

/// <summary>Input files that the tests make: a small .NET assembly and a small native x64 PE.</summary>
static class TestFiles
{
    public const string Url = "http://evil.example/payload";

    /// <summary>
    /// Demo.Dropper.Run downloads a string with WebClient and starts it with Process.Start;
    /// Demo.Dropper.Helper calls Run; the assembly embeds payload.bin.
    /// </summary>
    public static ModuleDefUser Managed()
    {
        var mod = new ModuleDefUser("Sample.dll", Guid.NewGuid(), AssemblyRefUser.CreateMscorlibReferenceCLR40())
            { Kind = ModuleKind.Dll, RuntimeVersion = MDHeaderRuntimeVersion.MS_CLR_40 };
        // Adding the module to an assembly definition gives it an assembly manifest.
        new AssemblyDefUser("Sample", new Version(1, 2, 3, 4)).Modules.Add(mod);
        var type = new TypeDefUser("Demo", "Dropper", mod.CorLibTypes.Object.TypeDefOrRef)
            { Attributes = TypeAttributes.Public | TypeAttributes.Class };
        mod.Types.Add(type);

        var system = new AssemblyRefUser("System", new Version(4, 0, 0, 0), new PublicKeyToken("b77a5c561934e089"));
        var web = new TypeRefUser(mod, "System.Net", "WebClient", system);
        var process = new TypeRefUser(mod, "System.Diagnostics", "Process", system);
        var ctor = new MemberRefUser(mod, ".ctor", MethodSig.CreateInstance(mod.CorLibTypes.Void), web);
        var download = new MemberRefUser(mod, "DownloadString", MethodSig.CreateInstance(mod.CorLibTypes.String, mod.CorLibTypes.String), web);
        var start = new MemberRefUser(mod, "Start", MethodSig.CreateStatic(new ClassSig(process), mod.CorLibTypes.String), process);

        // Stack trace of Run: newobj pushes a WebClient, ldstr pushes Url, callvirt consumes both
        // and pushes a string, call consumes that and pushes a Process, and pop empties the stack
        // before ret.
        var run = Static(type, "Run");
        run.Body.Instructions.Add(OpCodes.Newobj.ToInstruction(ctor));
        run.Body.Instructions.Add(OpCodes.Ldstr.ToInstruction(Url));
        run.Body.Instructions.Add(OpCodes.Callvirt.ToInstruction(download));
        run.Body.Instructions.Add(OpCodes.Call.ToInstruction(start));
        run.Body.Instructions.Add(OpCodes.Pop.ToInstruction());
        run.Body.Instructions.Add(OpCodes.Ret.ToInstruction());

        var helper = Static(type, "Helper");
        // Gives Run a caller, so there is a call edge to find.
        helper.Body.Instructions.Add(OpCodes.Call.ToInstruction(run));
        helper.Body.Instructions.Add(OpCodes.Ret.ToInstruction());

        mod.Resources.Add(new EmbeddedResource("payload.bin", Encoding.ASCII.GetBytes("hello payload")));
        return mod;
    }

    /// <summary>
    /// Creates an empty public static void method with no parameters; the caller adds the
    /// instructions, ending with ret.
    /// </summary>
    public static MethodDefUser Static(TypeDef type, string name)
    {
        var md = new MethodDefUser(name, MethodSig.CreateStatic(type.Module.CorLibTypes.Void),
            MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.HideBySig) { Body = new CilBody() };
        type.Methods.Add(md);
        return md;
    }

    public static byte[] Bytes(ModuleDef mod)
    {
        var ms = new MemoryStream();
        mod.Write(ms);
        return ms.ToArray();
    }

    public static string Save(byte[] bytes, string ext)
    {
        // A GUID in "N" format (32 hex digits) keeps parallel or repeated saves from colliding.
        var path = Path.Combine(Path.GetTempPath(), "inspectspy-" + Guid.NewGuid().ToString("N") + ext);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>The 40-byte bitmap header and pixels of a 1x1 32-bit icon image.</summary>
    public static readonly byte[] IconImage = [40, 0, 0, 0, 1, 0, 0, 0, 2, 0, 0, 0, 1, 0, 32, 0, .. new byte[32]];

    /// <summary>
    /// A PE32+ x64 executable: .text calls VirtualAllocEx and CreateRemoteThread through the
    /// import table of KERNEL32.dll, and .rsrc holds an icon group and a VERSION resource whose
    /// company is Acme Ltd and whose file version is 1.2.3.4.
    /// </summary>
    public static byte[] Native()
    {
        // File layout: headers at 0, .text raw at 0x200, .idata at 0x400, .rsrc at 0x600 through
        // 0xA00; the rest stays zero.
        var d = new byte[0x1000];
        W(d, 0, (ushort)0x5A4D); W(d, 0x3C, 0x40u);
        W(d, 0x40, 0x4550u);
        // COFF header right after the signature: AMD64 machine, 3 sections, a 0xF0-byte optional
        // header.
        W(d, 0x44, (ushort)0x8664); W(d, 0x46, (ushort)3); W(d, 0x54, (ushort)0xF0); W(d, 0x56, (ushort)0x22);
        // Optional header offset 0x58 = 0x44 + 20-byte COFF header.
        const int opt = 0x58;
        // Magic 0x20B marks PE32+.
        W(d, opt, (ushort)0x20B); d[opt + 2] = 14;
        W(d, opt + 4, 0x200u); W(d, opt + 16, 0x1000u); W(d, opt + 20, 0x1000u);
        W(d, opt + 24, 0x140000000UL); W(d, opt + 32, 0x1000u); W(d, opt + 36, 0x200u);
        W(d, opt + 40, (ushort)6); W(d, opt + 48, (ushort)6);
        // SizeOfImage 0x4000 covers the last section, 0x3000 + 0x1000.
        W(d, opt + 56, 0x4000u); W(d, opt + 60, 0x200u); W(d, opt + 68, (ushort)3);
        W(d, opt + 108, 16u);
        // Data directories start at opt + 112, eight bytes each: entry 1 is imports at 0x2000,
        // entry 2 resources at 0x3000.
        W(d, opt + 112 + 8, 0x2000u); W(d, opt + 112 + 12, 0x100u);
        W(d, opt + 112 + 16, 0x3000u); W(d, opt + 112 + 20, 0x400u);
        // Section headers start at 0x148 = 0x58 + 0xF0.
        Section(d, 0, ".text", 0x1000, 0x200, 0x60000020);
        Section(d, 1, ".idata", 0x2000, 0x400, 0xC0000040);
        Section(d, 2, ".rsrc", 0x3000, 0x600, 0x40000040, 0x400);

        // sub rsp,28h · lock dec dword ptr [rbx] · call [VirtualAllocEx] · call [CreateRemoteThread] · add rsp,28h · ret
        byte[] code = [0x48, 0x83, 0xEC, 0x28, 0xF0, 0xFF, 0x0B, 0xFF, 0x15, 0, 0, 0, 0, 0xFF, 0x15, 0, 0, 0, 0, 0x48, 0x83, 0xC4, 0x28, 0xC3];
        // RIP-relative displacement from the end of the first call (RVA 0x100D) to its
        // address-table slot at 0x2060, giving 0x1053.
        W(code, 9, 0x2060u - 0x100Du);
        W(code, 15, 0x2068u - 0x1013u);
        code.CopyTo(d, 0x200);

        // import descriptor, lookup table at 0x2040, address table at 0x2060, names after
        const int imp = 0x400;
        // Descriptor at RVA 0x2000: lookup table, DLL name and address table; the zero bytes after
        // it end the list.
        W(d, imp, 0x2040u); W(d, imp + 12, 0x20D0u); W(d, imp + 16, 0x2060u);
        foreach (var table in new[] { 0x40, 0x60 })
        {
            // Both tables get the same two 64-bit entries pointing at hint/name records, and the
            // zero third entry ends them.
            W(d, imp + table, 0x2080UL); W(d, imp + table + 8, 0x20A0UL);
        }
        // +0x82 skips the 2-byte zero hint before the name.
        Encoding.ASCII.GetBytes("VirtualAllocEx").CopyTo(d, imp + 0x82);
        Encoding.ASCII.GetBytes("CreateRemoteThread").CopyTo(d, imp + 0xA2);
        Encoding.ASCII.GetBytes("KERNEL32.dll").CopyTo(d, imp + 0xD0);

        // Group header with one 14-byte entry: 1x1, 1 plane, 32 bits, byte count 48, icon ID 1.
        byte[] group = [0, 0, 1, 0, 1, 0, 1, 1, 0, 0, 1, 0, 32, 0, (byte)IconImage.Length, 0, 0, 0, 1, 0];
        // Types 3, 14 and 16 are ICON, GROUP_ICON and VERSION; the RVA is passed so data entries
        // hold addresses, not file offsets.
        Rsrc(0x3000, (3, IconImage), (14, group), (16, Version())).CopyTo(d, 0x600);
        return d;
    }

    static void Section(byte[] d, int i, string name, uint rva, uint raw, uint flags, uint size = 0x200)
    {
        // Each section header is 40 bytes; the virtual and raw sizes are both set to size.
        int o = 0x148 + i * 40;
        Encoding.ASCII.GetBytes(name).CopyTo(d, o);
        W(d, o + 8, size); W(d, o + 12, rva); W(d, o + 16, size); W(d, o + 20, raw); W(d, o + 36, flags);
    }

    /// <summary>A resource tree with one name (1) and one language (1033) per type.</summary>
    static byte[] Rsrc(uint rva, params (int type, byte[] data)[] items)
    {
        var d = new byte[0x400];
        // Per type a 64-byte block holds the name directory at off, the language directory at off
        // + 24 and the data entry at off + 48. For n = 3, off starts at 40 and data at 232.
        int n = items.Length, off = 16 + 8 * n, dataOff = off + n * 64;
        W(d, 14, (ushort)n);
        for (int i = 0; i < n; i++, off += 64)
        {
            // The high bit marks an entry that points at a subdirectory; the language entry below
            // lacks it, so it points at a data entry.
            W(d, 16 + i * 8, (uint)items[i].type); W(d, 20 + i * 8, (uint)off | 0x80000000);
            W(d, off + 14, (ushort)1); W(d, off + 16, 1u); W(d, off + 20, (uint)(off + 24) | 0x80000000);
            W(d, off + 38, (ushort)1); W(d, off + 40, 1033u); W(d, off + 44, (uint)(off + 48));
            W(d, off + 48, rva + (uint)dataOff); W(d, off + 52, (uint)items[i].data.Length);
            items[i].data.CopyTo(d, dataOff);
            // Data is 4-byte aligned: the 48-byte icon at 232 puts the next item at 280.
            dataOff = (dataOff + items[i].data.Length + 3) & ~3;
        }
        return d;
    }

    static byte[] Version() =>
        Block("VS_VERSION_INFO", new byte[52], false,
            Block("StringFileInfo", [], true,
                Block("040904b0", [], true,
                    Block("CompanyName", Text("Acme Ltd"), true),
                    Block("FileVersion", Text("1.2.3.4"), true))));

    static byte[] Text(string s) => Encoding.Unicode.GetBytes(s + "\0");

    /// <summary>
    /// Header placeholders come first because Length must include the children, which are known
    /// only at the end.
    /// </summary>
    static byte[] Block(string key, byte[] value, bool text, params byte[][] children)
    {
        var b = new List<byte>(new byte[6]);
        b.AddRange(Text(key));
        while (b.Count % 4 != 0) b.Add(0);
        b.AddRange(value);
        while (b.Count % 4 != 0) b.Add(0);
        foreach (var c in children) b.AddRange(c);
        var a = b.ToArray();
        W(a, 0, (ushort)a.Length); W(a, 2, (ushort)(text ? value.Length / 2 : value.Length)); W(a, 4, (ushort)(text ? 1 : 0));
        return a;
    }

    /// <summary>
    /// The overload chosen by the caller's cast sets the width: 2, 4 or 8 bytes at offset o.
    /// </summary>
    static void W(byte[] d, int o, ushort v) => BitConverter.GetBytes(v).CopyTo(d, o);
    static void W(byte[] d, int o, uint v) => BitConverter.GetBytes(v).CopyTo(d, o);
    static void W(byte[] d, int o, ulong v) => BitConverter.GetBytes(v).CopyTo(d, o);
}

using dnlib.DotNet;
using dnlib.DotNet.Emit;
using InspectSpy.Core;
using Xunit;

namespace InspectSpy.Tests;

/// <summary>The jobs on a .NET assembly, each run from AssemblySession as the program runs it.</summary>
public class ManagedJobsTests
{
    static AssemblySession Open(ModuleDef? mod = null)
    {
        var path = TestFiles.Save(TestFiles.Bytes(mod ?? TestFiles.Managed()), ".dll");
        return AssemblySession.Load(path, null);
    }

    static TreeNode Node(AssemblySession s, NodeKind kind, string name) =>
        s.AllNodes.First(n => n.Kind == kind && n.Name.StartsWith(name));

    [Fact]
    public void LoadAnalysesTheAssembly()
    {
        // As a compiler leaves them: the framework on the assembly, and on the module ref-safety
        // rules, whose attribute type the module carries itself.
        var mod = TestFiles.Managed();
        var attrBase = new TypeRefUser(mod, "System", "Attribute", mod.CorLibTypes.AssemblyRef);
        var rules = new TypeDefUser("System.Runtime.CompilerServices", "RefSafetyRulesAttribute", attrBase) { Attributes = TypeAttributes.NotPublic | TypeAttributes.Sealed };
        mod.Types.Add(rules);
        var rulesCtor = new MethodDefUser(".ctor", MethodSig.CreateInstance(mod.CorLibTypes.Void, mod.CorLibTypes.Int32),
            MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName) { Body = new CilBody() };
        rules.Methods.Add(rulesCtor);
        rulesCtor.Body.Instructions.Add(OpCodes.Ldarg_0.ToInstruction());
        rulesCtor.Body.Instructions.Add(OpCodes.Call.ToInstruction(new MemberRefUser(mod, ".ctor", MethodSig.CreateInstance(mod.CorLibTypes.Void), attrBase)));
        rulesCtor.Body.Instructions.Add(OpCodes.Ret.ToInstruction());
        mod.CustomAttributes.Add(new CustomAttribute(rulesCtor, [new CAArgument(mod.CorLibTypes.Int32, 11)]));
        mod.Assembly.CustomAttributes.Add(new CustomAttribute(new MemberRefUser(mod, ".ctor", MethodSig.CreateInstance(mod.CorLibTypes.Void, mod.CorLibTypes.String),
            new TypeRefUser(mod, "System.Runtime.Versioning", "TargetFrameworkAttribute", mod.CorLibTypes.AssemblyRef)), [new CAArgument(mod.CorLibTypes.String, ".NETFramework,Version=v4.8")]));
        using var s = Open(mod);
        var r = s.Report;
        Assert.False(s.IsNative);
        Assert.Equal("Sample", r.AssemblyName);
        Assert.Contains(r.Findings, f => f.Title == "WebClient download" && f.Location.Contains("Run"));
        Assert.Contains(r.Findings, f => f.Title == "Process.Start");
        Assert.Contains(r.Behaviors, b => b.Title.StartsWith("Download"));
        Assert.Contains(r.Strings, x => x.Value == TestFiles.Url);
        Assert.Contains(r.Resources, x => x.Name == "payload.bin" && x.Size == 13);
        Assert.True(r.Score > 0);
        Assert.Equal(64, r.Sha256.Length);

        var dir = Path.Combine(Path.GetTempPath(), "inspectspy-" + Guid.NewGuid().ToString("N"));
        s.ExportSource(dir, null, default);
        var build = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet", ["build", Path.Combine(dir, "Sample")]) { RedirectStandardOutput = true })!;
        var log = build.StandardOutput.ReadToEnd();
        build.WaitForExit();
        Assert.True(build.ExitCode == 0, log);
    }

    [Fact]
    public void PayloadsResourcesAndHiddenApiNamesGiveTheTagsThatBehavioursRead()
    {
        var mod = TestFiles.Managed();
        var type = mod.Find("Demo.Dropper", false);
        var resolve = new MethodDefUser("GetProcAddress", MethodSig.CreateStatic(mod.CorLibTypes.IntPtr, mod.CorLibTypes.IntPtr, mod.CorLibTypes.String),
            MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.PinvokeImpl)
            { ImplMap = new ImplMapUser(new ModuleRefUser(mod, "kernel32.dll"), "GetProcAddress", PInvokeAttributes.CallConvWinapi) };
        type.Methods.Add(resolve);
        var random = new byte[8192];
        new Random(1).NextBytes(random);
        byte[] pe = [(byte)'M', (byte)'Z', .. new byte[64]];
        var load = TestFiles.Static(type, "Load");
        foreach (var text in new[] { "WriteProcessMemory", "CreateRemoteThread", "1.0.0.0", Convert.ToBase64String(pe), Convert.ToBase64String(random[..300]) })
        {
            load.Body.Instructions.Add(OpCodes.Ldstr.ToInstruction(text));
            load.Body.Instructions.Add(OpCodes.Pop.ToInstruction());
        }
        load.Body.Instructions.Add(OpCodes.Ret.ToInstruction());
        mod.Resources.Add(new EmbeddedResource("stub.exe", pe));
        mod.Resources.Add(new EmbeddedResource("data.bin", random));

        using var s = Open(mod);
        var tags = s.Report.Findings.Select(f => f.Tag).ToHashSet();
        Assert.Superset(new HashSet<string> { "payload.string", "payload.embedded", "resource.encrypted", "payload.blob", "name.inject.write", "name.inject.thread" }, tags);
        Assert.DoesNotContain("net.payload", tags);
        Assert.DoesNotContain(s.Report.Findings, f => f.Title == "Hard-coded IP");
        Assert.Contains(s.Report.Behaviors, b => b.Title == "Embedded payload");
        Assert.Contains(s.Report.Behaviors, b => b.Title == "Hidden injection APIs");
    }

    [Fact]
    public void ProtectorMarkersAreNamedAndPackagingIsOnlyNoted()
    {
        var mod = TestFiles.Managed();
        mod.Types.Add(new TypeDefUser("", "ConfusedByAttribute", mod.CorLibTypes.Object.TypeDefOrRef));
        mod.Types.Add(new TypeDefUser("Costura", "AssemblyLoader", mod.CorLibTypes.Object.TypeDefOrRef));
        using var s = Open(mod);
        var r = s.Report;
        Assert.Contains(r.Protections, p => p.Name == "ConfuserEx" && p.Severity == Severity.Medium);
        Assert.Contains(r.Findings, f => f.Title == "Protected with ConfuserEx");
        Assert.Contains(r.Protections, p => p.Name.StartsWith("Costura") && p.Severity == Severity.Info);
        Assert.DoesNotContain(r.Findings, f => f.Title.Contains("Costura"));

        // Bodies with an invalid header byte, which dnlib reads as empty.
        var type = mod.Find("Demo.Dropper", false);
        for (int i = 0; i < 5; i++) TestFiles.Static(type, "B" + i).Body.Instructions.Add(OpCodes.Ret.ToInstruction());
        var bytes = TestFiles.Bytes(mod);
        var md = ModuleDefMD.Load(bytes);
        foreach (var m in md.Find("Demo.Dropper", false).Methods.Where(m => m.Name.StartsWith("B")))
            bytes[(int)md.Metadata.PEImage.ToFileOffset(m.RVA)] = 0;
        using var broken = AssemblySession.Load(TestFiles.Save(bytes, ".dll"), null);
        Assert.Contains(broken.Report.Protections, p => p.Name == "Encrypted method bodies");

        // Native-code methods carry no IL and are not counted.
        var mixed = TestFiles.Managed();
        for (int i = 0; i < 5; i++)
            mixed.Find("Demo.Dropper", false).Methods.Add(new MethodDefUser("N" + i, MethodSig.CreateStatic(mixed.CorLibTypes.Void),
                MethodImplAttributes.Native, MethodAttributes.Public | MethodAttributes.Static));
        using var native = Open(mixed);
        Assert.DoesNotContain(native.Report.Protections, p => p.Name == "Encrypted method bodies");
    }

    [Fact]
    public void TreeHoldsTypesMembersResourcesAndPeStructure()
    {
        using var s = Open();
        Assert.Equal(NodeKind.Assembly, s.Root.Kind);
        var run = Node(s, NodeKind.Method, "Run");
        Assert.Same(run, s.Map[run.Token]);
        Assert.Equal(NodeKind.Class, run.Parent!.Kind);
        Assert.Contains(s.AllNodes, n => n.Kind == NodeKind.Resource && n.Name.Contains("payload.bin"));

        var dos = s.Root.Children.First(n => n.Name == "PE").Children[0];
        var text = s.Render(dos, false, default);
        Assert.Contains("offset 0x00000000", text);
        Assert.Contains("0x5A4D", text);
    }

    [Fact]
    public void RendersCSharpILAndVisualBasic()
    {
        var mod = TestFiles.Managed();
        var self = new MethodDefUser("Self", MethodSig.CreateInstance(mod.CorLibTypes.Object), MethodAttributes.Public) { Body = new CilBody() };
        self.Body.Instructions.Add(OpCodes.Ldarg_0.ToInstruction());
        self.Body.Instructions.Add(OpCodes.Ret.ToInstruction());
        mod.Find("Demo.Dropper", false).Methods.Add(self);
        using var s = Open(mod);
        var run = Node(s, NodeKind.Method, "Run");
        Assert.Contains("DownloadString(\"" + TestFiles.Url + "\")", s.Render(run, 0, default));
        Assert.Contains("ldstr", s.Render(run, 1, default));
        Assert.Matches(@"ldarg\.0\s", s.RenderRich(Node(s, NodeKind.Method, "Self"), 1, default).Text);
        var rich = s.RenderRich(run, 0, default);
        Assert.Contains("Process.Start", rich.Text);
        Assert.NotEmpty(rich.Refs);
        Assert.Contains("converter", s.RenderRich(run, 3, default).Text);
    }

    [Fact]
    public void SearchFindsStringsAndMembers()
    {
        using var s = Open();
        Assert.Contains(SearchEngine.Run(s, "evil.example", SearchKind.String, default), h => h.Needle == TestFiles.Url);
        Assert.Contains(SearchEngine.Run(s, "helper", SearchKind.Method, default), h => h.Name.StartsWith("Helper"));
        Assert.Empty(SearchEngine.Run(s, "  ", SearchKind.All, default));
    }

    [Fact]
    public void UsagesListTheCallers()
    {
        using var s = Open();
        var run = Node(s, NodeKind.Method, "Run");
        Assert.Contains("Helper", UsageFinder.Render(s.Module, run.Token, default).Text);
        Assert.Contains("Nothing to analyze", UsageFinder.Render(s.Module, 0, default).Text);
    }

    [Fact]
    public void EditsAreSavedWithTheModule()
    {
        using var s = Open();
        var m = s.Module;
        var type = Node(s, NodeKind.Class, "Dropper");
        MemberFactory.Method(m, type.Token, "public static int Count");
        MemberFactory.Method(m, type.Token, "public static DateTime When");
        MemberFactory.Field(m, type.Token, "static string Version");
        Assert.Throws<InvalidOperationException>(() => MemberFactory.Field(m, type.Token, "Name"));
        ModuleEditor.Rename(m, type, "Loader");
        // Deleting an event's accessor leaves the event without it.
        var dropper = m.Find("Demo.Loader", false);
        dropper.Events.Add(new EventDefUser("Changed", new TypeRefUser(m, "System", "EventHandler", m.CorLibTypes.AssemblyRef)) { AddMethod = dropper.FindMethod("Helper") });
        ModuleEditor.Delete(m, Node(s, NodeKind.Method, "Helper"));
        Assert.Null(dropper.FindEvent("Changed").AddMethod);
        ModuleEditor.AddResource(m, "extra.txt", [1, 2, 3]);
        Assert.Throws<InvalidOperationException>(() => ModuleEditor.AddResource(m, "extra.txt", [4]));

        // A renamed .resources resource takes the code strings naming it along.
        ModuleEditor.AddResource(m, "Demo.Strings.resources", [5]);
        dropper.FindMethod("Run").Body.Instructions.Insert(0, OpCodes.Ldstr.ToInstruction("Demo.Strings"));
        dropper.FindMethod("Run").Body.Instructions.Insert(1, OpCodes.Pop.ToInstruction());
        ModuleEditor.Rename(m, new TreeNode { Kind = NodeKind.Resource, Payload = new ResourceEntry { Name = "Demo.Strings.resources" } }, "Demo.Texts.resources");

        var saved = ModuleDefMD.Load(ModuleEditor.ToBytes(m));
        var t = saved.Find("Demo.Loader", false)!;
        Assert.NotNull(t.FindMethod("Count"));
        Assert.True(t.FindMethod("When").ReturnType.IsValueType);
        Assert.Contains(t.FindMethod("Run").Body.Instructions, i => i.Operand as string == "Demo.Texts");
        Assert.NotNull(t.FindField("Version"));
        Assert.Null(t.FindMethod("Helper"));
        Assert.NotNull(saved.Resources.FindEmbeddedResource("extra.txt"));
    }

    [Fact]
    public void PatchReplacesBodiesAndAssemblyEditorSaves()
    {
        using var s = Open();
        var fix = TestFiles.Managed();
        var run = fix.Find("Demo.Dropper", false).FindMethod("Run");
        run.Body.Instructions.Clear();
        run.Body.Instructions.Add(OpCodes.Ret.ToInstruction());
        // An existing property and event take the new source's types.
        static void Shape(ModuleDef mod, TypeSig type, string delegateName)
        {
            var t = mod.Find("Demo.Dropper", false);
            t.Properties.Add(new PropertyDefUser("Size", PropertySig.CreateStatic(type)));
            t.Events.Add(new EventDefUser("Changed", new TypeRefUser(mod, "System", delegateName, mod.CorLibTypes.AssemblyRef)));
        }
        Shape(s.Module, s.Module.CorLibTypes.Int32, "EventHandler");
        Shape(fix, fix.CorLibTypes.String, "Action");
        CodePatcher.Apply(s.Module, TestFiles.Bytes(fix));
        var patched = s.Module.Find("Demo.Dropper", false);
        Assert.Single(patched.FindMethod("Run").Body.Instructions);
        Assert.Equal("System.String", patched.FindProperty("Size").PropertySig.RetType.FullName);
        Assert.Equal("System.Action", patched.FindEvent("Changed").EventType.FullName);

        AssemblyEditor.Apply(s.Module, "Clean", "Clean tool", new Version(2, 0, 0, 0), new Dictionary<string, string> { ["Demo"] = "Tools" }, "");
        var path = TestFiles.Save([], ".dll");
        AssemblyEditor.Save(s.Module, path);
        var saved = ModuleDefMD.Load(path);
        Assert.Equal("Clean", saved.Assembly.Name.String);
        Assert.Equal(new Version(2, 0, 0, 0), saved.Assembly.Version);
        Assert.NotNull(saved.Find("Tools.Dropper", false));
    }

    [Fact]
    public void HexViewShowsBytesAndMethodBodies()
    {
        using var s = Open();
        var dump = HexView.Dump(s.Bytes!, 0, 20);
        Assert.Contains("20 bytes", dump);
        Assert.Contains("00000000  4D 5A", dump);
        Assert.Contains("00000010", dump);
        var run = s.Module.Find("Demo.Dropper", false).FindMethod("Run");
        Assert.Contains("ldstr", HexView.Method(s.Module, s.Bytes!, run, true));
    }

    [Fact]
    public void ReadModesRefuseTheWrongKindOfFile()
    {
        var native = TestFiles.Save(TestFiles.Native(), ".exe");
        Assert.Throws<InvalidOperationException>(() => AssemblySession.Load(native, null, ReadMode.DotNet));
        var text = TestFiles.Save("just text, not a program"u8.ToArray(), ".exe");
        Assert.Throws<InvalidOperationException>(() => AssemblySession.Load(text, null));
        Assert.Throws<InvalidOperationException>(() => AssemblySession.Load(text, null, ReadMode.Native));
    }

    [Fact]
    public void ReportIsWrittenAsJsonAndMarkdown()
    {
        using var s = Open();
        var json = System.Text.Json.JsonDocument.Parse(ReportWriter.Json(s.Report)).RootElement;
        Assert.Equal(s.Report.Sha256, json.GetProperty("Sha256").GetString());
        var md = ReportWriter.Markdown(s.Report);
        Assert.Contains("WebClient download", md);
        Assert.Contains(s.Report.Sha256, md);
    }
}

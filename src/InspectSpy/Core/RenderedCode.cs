/*
 * Text for the code view together with its clickable spans and foldable regions. CodeOutput is
 * the ITextOutput that the decompiler and the IL disassembler write into: it keeps the text,
 * records every reference as a CodeRef (offset, length, metadata token of this module, key) and
 * every fold as a pair of offsets, and Result hands the whole as one RenderedCode.
 */
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Text;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.Disassembler;
using ICSharpCode.Decompiler.Metadata;
using ICSharpCode.Decompiler.TypeSystem;

namespace InspectSpy.Core;

/// <summary>One linked span in the code text. Token is 0 when the target lies outside the module.</summary>
public sealed class CodeRef
{
    public int Start { get; init; }
    public int Length { get; init; }
    public uint Token { get; init; }
    /// <summary>"t:" plus the 8-digit hex token for module members, "l:" plus the name for locals,
    /// "x:" plus the name for anything else.</summary>
    public string Key { get; init; } = "";
    public string Display { get; init; } = "";
    public bool IsDefinition { get; init; }
    public bool IsLocal { get; init; }
}

/// <summary>Code text with its references and folds; offsets index into Text.</summary>
public sealed class RenderedCode
{
    public string Text { get; set; } = "";
    public List<CodeRef> Refs { get; } = new();
    public List<(int Start, int End)> Folds { get; } = new();

    public static RenderedCode Plain(string text) => new() { Text = text };
}

/// <summary>Collects decompiler or disassembler output as a RenderedCode.</summary>
public sealed class CodeOutput : ITextOutput
{
    private readonly MetadataFile pe;
    private readonly StringBuilder sb = new();
    private readonly RenderedCode rc = new();
    private readonly Stack<int> folds = new();
    private int indent;
    private bool lineStart = true;

    public CodeOutput(MetadataFile pe) => this.pe = pe;

    public string IndentationString { get; set; } = "    ";

    public void Indent() => indent++;
    public void Unindent() => indent--;

    private void Pad()
    {
        if (!lineStart) return;
        lineStart = false;
        for (int i = 0; i < indent; i++) sb.Append(IndentationString);
    }

    public void Write(char ch) { Pad(); sb.Append(ch); }
    public void Write(string text) { Pad(); sb.Append(text); }
    public void WriteLine() { sb.Append('\n'); lineStart = true; }

    private void Link(string text, uint token, string key, bool isDefinition, bool isLocal = false)
    {
        Pad();
        rc.Refs.Add(new CodeRef
        {
            Start = sb.Length, Length = text.Length, Token = token, Key = key, Display = text,
            IsDefinition = isDefinition, IsLocal = isLocal,
        });
        sb.Append(text);
    }

    private uint TokenOf(MetadataFile? module, Handle handle) =>
        module == pe && !handle.IsNil && handle.Kind != HandleKind.String && handle.Kind != HandleKind.UserString
            && handle.Kind != HandleKind.Blob && handle.Kind != HandleKind.Guid && handle.Kind != HandleKind.NamespaceDefinition
            ? (uint)MetadataTokens.GetToken(handle) : 0;

    private void LinkEntity(string text, uint token, string name, bool isDefinition) =>
        Link(text, token, token != 0 ? "t:" + token.ToString("X8") : "x:" + name, isDefinition);

    public void WriteReference(OpCodeInfo opCode, bool omitSuffix = false)
    {
        int dot = opCode.Name.LastIndexOf('.');
        var text = omitSuffix && dot >= 0 ? opCode.Name[..(dot + 1)] : opCode.Name;
        Write(text);
    }

    public void WriteReference(MetadataFile metadata, Handle handle, string text, string protocol = "decompile", bool isDefinition = false) =>
        LinkEntity(text, TokenOf(metadata, handle), text, isDefinition);

    public void WriteReference(IType type, string text, bool isDefinition = false)
    {
        var def = type.GetDefinition();
        var token = def?.ParentModule?.MetadataFile == pe ? (uint)MetadataTokens.GetToken(def.MetadataToken) : 0u;
        LinkEntity(text, token, type.ReflectionName, isDefinition);
    }

    public void WriteReference(IMember member, string text, bool isDefinition = false)
    {
        var def = member.MemberDefinition;
        var token = def?.ParentModule?.MetadataFile == pe && !def.MetadataToken.IsNil
            ? (uint)MetadataTokens.GetToken(def.MetadataToken) : 0u;
        LinkEntity(text, token, member.FullName, isDefinition);
    }

    public void WriteLocalReference(string text, object reference, bool isDefinition = false, bool isParameter = false) =>
        Link(text, 0, "l:" + text, isDefinition, isLocal: true);

    public void MarkFoldStart(string collapsedText = "...", bool defaultCollapsed = false, bool isDefinition = false) =>
        folds.Push(sb.Length);

    public void MarkDefinitionStart() { }

    public void MarkFoldEnd()
    {
        if (folds.Count > 0) rc.Folds.Add((folds.Pop(), sb.Length));
    }

    public RenderedCode Result() { rc.Text = sb.ToString(); return rc; }
}

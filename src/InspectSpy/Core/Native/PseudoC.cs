/*
 * Lifts one discovered function to C-like text, one statement per instruction: moves become
 * assignments, arithmetic becomes compound assignment, a compare or test followed by a
 * conditional jump becomes "if (...) goto", calls and returns are written as such with their
 * symbols, and string operands are shown as literals. Instructions without a C form stay as
 * __asm lines, so nothing is hidden.
 */
using System.Text;
using System.Text.RegularExpressions;
using Iced.Intel;

namespace InspectSpy.Core.Native;

public static class PseudoC
{
    private static readonly Dictionary<Mnemonic, string> Compound = new()
    {
        [Mnemonic.Add] = "+=", [Mnemonic.Sub] = "-=", [Mnemonic.And] = "&=", [Mnemonic.Or] = "|=",
        [Mnemonic.Xor] = "^=", [Mnemonic.Shl] = "<<=", [Mnemonic.Sal] = "<<=", [Mnemonic.Shr] = ">>=",
        [Mnemonic.Sar] = ">>=", [Mnemonic.Imul] = "*=",
    };

    private static readonly Regex Prefixes = new(@"^((lock|rep|repe|repne|xacquire|xrelease|bnd|notrack) )*");

    public static string Lift(NativeProgram prog, NFunction fn)
    {
        var ret = prog.Bitness == 64 ? "rax" : "eax";
        var ins = fn.Ips.Select(prog.DecodeAt).ToList();
        var labels = ins.Where(i => i.IsJccShortOrNear || i.IsJmpShortOrNear).Select(i => i.NearBranchTarget).ToHashSet();
        var sb = new StringBuilder();
        sb.AppendLine($"// {fn.Name} @ {prog.Fmt(fn.Start)}, {fn.Ips.Count} instructions");
        sb.AppendLine($"void {fn.Name}()").AppendLine("{");
        string? left = null, right = null; bool test = false;
        foreach (var i in ins)
        {
            if (labels.Contains(i.IP) && i.IP != fn.Start) sb.AppendLine($"loc_{i.IP:X}:");
            var text = prog.Text(i);
            // The operands follow the mnemonic, past any lock / rep prefix.
            int sp = text.IndexOf(' ', Prefixes.Match(text).Length);
            var ops = sp < 0 ? Array.Empty<string>() : text[(sp + 1)..].Trim().Split(", ");
            string a = ops.Length > 0 ? ops[0] : "", b = ops.Length > 1 ? ops[1] : "";
            string stmt;
            switch (i.Mnemonic)
            {
                case Mnemonic.Nop: continue;
                case Mnemonic.Mov or Mnemonic.Movzx or Mnemonic.Movsx or Mnemonic.Movsxd when ops.Length == 2:
                    stmt = $"{a} = {Operand(prog, i, b)};"; break;
                case Mnemonic.Lea when ops.Length == 2:
                    stmt = $"{a} = &{Operand(prog, i, b)};"; break;
                case Mnemonic.Xor when ops.Length == 2 && a == b:
                    stmt = $"{a} = 0;"; break;
                case var m when Compound.TryGetValue(m, out var op) && ops.Length == 2:
                    stmt = $"{a} {op} {Operand(prog, i, b)};"; break;
                case Mnemonic.Inc: stmt = $"{a}++;"; break;
                case Mnemonic.Dec: stmt = $"{a}--;"; break;
                case Mnemonic.Push: stmt = $"push({Operand(prog, i, a)});"; break;
                case Mnemonic.Pop: stmt = $"{a} = pop();"; break;
                case Mnemonic.Cmp or Mnemonic.Test:
                    (left, right, test) = (a, b, i.Mnemonic == Mnemonic.Test); continue;
                case Mnemonic.Call:
                    stmt = $"{ret} = {Target(prog, i, a)}();"; break;
                case Mnemonic.Ret: stmt = $"return {ret};"; break;
                case Mnemonic.Jmp when i.IsJmpShortOrNear:
                    stmt = prog.Functions.TryGetValue(i.NearBranchTarget, out var tail) && tail != fn
                        ? $"return {tail.Name}();" : $"goto loc_{i.NearBranchTarget:X};";
                    break;
                case Mnemonic.Jmp: stmt = $"return {Target(prog, i, a)}();"; break;
                default:
                    stmt = i.IsJccShortOrNear
                        ? $"if ({Condition(i.ConditionCode, left, right, test)}) goto loc_{i.NearBranchTarget:X};"
                        : $"__asm {{ {text.Trim()} }}";
                    break;
            }
            sb.Append("    ").AppendLine(stmt);
        }
        return sb.AppendLine("}").ToString();
    }

    /// <summary>An operand, shown as a string literal when it points at a known string.</summary>
    private static string Operand(NativeProgram prog, in Instruction i, string text)
    {
        if (prog.MemAddress(i, out var addr) && prog.StringLiteral(addr) is { } s) return s;
        for (int k = 0; k < i.OpCount; k++)
            if (i.GetOpKind(k) is OpKind.Immediate32 or OpKind.Immediate64 or OpKind.Immediate32to64
                && prog.StringLiteral(i.GetImmediate(k)) is { } s2) return s2;
        return text;
    }

    /// <summary>The called symbol: a function, an import slot, or the operand text.</summary>
    private static string Target(NativeProgram prog, in Instruction i, string text)
    {
        if (i.IsCallNear || i.IsJmpNear || i.IsJmpShort)
            return prog.SymbolFor(i.NearBranchTarget) ?? $"sub_{i.NearBranchTarget:X}";
        if (prog.MemAddress(i, out var slot) && prog.SymbolFor(slot) is { } name) return name;
        return "(*" + text + ")";
    }

    private static string Condition(ConditionCode cc, string? left, string? right, bool test)
    {
        if (left == null) return cc.ToString();
        string l = test ? (left == right ? left : $"({left} & {right})") : left, r = test ? "0" : right!;
        return cc switch
        {
            ConditionCode.e => $"{l} == {r}", ConditionCode.ne => $"{l} != {r}",
            ConditionCode.l or ConditionCode.b => $"{l} < {r}", ConditionCode.le or ConditionCode.be => $"{l} <= {r}",
            ConditionCode.g or ConditionCode.a => $"{l} > {r}", ConditionCode.ge or ConditionCode.ae => $"{l} >= {r}",
            ConditionCode.s => $"{l} < 0", ConditionCode.ns => $"{l} >= 0",
            _ => $"{cc}({l}, {r})",
        };
    }
}

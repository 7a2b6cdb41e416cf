/*
 * Builds a function-level model of a PE image's x86 or x64 code and renders it as text. Discover
 * fills a queue from the entry point, TLS callbacks, non-forwarded exports, .pdata entries and, on
 * 32-bit images, a prologue scan. It then walks each start by recursive descent, which queues
 * near-call targets as new functions and records data references, IAT hits and constant stack
 * writes. Afterwards it marks import thunks, turns calls through them into API hits, names every
 * function and builds Ordered. FunctionContaining, SymbolFor, Listing and the formatter's resolver
 * read that state, so they give useful results only after Discover has run.
 */
using System.Text;

using Iced.Intel;
using Decoder = Iced.Intel.Decoder;

namespace InspectSpy.Core.Native
{
    /// <summary>
    /// One discovered function: its start, the instruction addresses reached from it, the imports
    /// it uses, its outgoing direct calls and tail jumps, and the constant bytes it stores into its
    /// frame.
    /// </summary>
    public sealed class NFunction
    {
        public ulong Start { get; init; }
        public string Name { get; set; } = "";
        /// <summary>
        /// Filled in walk order, so the start comes first. Discover sorts it afterwards, and
        /// FunctionContaining binary-searches the sorted list.
        /// </summary>
        public readonly List<ulong> Ips = new();
        /// <summary>
        /// Case-insensitive, so an import seen directly and again through a thunk is counted once.
        /// </summary>
        public readonly HashSet<string> Apis = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Targets are kept raw, so calls into thunks are only recognised when Discover matches
        /// them against ThunkName.
        /// </summary>
        public readonly List<(ulong at, ulong target)> Calls = new();
        /// <summary>Writes to the frame that were a literal byte (MOV [ebp-0xE], 'i').</summary>
        public readonly Dictionary<(Register reg, long off), byte> StackBytes = new();
        public Severity? Flag { get; set; }
        /// <summary>
        /// Set when the first instruction is a jmp through an IAT slot.
        /// </summary>
        public bool IsThunk { get; set; }
    }

    /// <summary>
    /// Disassembly and shallow function model for PE images.
    /// Functions are seeded from the entry point, TLS callbacks, exports and x64 .pdata;
    /// 32-bit images also get a prologue scan. Direct calls keep the raw callee, so
    /// calls through import thunks can be resolved once all functions are known.
    /// </summary>
    public sealed class NativeProgram
    {
        public readonly PeImage Pe;
        public readonly int Bitness;
        /// <summary>
        /// Keyed by the absolute slot VA (ImageBase + IatRva), which is the form MemAddress returns
        /// for memory operands. A later import with the same slot replaces an earlier one.
        /// </summary>
        public readonly Dictionary<ulong, PeImport> ImportByIat = new();
        /// <summary>
        /// Keyed by start VA. An entry is added before its walk, so a start that is queued again is
        /// skipped.
        /// </summary>
        public readonly Dictionary<ulong, NFunction> Functions = new();
        /// <summary>
        /// Empty until Discover finishes. FunctionContaining relies on it being sorted by Start.
        /// </summary>
        public List<NFunction> Ordered { get; private set; } = new();

        #region Limits (safety and performance bounds)

        /// <summary>
        /// Checked against MaxTotal only before a new function is walked, so the final total can
        /// exceed MaxTotal by up to one function's walk.
        /// </summary>
        public int InstructionCount { get; private set; }
        /// <summary>
        /// Set when Discover leaves the queue unfinished because the function or instruction cap
        /// was reached.
        /// </summary>
        public bool Truncated { get; private set; }
        private const int MaxFunctions   = 40_000;
        private const int MaxPerFunction = 40_000;
        private const int MaxTotal       = 3_000_000;

        #endregion

        /// <summary>
        /// Data address → (function start, instruction VA) sites. AddRef keeps at most 64 sites per
        /// address.
        /// </summary>
        public readonly Dictionary<ulong, List<(ulong func, ulong ip)>> Refs = new();
        /// <summary>API IAT entry → every code site that calls it through a thunk.</summary>
        public readonly Dictionary<ulong, List<(ulong fn, ulong ip)>> ImportXrefs = new();
        /// <summary>Thunk function start → API display name.</summary>
        public readonly Dictionary<ulong, string> ThunkName = new();
        /// <summary>
        /// Read by StringLiteral and the resolver. Nothing in this class adds entries.
        /// </summary>
        public readonly Dictionary<ulong, string> StringAt = new();
        /// <summary>
        /// Names given to seeds. The first name for a VA wins.
        /// </summary>
        public readonly Dictionary<ulong, string> Names = new();

        public NativeProgram(PeImage pe)
        {
            Pe = pe; Bitness = pe.Bitness;
            foreach (var imp in pe.Imports) ImportByIat[pe.ImageBase + imp.IatRva] = imp;
        }

        public bool CanDisassemble => Pe.IsX86Family;
        /// <summary>
        /// Gives 16 hex digits for 64-bit images and 8 otherwise, e.g. 0x401000 → "00401000" on
        /// 32-bit.
        /// </summary>
        public string Fmt(ulong va) => Bitness == 64 ? va.ToString("X16") : va.ToString("X8");

        #region Discovery

        /// <summary>Recursive-descent disassembly from the entry point, TLS callbacks, exported functions and .pdata entries, with a prologue scan on 32-bit images.</summary>
        public void Discover(System.Threading.CancellationToken ct = default)
        {
            // Leaves Functions and Ordered empty for non-x86 machines.
            if (!CanDisassemble) return;

            var queue = new Queue<ulong>();
            // Drops seeds that are not executable. Because the first name is kept, an export at
            // the entry VA stays named "entry".
            void Seed(ulong va, string? name)
            {
                if (!Pe.IsExecutableVa(va)) return;
                if (name != null && !Names.ContainsKey(va)) Names[va] = name;
                queue.Enqueue(va);
            }
            Seed(Pe.EntryVa, "entry");
            for (int i = 0; i < Pe.TlsCallbacks.Count; i++) Seed(Pe.TlsCallbacks[i], "tls_callback_" + i);
            // Forwarded exports point at another module's code, so they are not seeded. An unnamed
            // export with ordinal 7 becomes "export_7".
            foreach (var e in Pe.Exports)
                if (e.Forwarder == null) Seed(Pe.ImageBase + e.Rva, e.Name.Length > 0 ? e.Name : "export_" + e.Ordinal);
            // x64 .pdata RUNTIME_FUNCTION entries
            foreach (var (begin, _) in Pe.RuntimeFunctions)
                Seed(Pe.ImageBase + begin, null);
            if (Bitness == 32) ScanPrologues(queue);

            // The queue can hold duplicates from several seeds and calls. The ContainsKey check
            // turns every repeat into a no-op.
            while (queue.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                ulong start = queue.Dequeue();
                if (Functions.ContainsKey(start)) continue;
                if (Functions.Count >= MaxFunctions || InstructionCount >= MaxTotal) { Truncated = true; break; }
                var fn = new NFunction { Start = start };
                // Registered before the walk, so a jmp back to this same start is recorded as a
                // tail call instead of being walked again.
                Functions[start] = fn;
                Walk(fn, queue);
            }

            // Must run before the sort below, because only here is Ips[0] certain to be the
            // function start; after sorting, a backward jump can put a lower address first.
            foreach (var fn in Functions.Values)
            {
                if (fn.Ips.Count == 0) continue;
                var first = DecodeAt(fn.Ips[0]);
                if (first.Mnemonic == Mnemonic.Jmp && MemAddress(first, out ulong m) && ImportByIat.TryGetValue(m, out var imp))
                {
                    fn.IsThunk = true;
                    ThunkName[fn.Start] = imp.Display;
                }
            }

            // Now that thunks are known, every call that went through one becomes an API hit on the caller.
            foreach (var fn in Functions.Values)
                foreach (var (at, @to) in fn.Calls)
                    if (ThunkName.TryGetValue(to, out string? api))
                    {
                        fn.Apis.Add(api);
                        // Data-side xref: which sites call through this import's IAT slot
                        var thunk = Functions[to];
                        // Decodes the thunk's jmp again to get its IAT slot. The xref is then
                        // recorded against the caller's call site, not the thunk.
                        if (thunk.Ips.Count > 0 && MemAddress(DecodeAt(thunk.Ips[0]), out ulong slot))
                            AddRef(ImportXrefs, slot, fn.Start, at);
                    }

            foreach (var fn in Functions.Values)
            {
                // Required by FunctionContaining, which binary-searches Ips.
                fn.Ips.Sort();
                // Priority is seed name, then "j_" plus the import name, then "sub_" plus hex,
                // e.g. a start of 0x401000 gives "sub_401000".
                fn.Name = Names.TryGetValue(fn.Start, out string? n) ? Sanitize(n)
                        : fn.IsThunk ? "j_" + ThunkName[fn.Start] : "sub_" + fn.Start.ToString("X");
            }
            Ordered = Functions.Values.OrderBy(f => f.Start).ToList();
        }

        // Looks for `push ebp; mov ebp, esp` (55 8B EC or 55 89 E5) at 16-byte steps
        // from the start of each executable section's raw data.
        private void ScanPrologues(Queue<ulong> queue)
        {
            foreach (var s in Pe.Sections.Where(s => s.IsExecutable && s.RawSize > 0))
            {
                var d = Pe.Data;
                // The end is pulled back by 3 so that d[p + 2] stays inside both the section and
                // the file. Example: RawOffset 0x400, VirtualAddress 0x1000, match at p = 0x420 →
                // ImageBase + 0x1020. Candidates already in Functions are skipped later by
                // Discover.
                for (int p = (int)s.RawOffset, end = (int)Math.Min((long)s.RawOffset + s.RawSize, d.Length) - 3; p < end; p += 16)
                    if (d[p] == 0x55 && ((d[p + 1] == 0x8B && d[p + 2] == 0xEC) || (d[p + 1] == 0x89 && d[p + 2] == 0xE5)))
                        queue.Enqueue(Pe.ImageBase + s.VirtualAddress + (uint)(p - (int)s.RawOffset));
            }
        }

        /// <summary>
        /// Depth-first over one function's control flow. Each popped address is decoded straight
        /// ahead until a stop, and `seen` is shared across these runs so overlapping paths end at
        /// the first instruction already decoded.
        /// </summary>
        private void Walk(NFunction fn, Queue<ulong> funcQueue)
        {
            var seen = new HashSet<ulong>();
            var work = new Stack<ulong>();
            work.Push(fn.Start);
            while (work.Count > 0 && seen.Count < MaxPerFunction)
            {
                ulong va = work.Pop();
                if (seen.Contains(va)) continue;
                // An address with no file offset has no bytes to decode, so that path is dropped.
                var dec = DecoderAt(va, out bool ok); if (!ok) continue;
                while (seen.Count < MaxPerFunction)
                {
                    ulong ip = dec.IP;
                    if (seen.Contains(ip)) break;
                    dec.Decode(out var ins);
                    if (ins.IsInvalid || ins.Code == Code.INVALID) break;
                    seen.Add(ip); fn.Ips.Add(ip); InstructionCount++;

                    RecordRefs(fn, ins);

                    bool stop = false;
                    switch (ins.FlowControl)
                    {
                        case FlowControl.Call:
                            // Only direct near calls carry a target. Far calls are ignored here,
                            // and indirect calls reach the IndirectCall case below.
                            if (ins.IsCallNear)
                            {
                                fn.Calls.Add((ip, ins.NearBranchTarget));
                                // The raw target is kept in Calls even when it is not executable.
                                // Only executable targets become new functions.
                                if (Pe.IsExecutableVa(ins.NearBranchTarget)) funcQueue.Enqueue(ins.NearBranchTarget);
                            }
                            break;
                        case FlowControl.ConditionalBranch:
                            // The taken side is deferred on the stack, and the fall-through
                            // continues in this inner loop.
                            if (Pe.IsExecutableVa(ins.NearBranchTarget)) work.Push(ins.NearBranchTarget);
                            break;
                        case FlowControl.UnconditionalBranch:
                            if (ins.IsJmpShortOrNear && Pe.IsExecutableVa(ins.NearBranchTarget))
                            {
                                // A jump to a known start or seed name is treated as a tail call.
                                // Whether a target is already in Functions depends on discovery
                                // order, so the same jump can be classified differently.
                                if (Functions.ContainsKey(ins.NearBranchTarget) || Names.ContainsKey(ins.NearBranchTarget))
                                    fn.Calls.Add((ip, ins.NearBranchTarget));          // tail-jump to known fn
                                else work.Push(ins.NearBranchTarget);
                            }
                            // Every unconditional jump, including an indirect one, ends the
                            // current run.
                            stop = true;
                            break;
                        case FlowControl.Interrupt:
                            // Only int3 ends the run. Other interrupts fall through.
                            stop = ins.Mnemonic == Mnemonic.Int3;
                            break;
                        case FlowControl.Next:
                        case FlowControl.IndirectCall:
                        case FlowControl.XbeginXabortXend:
                            break;
                        // Returns, indirect branches and exception-type flow end the run.
                        default:
                            stop = true;
                            break;
                    }
                    // Also stops when the next address wraps to zero or has no file data behind
                    // it.
                    if (stop || ins.NextIP == 0 || VaInvalid(ins.NextIP)) break;
                }
            }
        }

        #endregion

        private bool VaInvalid(ulong va) => Pe.VaToOffset(va) < 0;

        private void RecordRefs(NFunction fn, in Instruction ins)
        {
            ulong ip = ins.IP;
            // An IAT slot counts as an API use. Any other resolvable address becomes a data
            // reference.
            if (MemAddress(ins, out ulong addr))
            {
                if (ImportByIat.TryGetValue(addr, out var imp))
                {
                    fn.Apis.Add(imp.Display);
                    AddRef(ImportXrefs, addr, fn.Start, ip);
                }
                else AddRef(Refs, addr, fn.Start, ip);
            }
            // immediate that looks like a VA (Push OFFSET str) → data ref
            for (int i = 0; i < ins.OpCount; i++)
            {
                // Example: push 0x403010 with ImageBase 0x400000 and SizeOfImage 0x5000 is
                // recorded in Refs.
                var k = ins.GetOpKind(i);
                if (k is OpKind.Immediate32 or OpKind.Immediate64 or OpKind.Immediate32to64)
                {
                    ulong v = ins.GetImmediate(i);
                    if (v >= Pe.ImageBase && v < Pe.ImageBase + Pe.SizeOfImage) AddRef(Refs, v, fn.Start, ip);
                }
            }

            // [base+disp], imm  -- the `MOV [ebp-0Eh],69h` construction idiom. Record the
            // written bytes per frame slot so a frame-local string can be recovered.
            if (ins.Mnemonic == Mnemonic.Mov && ins.OpCount == 2 && ins.Op0Kind == OpKind.Memory
                && ins.MemoryIndex == Register.None
                && ins.MemoryBase is Register.EBP or Register.RBP or Register.ESP or Register.RSP
                && ins.Op1Kind is OpKind.Immediate8 or OpKind.Immediate8to16 or OpKind.Immediate8to32 or OpKind.Immediate8to64
                    or OpKind.Immediate16 or OpKind.Immediate32 or OpKind.Immediate32to64)
            {
                // The write width in bytes. Only widths from 1 to 8 are split.
                int sz = ins.MemorySize.GetSize();
                if (sz >= 1 && sz <= 8)
                {
                    ulong v = ins.GetImmediate(1);
                    long disp = Disp(ins);
                    for (int i = 0; i < sz; i++)
                        fn.StackBytes[(ins.MemoryBase, disp + i)] = (byte)(v >> (8 * i));
                }
            }
        }

        private static void AddRef(Dictionary<ulong, List<(ulong fn, ulong ip)>> d, ulong addr, ulong func, ulong ip)
        {
            // Creates the list on first use. Once 64 sites are stored, further sites are dropped.
            if (!d.TryGetValue(addr, out var l)) d[addr] = l = new();
            if (l.Count < 64) l.Add((func, ip));
        }

        /// <summary>
        /// The 32-bit displacement is cast to int so it sign-extends, e.g. 0xFFFFFFF2 → -14.
        /// </summary>
        public long Disp(in Instruction ins) => Bitness == 64 ? (long)ins.MemoryDisplacement64 : (int)ins.MemoryDisplacement32;
        /// <summary>
        /// Resolves a memory operand, including lea's, to an absolute VA. RIP-relative forms
        /// succeed whatever the target. A bare displacement succeeds only inside the image, and any
        /// register-based form fails.
        /// </summary>
        public bool MemAddress(in Instruction ins, out ulong addr)
        {
            addr = 0; bool mem = false;
            for (int i = 0; i < ins.OpCount; i++) if (ins.GetOpKind(i) == OpKind.Memory) { mem = true; break; }
            if (!mem) return false;
            if (ins.IsIPRelativeMemoryOperand) { addr = ins.IPRelativeMemoryAddress; return true; }  // x64 [rip+disp] — the common addressing mode
            if (ins.MemoryBase == Register.None && ins.MemoryIndex == Register.None)
            { addr = Bitness == 64 ? ins.MemoryDisplacement64 : ins.MemoryDisplacement32; return addr >= Pe.ImageBase && addr < Pe.ImageBase + Pe.SizeOfImage; }
            return false;
        }

        /// <summary>Decoder positioned at a VA, or null. Bounded by section end. Parameterized by bitness.</summary>
        public Decoder DecoderAt(ulong va, out bool ok)
        {
            long off = Pe.VaToOffset(va); ok = off >= 0;
            if (!ok) return null!;
            var s = Pe.SectionOfRva((uint)(va - Pe.ImageBase));
            // Reading is limited to the end of the section's raw data, so decoding cannot run into
            // the next section. Outside any section, it is limited by the file length.
            long end = s != null ? Math.Min((long)s.RawOffset + s.RawSize, Pe.Data.Length) : Pe.Data.Length;
            // Guards against an offset that lies past the computed end.
            int len = (int)Math.Max(0, end - off);
            var dec = Decoder.Create(Bitness, new ByteArrayCodeReader(Pe.Data, (int)off, len));
            // Setting IP makes decoded addresses and branch targets come out as VAs.
            dec.IP = va;
            return dec;
        }

        public Instruction DecodeAt(ulong va)
        {
            var dec = DecoderAt(va, out bool ok);
            // For an unmapped address this returns a zero-valued Instruction, whose Code is
            // Code.INVALID.
            if (!ok) return default;
            dec.Decode(out var ins); return ins;
        }

        /// <summary>Which discovered function (if any) contains this instruction VA. Binary search by start address.</summary>
        public NFunction? FunctionContaining(ulong va)
        {
            if (Functions.TryGetValue(va, out var f)) return f;
            // Finds the last function whose start is at or below va. It depends on Ordered, so it
            // returns null before Discover.
            int lo = 0, hi = Ordered.Count - 1, ans = -1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                if (Ordered[mid].Start <= va) { ans = mid; lo = mid + 1; } else hi = mid - 1;
            }
            // At most 8 candidates; functions may straddle one another
            for (int i = ans; i >= 0 && i > ans - 8; i--)
                if (Ordered[i].Ips.BinarySearch(va) >= 0) return Ordered[i];
            return null;
        }

        /// <summary>
        /// Makes a symbol name safe: every character other than a letter, digit, '_', '@', '?' or '$' becomes '_'.
        /// </summary>
        public static string Sanitize(string n)
        {
            var sb = new StringBuilder();
            foreach (char c in n) sb.Append(char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '?' || c == '$' ? c : '_');
            // Empty input returns "_". An input like "a::b" becomes "a__b". Non-ASCII letters are
            // kept, because IsLetterOrDigit accepts them.
            return sb.Length > 0 ? sb.ToString() : "_";
        }

        public string? SymbolFor(ulong addr)
        {
            // Import slots win over function names. Names covers seeds that were never walked
            // because Discover stopped early.
            if (ImportByIat.TryGetValue(addr, out var imp)) return imp.Display;
            if (Functions.TryGetValue(addr, out var fn)) return fn.Name;
            if (Names.TryGetValue(addr, out var n)) return Sanitize(n);
            return null;
        }

        public string? StringLiteral(ulong addr)
        {
            if (!StringAt.TryGetValue(addr, out var s)) return null;
            // Strings longer than 120 characters get an ellipsis inside the closing quote.
            return "\"" + NameUtil.AsCSharpLiteralFragment(s, 120) + (s.Length > 120 ? "…" : "") + "\"";
        }

        /// <summary>
        /// Iced asks this for operand addresses while formatting. Returning false makes Iced print
        /// the number.
        /// </summary>
        private sealed class Resolver : ISymbolResolver
        {
            private readonly NativeProgram p;
            public Resolver(NativeProgram p) { this.p = p; }
            public bool TryGetSymbol(in Instruction instruction, int operand, int instructionOperand, ulong address, int addressSize, out SymbolResult symbol)
            {
                string? s = p.SymbolFor(address);
                if (s == null && p.StringAt.ContainsKey(address)) s = "str_" + address.ToString("X");
                if (s != null) { symbol = new SymbolResult(address, s); return true; }
                symbol = default; return false;
            }
        }

        private Formatter? formatter;
        /// <summary>
        /// Built once and shared by Text and Listing. With RipRelativeAddresses off, rip-relative
        /// operands print as absolute targets, which the resolver can then name.
        /// </summary>
        private Formatter Fmtr => formatter ??= new IntelFormatter(new Resolver(this))
        {
            Options = { FirstOperandCharIndex = 8, SpaceAfterOperandSeparator = true, HexPrefix = "0x", HexSuffix = null, UppercaseHex = true, RipRelativeAddresses = false }
        };

        public string Text(in Instruction ins) { var o = new StringOutput(); Fmtr.Format(ins, o); return o.ToStringAndReset(); }

        public string Listing(NFunction fn)
        {
            var sb = new StringBuilder();
            var targets = new HashSet<ulong>();
            var ins = new List<Instruction>(fn.Ips.Count);
            // Ips is sorted after Discover, so the listing follows address order. Jump targets are
            // gathered first so labels can be placed before their instructions.
            foreach (var ip in fn.Ips)
            {
                var i = DecodeAt(ip); ins.Add(i);
                if (i.IsJccShortOrNear || i.IsJmpShortOrNear) targets.Add(i.NearBranchTarget);
            }

            sb.AppendLine("; ─────────────────────────────────────────────────────────────");
            sb.AppendLine($";  {fn.Name}    {Fmt(fn.Start)}    {fn.Ips.Count} instructions");
            if (fn.Apis.Count > 0) sb.AppendLine(";  calls: " + string.Join(", ", fn.Apis.OrderBy(x => x).Take(24)));
            // Scans every function's calls on each listing and keeps up to 12 callers, including
            // tail-jumpers.
            var callers = Functions.Values.Where(f => f.Calls.Any(c => c.target == fn.Start)).Take(12).Select(f => f.Name).ToList();
            if (callers.Count > 0) sb.AppendLine(";  called by: " + string.Join(", ", callers));
            sb.AppendLine("; ─────────────────────────────────────────────────────────────");
            sb.AppendLine();

            var o = new StringOutput();
            ulong prevEnd = 0;
            foreach (var i in ins)
            {
                var ip = i;   // Format() takes 'in'
                // A blank line marks a gap where the next address does not follow the previous
                // instruction.
                if (prevEnd != 0 && ip.IP != prevEnd) sb.AppendLine();
                if (targets.Contains(ip.IP) && ip.IP != fn.Start) sb.AppendLine($"loc_{ip.IP:X}:");

                Fmtr.Format(ip, o);

                var bytes = new StringBuilder();
                long off = Pe.VaToOffset(ip.IP);
                // Shows at most 10 bytes, and the column is padded to 31 characters (10 × 3 + 1)
                // so the text stays aligned.
                for (int k = 0; k < Math.Min(ip.Length, 10); k++) bytes.Append(Pe.Data[off + k].ToString("X2")).Append(' ');

                string ann = "";
                // A string at the memory operand is preferred. Otherwise the first immediate that
                // names a known string is used.
                if (MemAddress(ip, out ulong a) && StringLiteral(a) is { } s) ann = "    ; " + s;
                else for (int j = 0; j < ip.OpCount && ann.Length == 0; j++)
                    {
                        var k = ip.GetOpKind(j);
                        if (k is OpKind.Immediate32 or OpKind.Immediate64 or OpKind.Immediate32to64)
                            if (StringLiteral(ip.GetImmediate(j)) is { } s2) ann = "    ; " + s2;
                    }

                sb.Append(Fmt(ip.IP)).Append("  ").Append(bytes.ToString().PadRight(31)).Append(o.ToStringAndReset()).AppendLine(ann);

                // After a return, jump or exception-type instruction prevEnd resets to 0, so the
                // next instruction gets no gap line even if addresses skip.
                prevEnd = ip.FlowControl is FlowControl.Return or FlowControl.UnconditionalBranch or FlowControl.Exception ? 0 : ip.NextIP;
            }
            return sb.ToString();
        }

        public string Hex(ulong start, int length)
        {
            long off = Pe.VaToOffset(start); if (off < 0) return "// not backed by file data";
            // The length is clipped to the end of the file data, so the dump can run past section
            // boundaries.
            int n = (int)Math.Min(length, Pe.Data.Length - off);
            var sb = new StringBuilder();
            for (int i = 0; i < n; i += 16)
            {
                sb.Append(Fmt(start + (ulong)i)).Append("  ");
                var asc = new StringBuilder();
                for (int k = 0; k < 16; k++)
                {
                    if (i + k < n)
                    {
                        byte b = Pe.Data[off + i + k];
                        sb.Append(b.ToString("X2")).Append(k == 7 ? "  " : " "); asc.Append(b is >= 32 and < 127 ? (char)b : '.');
                    }
                    else sb.Append(k == 7 ? "    " : "   ");
                }
                sb.Append(" |").Append(asc).AppendLine("|");
            }
            return sb.ToString();
        }
    }
}

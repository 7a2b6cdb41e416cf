/*
 * Merges the compiled bytes into the target module. It pairs each source type, including nested
 * ones, with a target type of the same name, or with a new empty type when none exists. It then
 * rewrites the shape of each paired type, then its members, and last the method bodies. The
 * pairing tables map source definitions to target ones and are shared state. The importer calls
 * back into Map to read them, so every reference to a source definition ends up pointing at its
 * target partner. Bodies come last because a body may refer to any paired method or field.
 */
using System.Collections.Generic;
using System.Linq;
using dnlib.DotNet;
using dnlib.DotNet.Emit;
using OpCodes = dnlib.DotNet.Emit.OpCodes;

namespace InspectSpy.Core;

// Splices a freshly compiled module's types and members into an existing
// module in place. Existing type and member definitions are reused where
// they match, so only their flags, signatures and bodies change.
public static class CodePatcher
{
	/// <summary>
	/// The source module is loaded from the bytes and disposed when Apply returns, so all merging
	/// must finish inside Run.
	/// </summary>
	public static void Apply(ModuleDefMD target, byte[] compiled)
	{
		using var source = ModuleDefMD.Load(compiled);
		new Patch(target, source).Run();
	}

	// The top-level type owning a token.
	public static TypeDef TopLevel(ModuleDefMD module, uint token)
	{
		// A type token yields the type itself and a member token yields its declaring type; other
		// tokens yield null. The loop then climbs to the outermost type, so a method in
		// Outer/Inner gives Outer.
		var owner = module.ResolveToken(token) switch
		{
			TypeDef type => type,
			IMemberDef member => member.DeclaringType,
			_ => null,
		};
		while (owner?.DeclaringType is TypeDef declaring) owner = declaring;
		return owner;
	}

	/// <summary>
	/// Overrides the importer's Map callbacks so that imports consult the pairing tables; a null
	/// result means no mapping applies.
	/// </summary>
	sealed class Patch : ImportMapper
	{
		// Signatures are compared without regard to the scope of their types.
		const SigComparerOptions Loose = SigComparerOptions.DontCompareTypeScope;

		readonly ModuleDefMD target;
		readonly ModuleDefMD source;
		readonly Importer importer;
		/// <summary>
		/// The assembly name, or the module name when there is no assembly; a TypeRef naming it is
		/// a reference back into the patched code.
		/// </summary>
		readonly string self;
		readonly SigComparer comparer = new(Loose);
		/// <summary>
		/// Keyed by source definitions, valued by target definitions; Pair and Members fill them,
		/// Map and Body read them.
		/// </summary>
		readonly Dictionary<TypeDef, TypeDef> types = new();
		readonly Dictionary<MethodDef, MethodDef> methods = new();
		readonly Dictionary<FieldDef, FieldDef> fields = new();

		public Patch(ModuleDefMD target, ModuleDefMD source)
		{
			this.target = target;
			this.source = source;
			self = target.Assembly?.Name.String ?? target.Name.String;

			// References into the patched assembly itself map onto the
			// target module's own members.
			importer = new(target,
				ImporterOptions.TryToUseDefs,
				default, this);
		}

		/// <summary>
		/// A source TypeDef maps to its paired type; a TypeRef into the patched assembly is
		/// resolved with target.Find; anything else gets null.
		/// </summary>
		public override ITypeDefOrRef Map(ITypeDefOrRef type) =>
			type is TypeDef d ? types.GetValueOrDefault(d) :
			type is TypeRef r && r.DefinitionAssembly?.Name.String == self ? target.Find(r) : null;
		public override IField Map(FieldDef field) => fields.GetValueOrDefault(field);
		public override IMethod Map(MethodDef method) => methods.GetValueOrDefault(method);

		public void Run()
		{
			foreach (var type in source.Types)
			{
				// The module type and compiler-embedded attributes are not copied.
				if (type.IsGlobalModuleType || IsEmbedded(type)) continue;
				// The name is matched in non-reflection form; nested types are matched separately
				// by Pair.
				var partner = target.Find(type.FullName, isReflectionName: false);
				if (partner is null)
				{
					partner = NewType(type);
					target.Types.Add(partner);
				}
				Pair(type, partner);
			}

			// Shell first, members second: every later pass maps references
			// through the same table.
			var pairs = types.ToList();
			// Bodies run only after Members has filled methods for every type, so calls to methods
			// declared later still map to target definitions.
			foreach (var (s, o) in pairs) Shape(s, o);
			foreach (var (s, o) in pairs) Members(s, o);
			foreach (var (s, o) in methods.ToList()) Body(s, o);
		}

		/// <summary>
		/// Matches the attribute type itself or any type marked with it; Run skips both.
		/// </summary>
		static bool IsEmbedded(TypeDef t) =>
			t.FullName == "Microsoft.CodeAnalysis.EmbeddedAttribute" ||
			t.CustomAttributes.Any(a => a.TypeFullName == "Microsoft.CodeAnalysis.EmbeddedAttribute");

		/// <summary>
		/// Copies only the name, flags and generic parameters; Shape and Members supply base type,
		/// interfaces and members later.
		/// </summary>
		static TypeDef NewType(TypeDef s)
		{
			var type = new TypeDefUser(s.Namespace, s.Name)
			{
				Attributes = s.Attributes,
			};
			foreach (var g in s.GenericParameters)
				type.GenericParameters.Add(new GenericParamUser(g.Number, g.Flags, g.Name));
			return type;
		}

		void Pair(TypeDef s, TypeDef o)
		{
			types[s] = o;
			foreach (var nested in s.NestedTypes)
			{
				// Nested types are matched by Name only.
				var sibling = o.NestedTypes.FirstOrDefault(x => x.Name == nested.Name);
				if (sibling is null)
				{
					sibling = NewType(nested);
					o.NestedTypes.Add(sibling);
				}
				Pair(nested, sibling);
			}
		}

		void Shape(TypeDef s, TypeDef o)
		{
			o.Attributes = s.Attributes;
			// Interfaces are replaced wholesale, while an existing ClassLayout is kept when the
			// source has none.
			o.BaseType = s.BaseType is null ? null : importer.Import(s.BaseType);
			o.Interfaces.Clear();
			foreach (var i in s.Interfaces)
				o.Interfaces.Add(new InterfaceImplUser(importer.Import(i.Interface)));
			if (s.ClassLayout is not null)
				o.ClassLayout = new ClassLayoutUser(s.ClassLayout.PackingSize, s.ClassLayout.ClassSize);
		}

		void Members(TypeDef s, TypeDef o)
		{
			foreach (var sf in s.Fields)
			{
				var sig = importer.Import(sf.FieldSig);
				// Fields match by name alone, so a same-named field receives the new signature and
				// flags.
				var of = o.Fields.FirstOrDefault(x => x.Name == sf.Name);
				if (of is null)
				{
					of = new FieldDefUser(sf.Name, sig, sf.Attributes);
					o.Fields.Add(of);
				}
				else
				{
					of.FieldSig = sig;
					of.Attributes = sf.Attributes;
				}

				// A null source constant clears the target constant.
				of.Constant = sf.Constant is null ? null : new ConstantUser(sf.Constant.Value, sf.Constant.Type);
				of.InitialValue = sf.InitialValue;
				of.FieldOffset = sf.FieldOffset;
				of.MarshalType = sf.MarshalType;
				fields[sf] = of;
			}

			foreach (var sm in s.Methods)
			{
				var sig = importer.Import(sm.MethodSig);
				// The signature is imported first so that both sides use target types; Loose
				// ignores scope. A changed signature adds a new method and leaves the old one in
				// place.
				var om = o.Methods.FirstOrDefault(x =>
					x.Name == sm.Name && comparer.Equals(x.MethodSig, sig));
				if (om is null)
				{
					// Generic parameters are added only to new methods.
					om = new MethodDefUser(sm.Name, sig, sm.ImplAttributes, sm.Attributes);
					foreach (var g in sm.GenericParameters)
						om.GenericParameters.Add(new GenericParamUser(g.Number, g.Flags, g.Name));
					o.Methods.Add(om);
				}
				else
				{
					om.MethodSig = sig;
					om.Attributes = sm.Attributes;
					om.ImplAttributes = sm.ImplAttributes;
				}

				om.ParamDefs.Clear();
				foreach (var p in sm.ParamDefs)
				{
					om.ParamDefs.Add(new ParamDefUser(p.Name, p.Sequence, p.Attributes)
					{
						MarshalType = p.MarshalType,
						Constant = p.Constant is null ? null : new ConstantUser(p.Constant.Value, p.Constant.Type),
					});
				}
				// Refreshes Parameters from the new MethodSig, so Body's o.Parameters[p.Index]
				// lines up with the source indices.
				om.Parameters.UpdateParameterTypes();

				if (sm.ImplMap is not null)
					om.ImplMap = new ImplMapUser(new ModuleRefUser(target, sm.ImplMap.Module.Name),
						sm.ImplMap.Name, sm.ImplMap.Attributes);
				methods[sm] = om;
			}

			foreach (var sp in s.Properties)
			{
				var op = o.Properties.FirstOrDefault(x => x.Name == sp.Name);
				if (op is null)
				{
					op = new PropertyDefUser(sp.Name, importer.Import(sp.PropertySig), sp.Attributes);
					o.Properties.Add(op);
				}
				else
				{
					op.PropertySig = importer.Import(sp.PropertySig);
					op.Attributes = sp.Attributes;
				}
				op.GetMethods.Clear();
				// Accessors resolve through methods, which the loop above has just filled for this
				// type.
				foreach (var m in sp.GetMethods) op.GetMethods.Add(methods[m]);
				op.SetMethods.Clear();
				foreach (var m in sp.SetMethods) op.SetMethods.Add(methods[m]);
			}

			foreach (var se in s.Events)
			{
				var oe = o.Events.FirstOrDefault(x => x.Name == se.Name);
				if (oe is null)
				{
					oe = new EventDefUser(se.Name, importer.Import(se.EventType), se.Attributes);
					o.Events.Add(oe);
				}
				else
				{
					oe.EventType = importer.Import(se.EventType);
					oe.Attributes = se.Attributes;
				}
				// A null source accessor clears the target accessor.
				oe.AddMethod = se.AddMethod is null ? null : methods[se.AddMethod];
				oe.RemoveMethod = se.RemoveMethod is null ? null : methods[se.RemoveMethod];
				oe.InvokeMethod = se.InvokeMethod is null ? null : methods[se.InvokeMethod];
			}
		}

		void Body(MethodDef s, MethodDef o)
		{
			o.Overrides.Clear();
			foreach (var ov in s.Overrides)
			{
				// Only declarations that import as IMethodDefOrRef are kept; Fix may swap a
				// reference for the definition it names.
				var decl = importer.Import((IMethod)ov.MethodDeclaration) as IMethodDefOrRef;
				if (decl is not null)
					o.Overrides.Add(new MethodOverride(o, (IMethodDefOrRef)Fix(decl)));
			}

			// With no source body, as with abstract or extern methods, the target body is dropped.
			if (!s.HasBody) { o.Body = null; return; }
			var sb = s.Body;
			// KeepOldMaxStack preserves the source stack size and does not recompute it.
			var ob = new CilBody
			{
				InitLocals = sb.InitLocals,
				MaxStack = sb.MaxStack,
				KeepOldMaxStack = true,
			};
			var locals = new Dictionary<Local, Local>();
			foreach (var v in sb.Variables)
			{
				var ov = new Local(importer.Import(v.Type), v.Name);
				ob.Variables.Add(ov);
				locals[v] = ov;
			}

			// All instructions are created before any operand is set, so a forward branch, for
			// example from index 0 to index 5, finds its target in map.
			var map = new Dictionary<Instruction, Instruction>();
			foreach (var i in sb.Instructions)
			{
				var n = new Instruction(i.OpCode);
				ob.Instructions.Add(n);
				map[i] = n;
			}

			foreach (var si in sb.Instructions)
			{
				var oi = map[si];
				// Operands are mapped by kind: branch and switch targets, locals and parameters
				// through the local tables, and members and types through the importer. Strings
				// and numbers pass through unchanged.
				oi.Operand = si.Operand switch
				{
					Instruction x => map[x],
					Instruction[] xs => xs.Select(x => map[x]).ToArray(),
					Local v => locals[v],
					Parameter p => o.Parameters[p.Index],
					MethodSpec s2 => Fix(importer.Import(s2)),
					MemberRef m => Fix(importer.Import(m)),
					MethodDef md => importer.Import(md),
					FieldDef fd => importer.Import(fd),
					ITypeDefOrRef t => importer.Import(t),
					MethodSig ms => importer.Import(ms),
					var x => x,
				};
			}

			// Handler boundaries map through the same table; a null boundary stays null.
			foreach (var eh in sb.ExceptionHandlers)
				ob.ExceptionHandlers.Add(new ExceptionHandler(eh.HandlerType)
				{
					TryStart = Resolve(eh.TryStart),
					TryEnd = Resolve(eh.TryEnd),
					HandlerStart = Resolve(eh.HandlerStart),
					HandlerEnd = Resolve(eh.HandlerEnd),
					FilterStart = Resolve(eh.FilterStart),
					CatchType = eh.CatchType is null ? null : importer.Import(eh.CatchType),
				});

			o.Body = ob;
			Instruction Resolve(Instruction i) => i is null ? null : map[i];
		}

		// A member reference whose declaring type is a definition is
		// replaced by the matching field or method of that type, when one
		// is found; otherwise the reference stays as it is.
		object Fix(object operand)
		{
			// Loose matching lets a reference whose types live in another scope still find the
			// definition.
			if (operand is MemberRef m && m.Class is TypeDef td)
			{
				if (m.IsFieldRef)
					return (object)td.FindField(m.Name, m.FieldSig, Loose) ?? m;
				return (object)td.FindMethod(m.Name, m.MethodSig, Loose) ?? m;
			}
			// A generic instantiation is updated in place so that it wraps the found definition.
			if (operand is MethodSpec s && s.Method is MemberRef r && r.Class is TypeDef t
			    && t.FindMethod(r.Name, r.MethodSig, Loose) is { } f)
				s.Method = f;
			return operand;
		}
	}
}

/*
 * Adds new members to existing types of a dnlib module, working only in memory. Each entry point
 * first resolves a metadata token to the owning TypeDef through Owner. It then turns the
 * declaration text into a Decl with Parse, maps its type word to a signature with Sig, and
 * attaches the new definitions to the owner. Every method it creates, including property and event
 * accessors, gets its body from DefaultBody, which EmptyBody also uses to reset an existing
 * method. Bad input, such as a missing name or type or a token of the wrong kind, raises
 * InvalidOperationException with a message in the active language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dnlib.DotNet;
using dnlib.DotNet.Emit;

namespace InspectSpy.Core;

/// <summary>
/// Builds new classes / methods / fields / properties / events / enums into an open module. <para>
/// A member is described by a short C#-like declaration (<c>public static string Name</c>): the words
/// <c>static</c>, an access word (<c>public</c>, <c>private</c>, <c>internal</c>, <c>protected</c>) and a kind
/// word (<c>class</c>, <c>struct</c>, <c>interface</c>, <c>enum</c>) may appear anywhere; the last word is the
/// name and the one before it the type.
/// </para> <para>
/// Every new method gets the smallest legal body: its return type's default value and a ret.
/// </para>
/// </summary>
public static class MemberFactory
{
    // "static public string Name" | "private int Count" | "struct Point"
    private static Decl Parse(string text, string defaultKind)
    {
        // A null separator splits on any whitespace, and RemoveEmptyEntries drops runs of spaces.
        // The result is a List so that keywords can be taken out wherever they appear; Remove
        // deletes only the first match.
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();
        // Remove returns whether the word was present, so it doubles as the static flag.
        var isStatic = words.Remove("static");

        // Every access word found is removed, and the last one in array order wins. "private
        // protected int X" removes both words and ends with "protected".
        var access = "public";
        foreach (var a in new[] { "public", "private", "internal", "protected" })
            if (words.Remove(a)) access = a;

        // The caller's default kind is one of its own names and never matches this list. A kind
        // word in a method or field declaration is still removed, but only NestedType reads Kind.
        var kind = defaultKind;
        foreach (var k in new[] { "class", "struct", "interface", "enum" })
            if (words.Remove(k)) kind = k;

        // Reached when the text held only keywords, for example "public static".
        if (words.Count == 0) throw new InvalidOperationException(Lang.L("اكتب الاسم.", "Type a name."));
        // Only the last two remaining words count. "readonly int X" gives type int and name X,
        // with "readonly" ignored; "Run" alone gives name Run and type void.
        var name = words[^1];
        var type = words.Count > 1 ? words[^2] : "void";
        return new(isStatic, access, kind, type, name);
    }

    /// <summary>
    /// Maps a type word to a signature. Keywords map to core-library types, then the open module is
    /// searched, and as a last resort a reference into the core library is built. A single trailing
    /// [] wraps the result, so "string[]" becomes an SZArraySig of String.
    /// </summary>
    public static TypeSig Sig(ModuleDefMD m, string name)
    {
        var c = m.CorLibTypes;
        var array = name.EndsWith("[]", StringComparison.Ordinal);
        var core = array ? name[..^2] : name;

        TypeSig? scalar = core switch
        {
            "void" => c.Void,
            "bool" => c.Boolean,
            "byte" => c.Byte,
            "sbyte" => c.SByte,
            "char" => c.Char,
            "short" => c.Int16,
            "ushort" => c.UInt16,
            "int" => c.Int32,
            "uint" => c.UInt32,
            "long" => c.Int64,
            "ulong" => c.UInt64,
            "float" => c.Single,
            "double" => c.Double,
            "string" => c.String,
            "object" => c.Object,
            "nint" or "IntPtr" => c.IntPtr,
            _ => null,
        };
        if (scalar is null)
        {
            // a class in the open module, otherwise a reference into the core library by full name
            var local = m.GetTypes().FirstOrDefault(t => t.FullName == core) ??
                        m.GetTypes().FirstOrDefault(t => t.Name == core);
            // Signatures must mark value types differently from classes, so the definition's
            // IsValueType chooses the wrapper.
            if (local is not null)
                scalar = local.IsValueType ? new ValueTypeSig(local) : new ClassSig(local);
            else
            {
                // "System.Text.StringBuilder" splits into namespace "System.Text" and name
                // "StringBuilder", while a bare "Version" is placed in "System". The reference
                // always points at the core library's assembly ref; a core type that is a struct
                // here (DateTime, Guid, Decimal) is marked as a value type.
                var i = core.LastIndexOf('.');
                var ns = i > 0 ? core[..i] : "System";
                var n = i > 0 ? core[(i + 1)..] : core;
                var tr = new TypeRefUser(m, ns, n, m.CorLibTypes.AssemblyRef);
                scalar = Type.GetType(ns + "." + n)?.IsValueType == true ? new ValueTypeSig(tr) : new ClassSig(tr);
            }
        }
        return array ? new SZArraySig(scalar) : scalar;
    }

    /// <summary>
    /// Parse yields only the four access words. "internal" maps to Assembly, "protected" to Family,
    /// and anything else to Public.
    /// </summary>
    private static MethodAttributes MAccess(string a) => a switch
    {
        "private" => MethodAttributes.Private,
        "internal" => MethodAttributes.Assembly,
        "protected" => MethodAttributes.Family,
        _ => MethodAttributes.Public,
    };

    private static FieldAttributes FAccess(string a) => a switch
    {
        "private" => FieldAttributes.Private,
        "internal" => FieldAttributes.Assembly,
        "protected" => FieldAttributes.Family,
        _ => FieldAttributes.Public,
    };

    /// <summary>The smallest legal body for a method of this return type: just <c>ret</c>, or the default
    /// value of the type followed by <c>ret</c>.</summary>
    public static void DefaultBody(MethodDef md)
    {
        // InitLocals makes the runtime zero the value-type local used below, so loading it without
        // a store yields the type's default value.
        var body = new CilBody { InitLocals = true };
        var r = md.ReturnType;
        switch (r.ElementType)
        {
            case ElementType.Void:
                break;
            // bool, char and every integer type of 32 bits or less load as an int32 0 on the
            // evaluation stack.
            case ElementType.Boolean or ElementType.Char or ElementType.I1 or ElementType.U1 or ElementType.I2 or
                ElementType.U2 or ElementType.I4 or ElementType.U4:
                body.Instructions.Add(OpCodes.Ldc_I4_0.ToInstruction());
                break;
            case ElementType.I8 or ElementType.U8:
                body.Instructions.Add(OpCodes.Ldc_I8.ToInstruction(0L));
                break;
            case ElementType.R4:
                body.Instructions.Add(OpCodes.Ldc_R4.ToInstruction(0f));
                break;
            case ElementType.R8:
                body.Instructions.Add(OpCodes.Ldc_R8.ToInstruction(0d));
                break;
            // Structs and enums with no constant form return a zeroed local. Reference types,
            // strings and arrays return null.
            default:
                if (r.IsValueType)
                {
                    var local = new Local(r);
                    body.Variables.Add(local);
                    body.Instructions.Add(OpCodes.Ldloc.ToInstruction(local));
                }
                else
                    body.Instructions.Add(OpCodes.Ldnull.ToInstruction());
                break;
        }
        body.Instructions.Add(OpCodes.Ret.ToInstruction());
        // Replaces the whole previous body, including its locals and exception handlers.
        md.Body = body;
    }

    /// <summary>Replaces the body of an existing method with the default one.</summary>
    public static void EmptyBody(ModuleDefMD m, uint token)
    {
        // Abstract and extern methods have no body and are rejected along with tokens that are not
        // methods.
        if (m.ResolveToken(token) is not MethodDef md || !md.HasBody)
            throw new InvalidOperationException(Lang.L("هذي مو ميثود لها جسم.", "Not a method with a body."));
        DefaultBody(md);
    }

    private static TypeDef Owner(ModuleDefMD m, uint token) =>
        m.ResolveToken(token) as TypeDef ?? throw new InvalidOperationException(Lang.L("اختار كلاس.", "Select a class."));

    /// <summary>A new method, with a default body, into a class. <c>public void Run</c>, <c>static int Count</c>, <c>private void Tick</c>.</summary>
    public static void Method(ModuleDefMD m, uint typeToken, string text)
    {
        var t = Owner(m, typeToken);
        // "static int Count" gives a static method returning int32 with the body ldc.i4.0; ret.
        // Methods are created with no parameters, because the declaration has no slot for them.
        var d = Parse(text, "method");
        var attrs = MAccess(d.Access) | MethodAttributes.HideBySig |
                    (d.Static ? MethodAttributes.Static : 0);
        var sig = d.Static ? MethodSig.CreateStatic(Sig(m, d.Type)) : MethodSig.CreateInstance(Sig(m, d.Type));
        var md = new MethodDefUser(d.Name, sig, MethodImplAttributes.Managed, attrs);
        t.Methods.Add(md);
        DefaultBody(md);
    }

    /// <summary>A new field. <c>static string Version</c>, <c>private long Count</c></summary>
    public static void Field(ModuleDefMD m, uint typeToken, string text)
    {
        var t = Owner(m, typeToken);
        var d = Parse(text, "field");
        // A type of "void" means only one word was left after Parse, as in "Count", so no field
        // type was given.
        if (d.Type == "void")
            throw new InvalidOperationException(Lang.L("اكتب النوع قبل الاسم، مثال: public string Name", "Put the type before the name, e.g. public string Name"));

        t.Fields.Add(new FieldDefUser(d.Name, new FieldSig(Sig(m, d.Type)),
            FAccess(d.Access) | (d.Static ? FieldAttributes.Static : 0)));
    }

    /// <summary>A new property, get and set both, each with a default body. <c>string Title</c>,
    /// <c>static int Size</c>.</summary>
    public static void Property(ModuleDefMD m, uint typeToken, string text)
    {
        var t = Owner(m, typeToken);
        var d = Parse(text, "property");
        if (d.Type == "void")
            throw new InvalidOperationException(Lang.L("اكتب النوع قبل الاسم، مثال: public string Name", "Put the type before the name, e.g. public string Name"));

        var type = Sig(m, d.Type);
        // Accessors need SpecialName. The setter takes one parameter of the property type and
        // returns void, so DefaultBody gives it only ret, while the getter returns the type's
        // default value.
        var attrs = MAccess(d.Access) | MethodAttributes.HideBySig | MethodAttributes.SpecialName |
                    (d.Static ? MethodAttributes.Static : 0);
        var get = new MethodDefUser("get_" + d.Name,
            d.Static ? MethodSig.CreateStatic(type) : MethodSig.CreateInstance(type), attrs);
        var set = new MethodDefUser("set_" + d.Name,
            d.Static ? MethodSig.CreateStatic(m.CorLibTypes.Void, type) : MethodSig.CreateInstance(m.CorLibTypes.Void, type), attrs);
        t.Methods.Add(get);
        t.Methods.Add(set);
        DefaultBody(get);
        DefaultBody(set);

        // The property signature uses the same static or instance form as its accessors, so both
        // sides agree on whether there is a this pointer.
        var p = new PropertyDefUser(d.Name, d.Static ? PropertySig.CreateStatic(type) : PropertySig.CreateInstance(type));
        p.GetMethods.Add(get);
        p.SetMethods.Add(set);
        t.Properties.Add(p);
    }

    /// <summary>A new event: the add/remove accessors and the event declaration itself.</summary>
    public static void Event(ModuleDefMD m, uint typeToken, string text)
    {
        var t = Owner(m, typeToken);
        var d = Parse(text, "event");
        // A one-word declaration such as "Changed" gets System.EventHandler, which Sig turns into
        // a core-library reference.
        var type = Sig(m, d.Type == "void" ? "System.EventHandler" : d.Type);
        var attrs = MAccess(d.Access) | MethodAttributes.HideBySig | MethodAttributes.SpecialName |
                    (d.Static ? MethodAttributes.Static : 0);

        // Builds one accessor that takes the delegate type and returns void. It adds the accessor
        // to the owner and gives it a default body, capturing d, t, type and attrs.
        MethodDefUser Acc(string prefix)
        {
            var x = new MethodDefUser(prefix + d.Name,
                d.Static ? MethodSig.CreateStatic(m.CorLibTypes.Void, type) : MethodSig.CreateInstance(m.CorLibTypes.Void, type), attrs);
            t.Methods.Add(x);
            DefaultBody(x);
            return x;
        }
        // The object initializer runs Acc("add_") before Acc("remove_"), so add_ is added to the
        // type first.
        var e = new EventDefUser(d.Name, type.ToTypeDefOrRef())
        {
            AddMethod = Acc("add_"),
            RemoveMethod = Acc("remove_"),
        };
        t.Events.Add(e);
    }

    /// <summary>A nested class, struct, enum or interface under the selected class.</summary>
    public static void NestedType(ModuleDefMD m, uint typeToken, string text)
    {
        var t = Owner(m, typeToken);
        var d = Parse(text, "class");
        // Nested types use the Nested* visibility flags; public is the fallback.
        var attrs = (d.Access == "private" ? TypeAttributes.NestedPrivate :
                     d.Access == "internal" ? TypeAttributes.NestedAssembly :
                     d.Access == "protected" ? TypeAttributes.NestedFamily : TypeAttributes.NestedPublic) |
                    Shape(d.Kind);
        // Nested types carry an empty namespace. Shape and Base both depend on the kind word, so
        // "enum Mode" becomes a sealed type derived from System.Enum.
        var nt = new TypeDefUser("", d.Name, Base(m, d.Kind)) { Attributes = attrs };
        // An enum needs the instance value__ field, marked SpecialName and RTSpecialName, to hold
        // its underlying int32. No named values are added.
        if (d.Kind == "enum")
            nt.Fields.Add(new FieldDefUser("value__", new FieldSig(m.CorLibTypes.Int32),
                FieldAttributes.Public | FieldAttributes.SpecialName | FieldAttributes.RTSpecialName));
        t.NestedTypes.Add(nt);
    }

    private static ITypeDefOrRef? Base(ModuleDefMD m, string kind)
    {
        // Interfaces have no base type, structs derive from System.ValueType, enums from
        // System.Enum, and anything else from object.
        return kind == "interface" ? null :
               kind == "struct" ? new TypeRefUser(m, "System", "ValueType", m.CorLibTypes.AssemblyRef) :
               kind == "enum" ? new TypeRefUser(m, "System", "Enum", m.CorLibTypes.AssemblyRef) :
               ((TypeDefOrRefSig)m.CorLibTypes.Object).TypeDefOrRef;
    }

    /// <summary>
    /// Interfaces are abstract; structs and enums are sealed with sequential layout; classes get
    /// only BeforeFieldInit.
    /// </summary>
    private static TypeAttributes Shape(string kind) => kind switch
    {
        "interface" => TypeAttributes.Interface | TypeAttributes.Abstract,
        "struct" or "enum" => TypeAttributes.SequentialLayout | TypeAttributes.Sealed,
        _ => TypeAttributes.BeforeFieldInit,
    };

    /// <summary>
    /// Holds Parse's result: static flag, access word, kind word, type word and name.
    /// </summary>
    private sealed record Decl(bool Static, string Access, string Kind, string Type, string Name);
}

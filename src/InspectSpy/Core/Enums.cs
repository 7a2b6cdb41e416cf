/*
 * Declares the shared enums that classify tree nodes, access levels, search targets, finding
 * severity and how a binary is read. Every member is pinned to an explicit number, so its value
 * does not change if members are reordered or inserted.
 */
namespace InspectSpy.Core;

public enum Access
{
    Public = 0,
    Internal = 1,
    Protected = 2,
    Private = 3,
    ProtectedInternal = 4,
}

public enum NodeKind
{
    Assembly = 0,
    Namespace = 1,
    Class = 2,
    Interface = 3,
    Struct = 4,
    Enum = 5,
    Delegate = 6,
    Method = 7,
    Constructor = 8,
    Field = 9,
    Property = 10,
    Event = 11,
    ResourceFolder = 12,
    Resource = 13,
    ReferenceFolder = 14,
    Reference = 15,
    Folder = 16,
    Function = 17,
    Section = 18,
    ImportDll = 19,
    Import = 20,
    Export = 21,
    EmbeddedAssembly = 22,
    PyScript = 23,
}

public enum ReadMode
{
    Auto = 0,
    DotNet = 1,
    Native = 2,
}

public enum SearchKind
{
    All = 0,
    Type = 1,
    Method = 2,
    Field = 3,
    Property = 4,
    Event = 5,
    String = 6,
    Number = 7,
    Resource = 8,
    Dll = 9,
}

/// <summary>
/// Values rise with seriousness, so findings can be ordered or filtered by numeric comparison.
/// </summary>
public enum Severity
{
    Info = 0,
    Low = 1,
    Medium = 2,
    High = 3,
    Critical = 4,
}

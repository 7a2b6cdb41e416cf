/*
 * Describes how one entry in the browsing tree looks and behaves. Each node derives its short
 * marker text, marker brush and name brush from its Kind alone. It takes its warning-dot state
 * from a per-node Flag and the static ShowFlags switch. Only IsExpanded and IsSelected raise
 * PropertyChanged, and only when their value actually changes. ExpandAncestors sets IsExpanded up
 * the Parent chain.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace InspectSpy.Core;

/// <summary>
/// Nodes form a tree through Parent and Children, and Parent can only be set when the node is
/// created.
/// </summary>
public sealed class TreeNode : INotifyPropertyChanged
{
    public string Name { get; init; } = "";
    public string FullName { get; init; } = "";
    public NodeKind Kind { get; init; }
    public uint Token { get; init; }
    public ulong Address { get; init; }
    public TreeNode? Parent { get; init; }
    public ObservableCollection<TreeNode> Children { get; } = new();
    public object? Payload { get; init; }

    public TreeNode? Origin { get; init; }

    /// <summary>Worst finding found under this subtree.</summary>
    public Severity? Flag { get; set; }

    /// <summary>Global toggle for the flag indicators.</summary>
    public static bool ShowFlags { get; set; } = true;

    /// <summary>Shown only when flags are enabled and something was found.</summary>
    public bool HasFlag => ShowFlags && Flag is { } f && f >= Severity.Medium;
    /// <summary>
    /// A node without a Flag gets the Info brush, so the binding always has a brush even when no
    /// dot is drawn.
    /// </summary>
    public Brush FlagBrush => Palette.ForSeverity(Flag ?? Severity.Info);
    /// <summary>
    /// For example, Flag = Severity.High gives "contains HIGH findings", and a null Flag gives no
    /// tooltip at all.
    /// </summary>
    public string? FlagTip => Flag is null ? null : $"contains {Flag.Value.ToString().ToUpperInvariant()} findings";

    /// <summary>Monochrome single-glyph type marker.</summary>
    public string Glyph => Kind switch
    {
        NodeKind.Assembly => "A",
        NodeKind.Namespace => "{}",
        NodeKind.Class => "C",
        NodeKind.Interface => "I",
        NodeKind.Struct => "S",
        NodeKind.Enum => "E",
        NodeKind.Delegate => "D",
        NodeKind.Method => "m",
        NodeKind.Constructor => "c",
        NodeKind.Field => "f",
        NodeKind.Property => "p",
        NodeKind.Event => "e",
        NodeKind.ResourceFolder => "R",
        NodeKind.Resource => "r",
        NodeKind.ReferenceFolder => "&",
        NodeKind.Reference => "&",
        NodeKind.Folder => "/",
        NodeKind.Function => "fn",
        NodeKind.Section => "sc",
        NodeKind.ImportDll => "dl",
        NodeKind.Import => "im",
        NodeKind.Export => "ex",
        NodeKind.EmbeddedAssembly => "C#",
        NodeKind.PyScript => "py",
        _ => "?",
    };

    /// <summary>
    /// Resource, ResourceFolder, Reference and ReferenceFolder have no arm here, so they fall to
    /// the default KindRes tint along with any unlisted kind.
    /// </summary>
    public Brush KindBrush => Kind switch
    {
        NodeKind.Assembly => Palette.Silver,
        NodeKind.Namespace => Palette.KindNs,
        NodeKind.Class => Palette.KindClass,
        NodeKind.Interface => Palette.KindIface,
        NodeKind.Struct => Palette.KindStruct,
        NodeKind.Enum => Palette.KindEnum,
        NodeKind.Delegate => Palette.KindIface,
        NodeKind.Method or NodeKind.Constructor => Palette.KindMethod,
        NodeKind.Field => Palette.KindField,
        NodeKind.Property => Palette.KindProp,
        NodeKind.Event => Palette.KindEvent,
        NodeKind.Function => Palette.KindMethod,
        NodeKind.ImportDll or NodeKind.Import => Palette.KindIface,
        NodeKind.Export => Palette.KindEnum,
        NodeKind.Section => Palette.KindStruct,
        NodeKind.EmbeddedAssembly => Palette.Silver,
        NodeKind.PyScript => Palette.KindEvent,
        NodeKind.Folder => Palette.KindNs,
        _ => Palette.KindRes,
    };

    /// <summary>
    /// Container kinds and fields get the Dim and Muted brushes, and every other kind uses the
    /// normal Text brush.
    /// </summary>
    public Brush NameBrush => Kind switch
    {
        NodeKind.Assembly => Palette.Silver,
        NodeKind.Namespace or NodeKind.ResourceFolder or NodeKind.ReferenceFolder
            or NodeKind.Folder or NodeKind.ImportDll => Palette.Dim,
        NodeKind.Field => Palette.Muted,
        _ => Palette.Text,
    };

    /// <summary>
    /// Any nonzero Token counts, so a node built without a Token never counts as a type or member.
    /// </summary>
    public bool IsTypeOrMember => Token != 0;

    bool isExpanded;
    /// <summary>
    /// The equality check stops repeated assignments from raising PropertyChanged, so bound tree
    /// items are not re-notified needlessly.
    /// </summary>
    public bool IsExpanded { get => isExpanded; set { if (isExpanded == value) return; isExpanded = value; OnChanged(nameof(IsExpanded)); } }

    bool isSelected;
    public bool IsSelected { get => isSelected; set { if (isSelected == value) return; isSelected = value; OnChanged(nameof(IsSelected)); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    void OnChanged(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

    /// <summary>
    /// This expands only the ancestors, not the node itself, so a nested node ends up inside fully
    /// opened parents while its own children stay as they were.
    /// </summary>
    public void ExpandAncestors()
    {
        for (var p = Parent; p != null; p = p.Parent) p.IsExpanded = true;
    }

    /// <summary>
    /// Returns FullName, which is an empty string unless it was set at creation.
    /// </summary>
    public override string ToString() => FullName;
}

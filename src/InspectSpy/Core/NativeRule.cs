namespace InspectSpy.Core;

/// <summary>
/// Правило по имени импортируемой нативной функции.
/// </summary>
public sealed record NativeRule(
    string Id,
    string[] Names,
    Severity Severity,
    string Category,
    string Title,
    string Why,
    string Tag);

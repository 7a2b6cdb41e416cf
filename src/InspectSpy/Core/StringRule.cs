using System.Text.RegularExpressions;

namespace InspectSpy.Core;

/// <summary>
/// Regex-правило для строковых литералов.
/// </summary>
public sealed record StringRule(
    string Id,
    Regex Pattern,
    Severity Severity,
    string Category,
    string Title,
    string Why,
    string Tag);

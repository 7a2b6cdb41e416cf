namespace InspectSpy.Core;

/// <summary>
/// Правило для вызова .NET API.
/// </summary>
/// <param name="Id">Уникальный ID правила.</param>
/// <param name="Type">Тип целевого .NET-класса.</param>
/// <param name="Method">Имя метода.</param>
/// <param name="Params">Список C#-типов через запятую. Может быть пустой строкой.</param>
/// <param name="Severity">Уровень угрозы.</param>
/// <param name="Category">Категория правила.</param>
/// <param name="Title">Короткое название.</param>
/// <param name="Why">Пояснение — почему этот API подозрителен.</param>
/// <param name="Tag">Короткий тег для UI.</param>
public sealed record ApiRule(
    string Id,
    string Type,
    string Method,
    string Params,
    Severity Severity,
    string Category,
    string Title,
    string Why,
    string Tag);

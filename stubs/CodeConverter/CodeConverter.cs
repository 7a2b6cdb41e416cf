/*
 * Stand-in for ICSharpCode.CodeConverter, which no package registry here serves. It holds only the
 * members that Core/VbConverter.cs calls. A C# to Visual Basic converter would outgrow all of its
 * callers, so this one converts nothing: it returns no code and one message saying so, which
 * VbConverter shows as VB comment lines.
 */
using Microsoft.CodeAnalysis;

namespace ICSharpCode.CodeConverter;

public sealed class CodeWithOptions
{
    public CodeWithOptions(string text) => Text = text;

    public string Text { get; }
    public string FromLanguage { get; private set; } = "";
    public string ToLanguage { get; private set; } = "";
    public IReadOnlyCollection<PortableExecutableReference> References { get; private set; } = [];

    public CodeWithOptions SetFromLanguage(string language) { FromLanguage = language; return this; }
    public CodeWithOptions SetToLanguage(string language) { ToLanguage = language; return this; }
    public CodeWithOptions WithTypeReferences(IReadOnlyCollection<PortableExecutableReference> references) { References = references; return this; }
}

public sealed class ConversionResult
{
    public string? ConvertedCode { get; init; }
    public List<string> Exceptions { get; init; } = [];
}

public static class CodeConverter
{
    public static Task<ConversionResult> ConvertAsync(CodeWithOptions code, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new ConversionResult
        {
            Exceptions = [$"No {code.FromLanguage} to {code.ToLanguage} converter is part of this build (stand-in in stubs/CodeConverter)."],
        });
    }
}

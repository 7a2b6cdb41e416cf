/*
 * Holds one compiler error and formats it as padded location, then id, then message.
 */
namespace InspectSpy.Core;

/// <summary>
/// خطأ من المترجم: صف وعمود، معرّف الخطأ، ونص الرسالة.
/// النص للعرض: الصف والعمود على 10 خانات والمعرّف على 9 وبعدهم الرسالة.
/// </summary>
public sealed record CompileError(int Line, int Column, string Id, string Message)
{
    public string Text => $"{Line},{Column}".PadRight(10) + Id.PadRight(9) + Message;
}

/*
 * Switches interface text between English and Arabic according to the current app setting. T
 * translates one English string by exact lookup in a fixed table, while L picks between two whole
 * sentences that the caller has already written in both languages. Both read
 * AppSettings.Current.IsArabic on every call, so nothing is cached apart from the table. The table
 * is built once when the class is first used and never changes afterwards.
 */
using System.Collections.Generic;

namespace InspectSpy.Core;

/// <summary>
/// English / العربية now switches every surface, not just the toolbar. UI text goes through <see cref="T"/>
/// looked up from an English source string; anything not in the table just shows in English, so switching
/// languages can never blank a label out. Names that are code identifiers, assembly names, version strings,
/// paths stay as they arrive.
///
/// Status-bar lines like "Class1 saved · 12,480 bytes" are built at runtime with the name in the middle;
/// those call sites use <see cref="L"/> to pick a whole sentence per language instead of translating pieces.
/// </summary>
public static class Lang
{
    /// <summary>Read live, so switching the toggle re-renders with the next value.</summary>
    public static bool Arabic => AppSettings.Current.IsArabic;

    /// <summary>The translated string for <paramref name="en"/>, or the English itself if untranslated / unknown.</summary>
    public static string T(string en) => Arabic && Ar.TryGetValue(en, out var ar) ? ar : en;

    /// <summary>Whole-sentence switch for runtime-built text: <c>L("تم الحفظ · {0}", "Saved · {0}")</c>.</summary>
    public static string L(string ar, string en) => Arabic ? ar : en;

    /// <summary>
    /// Keys are the exact English strings given to T, compared with the dictionary's default
    /// ordinal, case-sensitive comparer. "OPEN" and "Open" are different keys, and a string that
    /// differs by one character, such as "..." against "…", falls back to English. The entries use
    /// index-initializer syntax, so a repeated key would overwrite the earlier value instead of
    /// throwing. Entries with {0} or {1:N0} keep the same placeholders in Arabic, so formatting the
    /// result of T works the same in both languages. The file-dialog filter keeps its
    /// pipe-separated pattern parts unchanged.
    /// </summary>
    static readonly Dictionary<string, string> Ar = new()
    {
        // toolbar / actions
        ["OPEN"] = "فتح", ["EDIT"] = "تعديل", ["EXPORT SOURCE"] = "تصدير السورس",
        ["EXPORT REPORT"] = "تصدير التقرير", ["UNPACK UPX"] = "فك UPX", ["SETTINGS"] = "الإعدادات", ["ABOUT"] = "حول",
        ["SAVE"] = "حفظ", ["CANCEL"] = "إلغاء", ["CLOSE"] = "إغلاق", ["SAVE AS…"] = "حفظ باسم…",
        ["EXPLORER"] = "المستكشف", ["search types · members   (Ctrl+P)"] = "ابحث في الكلاسات والدوال   (Ctrl+P)",
        // triage panel headers
        ["THREAT SCORE"] = "درجة الخطورة", ["BEHAVIOR"] = "السلوك", ["PROTECTION"] = "الحماية", ["IDENTITY"] = "الهوية",
        // tree + tabs
        ["NO TARGET"] = "لا يوجد ملف", ["Open an .exe or .dll to start the analysis."] = "افتح ملف .exe أو .dll عشان يبدأ التحليل.",
        ["no malicious chains"] = "ما فيه سلوك خبيث", ["none detected"] = "ما انكشف شي",
        ["types"] = "كلاس", ["functions"] = "دالة", ["hits"] = "نتيجة",
        ["FINDINGS"] = "النتائج", ["STRINGS"] = "النصوص", ["RESOURCES"] = "الموارد", ["NATIVE"] = "النيتف", ["REFERENCES"] = "المراجع",
        // grids
        ["SEVERITY"] = "الخطورة", ["CATEGORY"] = "التصنيف", ["FINDING"] = "النتيجة", ["WHY IT MATTERS"] = "ليش مهم",
        ["LOCATION"] = "المكان", ["EVIDENCE"] = "الدليل", ["FLAG"] = "العلامة", ["VALUE"] = "القيمة", ["DECODED"] = "بعد الفك",
        ["FIRST USE"] = "أول استخدام", ["USES"] = "مرات", ["NAME"] = "الاسم", ["KIND"] = "النوع", ["SIZE"] = "الحجم", ["ENTROPY"] = "الإنتروبي", ["NOTE"] = "ملاحظة",
        ["FUNCTION"] = "الدالة", ["CALLED FROM"] = "مستدعاة من", ["filter strings · urls · paths"] = "فلتر النصوص والروابط والمسارات",
        ["flagged only"] = "المشبوه فقط", ["shown"] = "معروض", ["flagged"] = "مشبوه",
        ["crit"] = "حرج", ["high"] = "عالي",
        // empty states
        ["Drop any .exe or .dll here to browse and edit its full source."] =
            "اسحب أي ملف \u200E.exe\u200E أو \u200E.dll\u200E هنا عشان تتصفح السورس كامل وتعدل عليه.",
        ["Right-click any class to rename it, edit its C# code, compile and save."] =
            "كلك يمين على أي كلاس: إعادة تسمية، تعديل كود C#، Compile، وحفظ.",
        ["Drop any .exe or .dll here to scan it. Nothing is ever executed."] = "اسحب أي ملف \u200E.exe\u200E أو \u200E.dll\u200E هنا عشان ينفحص. الملف ما يتشغل أبداً.",
        ["Threat score, behavior flags, decoded strings and the code behind every finding."] =
            "درجة الخطورة، فلاقات السلوك، النصوص المفكوكة، والكود اللي ورا كل نتيجة.",
        // dialog
        ["WORKSPACE"] = "الوضع", ["CHOOSE A WORKSPACE"] = "اختر الوضع",
        ["Browse the full source. Rename, edit classes in C#, compile and save the module."] =
            "تصفح السورس كامل. إعادة تسمية، تعديل الكلاسات بلغة C#، Compile، وحفظ البرنامج.",
        ["Scan the file automatically. Threat score, behavior flags and the code behind every finding."] =
            "يفحص الملف تلقائياً. درجة الخطورة، فلاقات السلوك، والكود اللي ورا كل نتيجة.",
        // editor
        ["Edit Code (C#)…"] = "تعديل الكود (C#)…", ["EDIT CODE (C#)"] = "تعديل الكود (C#)",
        ["COMPILE"] = "Compile", ["F6 or Ctrl+Enter compiles and applies the class to the module."] = "F6 أو Ctrl+Enter يسوي Compile ويطبق الكلاس على البرنامج.",
        ["compiling"] = "جاري الـ Compile", ["errors"] = "خطأ",
        // drop overlay
        ["OPEN ASSEMBLY"] = "افتح ملف", ["Ctrl+O   /   drag & drop"] = "Ctrl+O   /   اسحب وأفلت",
        ["RELEASE TO ANALYZE"] = "أفلت الملف للتحليل",
        // status-bar lines
        ["ready"] = "جاهز", ["analyzed in"] = "حُلل في", ["methods"] = "دالة", ["strings"] = "نص",
        ["double-click to jump"] = "دبل كلك للانتقال", ["report saved"] = "انحفظ التقرير",
        ["exported"] = "تم تصدير", ["source files"] = "ملف سورس", ["saved"] = "انحفظ",
        // settings
        ["Language"] = "اللغة", ["Reading mode"] = "نوع القراءة", ["AUTO"] = "تلقائي",
        ["Auto: .NET files open as C# / IL, everything else as C/C++ (Pseudo-C / ASM)."] =
            "تلقائي: ملفات .NET تنفتح C# / IL، وغيرها C/C++ (Pseudo-C / ASM).",
        [".NET: always use the .NET engine, C# / IL for every .NET Framework, .NET Core and .NET 5+ assembly."] =
            ".NET: دايماً محرك .NET, سورس C# / IL لكل نسخ .NET Framework و .NET Core و .NET 5+.",
        ["C++: always use the native engine, Pseudo-C / ASM / HEX, even for .NET files."] =
            "C++: دايماً المحرك النيتف، Pseudo-C / ASM / HEX حتى لملفات .NET.",
        ["Reopen the current file with the new reading mode?"] = "تبي تعيد فتح الملف الحالي بنوع القراءة الجديد؟",
        ["EDIT ASSEMBLY"] = "تعديل البرنامج", ["Program name (assembly)"] = "اسم البرنامج (Assembly)",
        ["Title / Product"] = "العنوان / المنتج", ["Version"] = "الإصدار", ["Target .NET Framework"] = "نوع الـ .NET Framework",
        ["Namespaces"] = "الـ Namespaces", ["current"] = "الحالي", ["new"] = "الجديد",
        ["Changes are written to a new file, the original is never touched."] = "التعديلات تنحفظ في ملف جديد، الملف الأصلي ما يتغير.",
        ["Editing is available for .NET assemblies only."] = "التعديل متاح لملفات .NET فقط.",
        ["Invalid version, use e.g. 1.0.0.0"] = "الإصدار غلط، اكتبه مثل 1.0.0.0",
        ["Program name can't be empty."] = "اسم البرنامج ما يصير فاضي.",
        ["RENAME"] = "إعادة تسمية", ["APPLY"] = "تطبيق", ["Name"] = "الاسم", ["Namespace"] = "الـ Namespace",
        ["Access"] = "الوصول", ["Name can't be empty."] = "الاسم ما يصير فاضي.",
        // context menu (tree)
        ["Rename…"] = "إعادة تسمية…", ["Edit…"] = "تعديل…", ["Delete"] = "حذف",
        ["Save resource…"] = "حفظ الريسورس…", ["Replace resource…"] = "استبدال الريسورس…", ["Add resource…"] = "إضافة ريسورس…",
        ["Copy name"] = "نسخ الاسم", ["Copy full name"] = "نسخ الاسم الكامل", ["Save module…"] = "حفظ البرنامج…",
        ["Code that still uses it will break at runtime."] = "أي كود يستخدمه بيخرب وقت التشغيل.",
        ["The module has unsaved edits. Discard them?"] = "فيه تعديلات ما انحفظت. تبي تتجاهلها؟",
        ["Overwrite the original file?"] = "تبي تكتب فوق الملف الأصلي؟",
        // scan
        ["OPEN WITH SANDBOX"] = "فتح في الساندبوكس", ["VirusTotal API key (Open With Sandbox)"] = "مفتاح VirusTotal API (فتح في الساندبوكس)",
        ["optional, without it the hash report opens in the browser"] = "اختياري، بدونه ينفتح تقرير الهاش في المتصفح",
        ["Free key: virustotal.com → sign in → API key. Stored locally in %AppData%\\InspectSpy."] =
            "المفتاح مجاني: virustotal.com ← سجّل دخول ← API key. ينحفظ عندك في %AppData%\\InspectSpy.",
        ["No VirusTotal API key in Settings, opening the hash report in your browser. If VirusTotal hasn't seen this file yet, upload it from that page."] =
            "ما فيه مفتاح VirusTotal في الإعدادات، بيفتح تقرير الهاش في المتصفح. لو الملف جديد على VirusTotal ارفعه من نفس الصفحة.",
        ["Upload {0} ({1:N0} bytes) to VirusTotal?\n\nUploaded files are shared with VirusTotal's community and security partners, don't upload private or confidential files."] =
            "ترفع {0} ({1:N0} بايت) لـ VirusTotal؟\n\nالملفات المرفوعة تنشارك مع مجتمع VirusTotal وشركات الحماية، لا ترفع ملفات خاصة أو سرية.",
        // about page
        ["Powered By"] = "بدعم من", ["Product Name"] = "اسم المنتج", ["Credits"] = "الشكر",
        ["open .NET / native file"] = "فتح ملف .NET / نيتف",
        ["Executables (*.exe;*.dll)|*.exe;*.dll|All files (*.*)|*.*"] = "برامج (*.exe;*.dll)|*.exe;*.dll|كل الملفات (*.*)|*.*",
    };
}

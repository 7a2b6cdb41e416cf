/*
 * Turns a file's capability tags into a ranked list of behaviour findings, each with a severity, a
 * title, a bilingual description and its evidence. Build tests the file-wide tag set through Has.
 * Where the parts of a behaviour must sit together, it tests the per-class or per-method tag sets
 * through AnyGroups. Many severities rise with riskPoints, a count of independent warning signs.
 * The rules run in a fixed order, each appending through Add to one local list that is sorted by
 * severity at the end, and only IsNative is read from the report.
 */
using dnlib.DotNet;
using System.Collections.Generic;
using System.Linq;

namespace InspectSpy.Core;

/// <summary>
/// محرك السلوكيات: يأخذ مجموعة العلامات للملف (ومجموعات العلامات لكل نطاق)
/// ويستنتج سلوكيات متصلة مثل: تحميل ثم تشغيل، أو سرقة ثم إرسال.
/// كل سلسلة تشرح زبدة أفعال الملف كأسلوب واحد.
/// </summary>
public static class BehaviorEngine
{
    /// <summary>
    /// tags holds every tag found in the file, and scopes holds one tag set per class or method.
    /// When scopes is null or empty, every AnyGroups check is false, so scope-bound rules either
    /// fall back to a file-wide test or do not fire. A new list is returned each call and may be
    /// empty.
    /// </summary>
    public static List<BehaviorChain> Build(
        HashSet<string> tags, AnalysisReport r,
        IReadOnlyCollection<HashSet<string>>? scopes = null)
    {
        // Swapping null for an empty array lets AnyGroups enumerate and lets scopes.Count be read
        // later without null checks.
        scopes ??= System.Array.Empty<HashSet<string>>();
        // Findings gather here in rule order and are only sorted at the return.
        var list = new List<BehaviorChain>();

        // مجموعات سلوكية تُستعمل في عدة قواعد
        string[] dl = { "net.download", "net.payload" };
        // Inside AnyGroups each array acts as one group, and a scope satisfies a group when it
        // holds any one of that group's tags.
        string[] shellRun = { "exec.process", "exec.shell", "exec.native" };
        string[] mem = { "mem.alloc", "mem.protect" };
        // Unlike outbound below, this group includes net.socket, so a screen-capture scope with a
        // raw socket counts as sending.
        string[] exfil = { "net.upload", "net.smtp", "net.socket", "exfil.webhook", "exfil.telegram" };

        // Only the credential-access tier reads this broad flag, where plain net.http or net.ip is
        // enough.
        bool net = Has(["net.download", "net.upload", "net.socket", "net.http", "net.smtp", "exfil.webhook", "exfil.telegram", "net.payload", "net.c2", "net.ip"]);
        // Narrower than net: only tags that send data out, so sockets and HTTP alone do not make a
        // file outbound.
        bool outbound = Has(["exfil.webhook", "exfil.telegram", "net.upload", "net.smtp"]);
        bool steal = Has(["steal.browser", "steal.discord", "steal.wallet", "steal.session"]);
        bool protObf = Has(["obf.protector", "obf.names", "obf.strings", "obf.cflow", "obf.bodies", "obf.calli", "obf.xor", "packer.known"]);
        // persist, protObf and steal each also add one point to riskPoints. That count covers ten
        // independent signs, so it ranges from 0 to 10; for example, a file with persist.registry,
        // exec.hidden and family.known scores 3.
        bool persist = Has(["persist.registry", "persist.startup", "persist.task", "persist.service", "persist.account"]);

        // نقاط الخطورة
        int riskPoints = System.Linq.Enumerable.Count(
        [
            Has(["exec.hidden", "fs.hide"]),
            Has(["evasion.av", "privesc.uac"]),
            Has(["evasion.selfdelete"]),
            Has(["evasion.vm", "evasion.tools"]),
            Has(["net.payload", "net.c2"]),
            Has(["exfil.webhook", "exfil.telegram"]),
            Has(["family.known"]),
            persist, protObf, steal
        ], x => x);

        // The three stealer tiers are exclusive, so only the highest one that matches is added.
        // Critical needs a sending tag, High needs steal.dpapi or any network tag, and Medium
        // needs only a steal tag.
        if (steal && outbound)
        {
            Add(Severity.Critical,
                "Info-stealer",
                Lang.L("يجمع باسوردات أو كوكيز أو توكنات (متصفحات، ديسكورد، محافظ) ويرسلها لبرا. هذا ستيلر يسرق حساباتك.", "Collects passwords, cookies or tokens (browsers, Discord, wallets) and sends them out. This is a stealer that takes your accounts."),
                Ev(["steal.browser", "steal.discord", "steal.wallet", "steal.dpapi", "steal.session", "exfil.webhook", "exfil.telegram", "net.upload", "net.smtp"]));
        }
        else if (steal && (Has(["steal.dpapi"]) | net))
        {
            // steal.dpapi without any network tag still reaches this tier, because the condition
            // ORs it with net.
            Add(Severity.High,
                "Credential access",
                Lang.L("يوصل لملفات حساسة (باسوردات المتصفح، توكن ديسكورد، محافظ). طريقة الإرسال ما ظهرت مباشرة، ممكن تكون مخفية.", "Reaches sensitive files (browser passwords, Discord token, wallets). No direct sending method was found, it may be hidden."),
                Ev(["steal.browser", "steal.discord", "steal.wallet", "steal.dpapi", "steal.session"]));
        }
        else if (steal)
        {
            Add(Severity.Medium,
                "Sensitive data paths",
                Lang.L("فيه مسارات ملفات حساسة (متصفحات أو محافظ) بدون اتصال شبكة أو فك تشفير ظاهر.", "Contains paths of sensitive files (browsers or wallets) with no visible network or decryption code."),
                Ev(["steal.browser", "steal.discord", "steal.wallet", "steal.session"]));
        }

        // داونلودر: التحميل والتشغيل لازم يكونون في نفس المجموعة، وكل ما زادت
        // علامات الإخفاء أو التثبيت ارتفعت الخطورة
        bool downloadRuns = AnyGroups([dl, shellRun]);
        // Like downloadRuns, this needs a download tag and load.bytes in the same scope, so both
        // flags are false when no scopes are given.
        bool downloadLoads = AnyGroups([dl, ["load.bytes"]]);
        // && binds tighter than ||, so this reads (downloadLoads and riskPoints at least 1) or
        // (downloadRuns and riskPoints at least 2). For example, downloadRuns with riskPoints 1
        // misses here and lands in the High branch.
        if (downloadLoads && riskPoints >= 1 || downloadRuns && riskPoints >= 2)
        {
            Add(Severity.Critical,
                "Downloader / Dropper",
                Lang.L("يحمّل شي من الإنترنت ويشغله في نفس المكان، ومعه علامات إخفاء أو تثبيت. الملف نفسه ممكن يبان نظيف لكنه يجيب الكود الحقيقي بعدين.", "Downloads something from the internet and runs it in the same place, together with hiding or persistence signs. The file can look clean while it fetches the real code later."),
                Ev(["net.download", "net.payload", "exec.process", "exec.shell", "load.bytes", "exec.native", "exec.hidden"]));
        }
        else if (downloadLoads || (downloadRuns && riskPoints == 1) || (Has(["net.payload"]) && Has(["exec.process", "exec.shell", "exec.native", "load.bytes"])))
        {
            // This tier also catches file-wide net.payload plus an execution tag, which still
            // works when no scopes exist.
            Add(Severity.High,
                "Downloads and runs code",
                Lang.L("يحمّل ملف أو كود من الإنترنت ويشغله. راجع الرابط واللي يشتغل بعده.", "Downloads a file or code from the internet and runs it. Check the URL and what gets started."),
                Ev(["net.download", "net.payload", "exec.process", "exec.shell", "load.bytes", "exec.native"]));
        }
        else if (downloadRuns)
        {
            // Only reached when downloadRuns holds with riskPoints 0, because 1 point gives High
            // and 2 or more give Critical.
            Add(Severity.Medium,
                "Download + launch",
                Lang.L("يحمّل ملف ويشغل برنامج في نفس الكلاس. هذا شكل أي Updater عادي، وما فيه علامات إخفاء معه.", "Downloads a file and starts a program in the same class. This is what any normal updater looks like, and there are no hiding signs with it."),
                Ev(["net.download", "exec.process", "exec.shell", "exec.native"]));
        }

        // بايلود مضمّن (أسلوب Crypter/Binder)
        if (Has(["payload.string"]) || (Has(["payload.embedded"]) && Has(["load.bytes", "inject.write", "inject.hollow"])))
        {
            // payload.string alone is enough for Critical. payload.embedded needs a loading or
            // injection tag anywhere in the file, not necessarily in the same scope.
            Add(Severity.Critical,
                "Embedded payload",
                Lang.L("فيه ملف تنفيذي كامل مخبى داخل البرنامج ومعه كود يحمّله أو يحقنه بالذاكرة. أسلوب Crypter أو Binder.", "A complete executable is hidden inside the program together with code that loads or injects it in memory. Crypter or binder style."),
                Ev(["payload.string", "payload.embedded", "load.bytes", "inject.write", "inject.hollow"]));
        }
        else if (Has(["payload.embedded"]))
        {
            // Any single risk point raises an embedded executable from Medium to High.
            Add(riskPoints >= 1 ? Severity.High : Severity.Medium,
                "Embedded executable",
                Lang.L("فيه ملف EXE أو DLL داخل الريسورسز أو آخر الملف. عادي في المثبتات والبرامج اللي تشيل مكتباتها معها، وافحصه لو البرنامج مو معروف.", "There is an EXE or DLL inside the resources or at the end of the file. Normal for installers and programs that carry their own libraries, inspect it when the program is unknown."),
                Ev(["payload.embedded", "exec.process"]));
        }

        // تحميل كود داخل الذاكرة (بعد فك تشفير أو من ريسورس مشفر)
        if (AnyGroups([new[] { "load.bytes" }, new[] { "crypto.decrypt", "decode.base64", "decode.compress" }]) || (Has(["load.bytes"]) && Has(["resource.encrypted", "payload.blob"])))
        {
            // Fires when one scope pairs load.bytes with a decrypt or decode tag, or when
            // load.bytes and an encrypted resource or blob appear anywhere in the file. It is
            // independent of the downloader tiers, so one file can produce both.
            Add(Severity.High,
                "In-memory loader",
                Lang.L("يفك تشفير بيانات ويحملها كبرنامج .NET بالذاكرة بدون ملف. الكود الحقيقي داخل البايلود المشفر.", "Decrypts data and loads it as a .NET program in memory without a file. The real code is inside the encrypted payload."),
                Ev(["load.bytes", "crypto.decrypt", "decode.base64", "decode.compress", "resource.encrypted", "payload.blob"]));
        }

        // كي لوقر مع عنوان النافذة وإرسال للشبكة
        bool keyReader = Has(["spy.keyhook", "spy.keystate"]);
        // All three conditions are file-wide. A keyboard reader with a window-title tag and a
        // sending tag becomes Critical once riskPoints is at least 1.
        if (keyReader && Has(["spy.window"]) && outbound)
        {
            Add(riskPoints >= 1 ? Severity.Critical : Severity.High,
                "Keylogger",
                Lang.L("يقرأ ضغطات الكيبورد مع عنوان النافذة النشطة وعنده إرسال بيانات عبر الشبكة.", "Reads keystrokes with the active window title and sends data over the network."),
                Ev(["spy.keyhook", "spy.keystate", "spy.window", "net.upload", "exfil.webhook", "exfil.telegram"]));
        }
        else if (keyReader)
        {
            // Any keyboard reading that misses the full keylogger pattern still yields this Low
            // finding.
            Add(Severity.Low,
                "Keyboard monitoring",
                Lang.L("يقرأ حالة الكيبورد. غالباً اختصارات (Hotkeys)، وما معه إرسال أو تسجيل ظاهر.", "Reads the keyboard state. Usually hotkeys, with no visible logging or sending."),
                Ev(["spy.keyhook", "spy.keystate"]));
        }

        // أسماء دوال الحقن المخفية: مكتوبة كنص وتنحل وقت التشغيل في نفس المجموعة
        string[] injApi = { "inject.thread", "inject.apc", "inject.context" };
        // All three groups must be satisfied by one scope: the write API name, a thread, APC or
        // hollow API name, and a runtime resolve or native exec tag.
        if (AnyGroups([new[] { "name.inject.write" }, new[] { "name.inject.thread", "name.inject.apc", "name.inject.hollow" }, new[] { "native.resolve", "native.exec" }]))
        {
            Add(Severity.High,
                "Hidden injection APIs",
                Lang.L("أسماء دوال الحقن مكتوبة كنصوص وتنجاب وقت التشغيل من نفس المكان، عشان ما تبان في الاستيرادات.", "Injection API names are stored as strings and resolved at runtime from the same place, so they stay out of the imports."),
                Ev(["name.inject.write", "name.inject.thread", "name.inject.apc", "name.inject.hollow", "native.resolve"]));
        }

        // حقن عبر العمليات (كتابة ومسار تشغيل). يصير حرج لما الاثنين في نفس
        // المجموعة، أو لما ما فيه مجموعات أصلاً
        if (Has(["inject.write"]) && Has(injApi))
        {
            // The outer test is file-wide. Severity is Critical when inject.write and an injApi
            // tag share a scope, or when no scopes were passed at all; it is High when scopes
            // exist but none holds both.
            Add(AnyGroups([new[] { "inject.write" }, injApi]) || scopes.Count == 0 ? Severity.Critical : Severity.High,
                "Process injection",
                Lang.L("يكتب كود داخل برنامج ثاني ويشغله، يعني يتخفى داخل عمليات شرعية.", "Writes code into another program and runs it, which hides it inside legitimate processes."),
                Ev(["inject.write", "inject.thread", "inject.apc", "inject.context", "mem.alloc", "proc.open"]));
        }

        // ربلاس متكامل
        if (Has(["inject.hollow"]) || (Has(["inject.context"]) && Has(["inject.write"]) && Has(["inject.resume"])))
        {
            // inject.hollow alone is enough. Otherwise context, write and resume must all appear
            // somewhere in the file, and this can fire alongside process injection.
            Add(Severity.Critical,
                "Process hollowing (RunPE)",
                Lang.L("يفتح برنامج شرعي ويفرغه ويحط مكانه كود ثاني. تقنية RunPE.", "Starts a legitimate program, hollows it and puts other code in its place. RunPE technique."),
                Ev(["inject.hollow", "inject.context", "inject.write", "inject.resume", "exec.native"]));
        }

        // تشغيل Shellcode: ذاكرة قابلة للتنفيذ مع تشغيل في نفس المجموعة، ومعها فك
        // أو تحميل بيانات. بدون الفك ينحسب كود Interop عادي بخطورة منخفضة
        string[] exec = r.IsNative ? new[] { "thread.create" } : new[] { "native.exec", "thread.create" };
        // Native files count only thread.create as the execution step. memExec is forced false
        // whenever inject.write exists, which leaves those files to the injection rules.
        bool memExec = AnyGroups([mem, exec]) && !Has(["inject.write"]);
        // Native files need only a file-wide packing or decoding tag. Managed files need memory,
        // execution and a decode or download tag all in one scope, or a file-wide encrypted
        // resource, blob or payload string.
        bool obfuscated = r.IsNative
            ? Has(["obf.xor", "crypto.decrypt", "decode.compress", "resource.encrypted", "packer.known"])
            : AnyGroups([mem, exec, ["crypto.decrypt", "decode.base64", "decode.compress", "net.download", "net.payload"]]) || Has(["resource.encrypted", "payload.blob", "payload.string"]);
        if (memExec && obfuscated)
        {
            Add(Severity.High,
                "Shellcode execution",
                Lang.L("يفك بيانات أو يحملها، ويحجز لها ذاكرة قابلة للتنفيذ ويشغلها من نفس المكان. نمط تشغيل Shellcode.", "Decodes or downloads data, allocates executable memory for it and runs it from the same place. Shellcode execution pattern."),
                Ev(["mem.alloc", "mem.protect", "native.exec", "thread.create", "mem.copy", "decode.base64", "crypto.decrypt"]));
        }
        else if (memExec && !r.IsNative)
        {
            Add(Severity.Low,
                "Native code in memory",
                Lang.L("يتعامل مع ذاكرة قابلة للتنفيذ ومؤشرات دوال. موجود في مكتبات الـ Hooking والـ Interop، وما لقينا بايلود مشفر معه.", "Works with executable memory and function pointers. Found in hooking and interop libraries, and no encoded payload was found with it."),
                Ev(["mem.alloc", "mem.protect", "native.exec", "thread.create", "mem.copy"]));
        }

        // تشفير ملفات (فدية/تخريب) مع نص فدية أو حذف نسخ الاسترجاع
        bool fileCrypt = Has(["crypto.encrypt"]) && Has(["fs.enum"]) && Has(["fs.delete", "fs.write"]);
        // fileCrypt is file-wide: encryption, file enumeration, and deletion or writing. With a
        // ransom tag it switches both the title and the tail of the description.
        if (Has(["ransom.destroy", "ransom.note"]))
        {
            Add(Severity.Critical,
                fileCrypt ? "Ransomware" : "Destructive / ransom",
                Lang.L("فيه أوامر حذف نسخ الاسترجاع أو نص فدية", "Contains commands that delete restore points or a ransom note") + (fileCrypt ? Lang.L(" ومعه تشفير للملفات.", " together with file encryption.") : "."),
                Ev(["ransom.destroy", "ransom.note", "crypto.encrypt", "fs.enum", "fs.delete"]));
        }
        else if (fileCrypt && AnyGroups([new[] { "crypto.encrypt" }, new[] { "fs.enum" }]))
        {
            // Without a ransom tag, encryption and enumeration must also share a scope, so a call
            // with no scopes never reports this.
            Add(Severity.Medium,
                "File encryption",
                Lang.L("يمر على الملفات ويشفرها في نفس الكلاس. موجود في برامج التشفير والنسخ الاحتياطي، وما لقينا نص فدية.", "Walks files and encrypts them in the same class. Found in encryption and backup tools, and no ransom note was found."),
                Ev(["crypto.encrypt", "fs.enum", "fs.delete", "fs.write"]));
        }

        // تحكم عن بعد
        if ((Has(["net.c2"]) && Has(["exec.process", "exec.shell", "exec.native", "load.bytes"])) ||
            AnyGroups([new[] { "net.socket", "net.listen" }, new[] { "exec.shell", "exec.process", "exec.native", "load.bytes" }]))
        {
            // Either net.c2 plus an execution or loading tag anywhere in the file, or a socket or
            // listener together with one of those tags in a single scope.
            Add(Severity.High,
                "Remote access (RAT / backdoor)",
                Lang.L("يفتح اتصال مباشر بسيرفر وينفذ أوامر أو يشغل برامج من نفس المكان. نمط برامج التحكم عن بعد.", "Opens a direct connection to a server and runs commands or programs from the same place. Remote access tool pattern."),
                Ev(["net.socket", "net.listen", "net.c2", "exec.process", "exec.shell", "load.bytes"]));
        }

        // سرقة عناوين محافظ الكريبتو عبر الحافظة: كتابة للحافظة مع عناوين محافظ ثابتة
        if (Has(["clip.write"]) && Has(["steal.clipper"]))
        {
            // Both clipboard writing and hard-coded wallet addresses must be present, whatever
            // their scope.
            Add(Severity.Critical,
                "Crypto clipper",
                Lang.L("يغير محتوى الحافظة وفيه عناوين محافظ ثابتة. يبدل عنوانك بعنوان المهاجم وقت التحويل.", "Changes the clipboard and holds hard-coded wallet addresses. It swaps your address with the attacker's when you transfer."),
                Ev(["clip.write", "clip.monitor", "clip.read", "steal.clipper"]));
        }

        // بقاء بعد الإقلاع
        if (persist)
        {
            // Severity and text both switch at riskPoints 2. Since persist already gives one
            // point, one more sign is enough; for example, persist.registry plus exec.hidden
            // scores 2 and gives High.
            Add(riskPoints >= 2 ? Severity.High : Severity.Medium,
                "Persistence",
                riskPoints >= 2
                    ? Lang.L("يضيف نفسه يشتغل تلقائياً مع الويندوز ومعه علامات إخفاء.", "Adds itself to start automatically with Windows, together with hiding signs.")
                    : Lang.L("يقدر يشتغل تلقائياً مع الويندوز. خيار عادي في برامج كثيرة.", "Can start automatically with Windows. A normal option in many programs."),
                Ev(["persist.registry", "persist.startup", "persist.task", "persist.service", "persist.account", "reg.write", "fs.copy", "fs.hide"]));
        }

        // تعطيل الدفاعات و UAC
        if (Has(["evasion.av"]))
        {
            // evasion.av takes precedence, so the UAC finding is only considered when it is
            // absent.
            Add(Severity.Critical,
                "Defense tampering",
                Lang.L("يعطل ديفندر أو يضيف استثناء لنفسه بدون إذنك.", "Disables Defender or adds an exclusion for itself without your permission."),
                Ev(["evasion.av", "privesc.uac", "evasion.firewall"]));
        }
        else if (Has(["privesc.uac"]))
        {
            // privesc.uac shares its risk point with evasion.av, so Critical needs at least one
            // other sign.
            Add(riskPoints >= 2 ? Severity.Critical : Severity.High,
                "UAC bypass",
                Lang.L("فيه تقنية تخطي UAC عشان ياخذ صلاحيات أدمن بدون ما يطلبك.", "Contains a UAC bypass technique to get administrator rights without asking you."),
                Ev(["privesc.uac", "reg.write", "exec.process"]));
        }

        // مضاد التحليل: لازم تقنيتين على الأقل. في الملفات الأصلية، فحص الديبقر
        // مع تقنية ثانية وحدة ما يكفي إلا إذا كانت أدوات تحليل أو حذف ذاتي
        string[] antiCore = { "anti.debug", "anti.tamper", "evasion.vm", "evasion.tools", "evasion.selfdelete" };
        // Counts how many distinct anti-analysis tags are present, from 0 to 5.
        int antiCount = antiCore.Count(tags.Contains);
        if (antiCount >= 2)
        {
            // Managed files always pass. A native file is skipped only when it has exactly two
            // such tags, one of them is anti.debug, and the other is anti.tamper or evasion.vm.
            // For example, anti.debug with evasion.vm gives nothing, while anti.debug with
            // evasion.tools reports.
            if (!r.IsNative || antiCount != 2 || !Has(["anti.debug"]) || Has(["evasion.tools", "evasion.selfdelete"]))
            {
                Add(Severity.Medium,
                    "Anti-analysis",
                    Lang.L("يحاول يكشف إذا أحد يحلله (ديبقر، جهاز وهمي، أدوات تحليل) عشان يغير سلوكه أو يقفل.", "Tries to detect analysis (debugger, virtual machine, analysis tools) to change its behavior or exit."),
                    Ev(["anti.debug", "anti.tamper", "evasion.vm", "evasion.tools", "evasion.selfdelete"]));
            }
        }

        // تصوير الشاشة / الكاميرا مع تسريب
        if (AnyGroups([new[] { "spy.screen" }, exfil]))
        {
            // Capture and a sending tag must share a scope; because exfil includes net.socket, a
            // socket in that scope counts.
            Add(Severity.High,
                "Screen capture + upload",
                Lang.L("ياخذ صور للشاشة ويرسلها من نفس المكان.", "Takes screenshots and sends them from the same place."),
                Ev(["spy.screen", "net.upload", "exfil.webhook", "exfil.telegram"]));
        }
        else if (Has(["spy.screen"]) && outbound)
        {
            // The fallback is file-wide and uses outbound, which leaves out sockets.
            Add(Severity.Low,
                "Screen capture",
                Lang.L("يقدر ياخذ صورة للشاشة وعنده إرسال بيانات في مكان ثاني.", "Can take screenshots and sends data somewhere else in the code."),
                Ev(["spy.screen", "net.upload"]));
        }
        // Webcam and outbound are checked file-wide, with no scope requirement.
        if (Has(["spy.webcam"]) && outbound)
        {
            Add(Severity.Medium, "Webcam access", Lang.L("يفتح الكاميرا ومعه إرسال بيانات.", "Opens the webcam and sends data."),
                Ev(["spy.webcam", "net.upload"]));
        }

        // A single tag is enough for Critical.
        if (Has(["bsod.critical"]))
        {
            Add(Severity.Critical, "System sabotage", Lang.L("يخلي نفسه عملية حرجة أو يطيح الجهاز شاشة زرقاء.", "Makes itself a critical process or crashes the machine with a blue screen."),
                Ev(["bsod.critical"]));
        }

        // This tag also adds a risk point, which can lift the persistence and UAC severities.
        if (Has(["family.known"]))
        {
            Add(Severity.Critical, "Known malware family", Lang.L("فيه علامة أو اسم لعائلة برامج خبيثة معروفة داخل الكود.", "A marker or name of a known malware family was found in the code."),
                Ev(["family.known"]));
        }

        // جمع معلومات وإرسالها
        if (Has(["recon.ip", "recon.wmi"]) && outbound && !steal)
        {
            // Skipped whenever any steal tag is present.
            Add(Severity.Low,
                "System fingerprinting",
                Lang.L("يجمع معلومات الجهاز (IP أو العتاد) وعنده إرسال بيانات.", "Collects machine information (IP or hardware) and sends data."),
                Ev(["recon.ip", "recon.wmi", "recon.host"]));
        }

        // سلسلة نصوص مشفرة مع قدرات أذى
        if (Has(["obf.xor"]))
        {
            // obf.xor alone adds nothing; it needs theft tags, exfiltration tags, a C2 tag or a
            // payload tag as well.
            if (steal || Has(["exfil.webhook", "exfil.telegram", "net.c2", "net.payload"]))
            {
                Add(Severity.High,
                    "Hidden strings + capabilities",
                    Lang.L("فيه نصوص مشفرة داخل الكود ومعها روابط إرسال أو مسارات سرقة. إخفاء متعمد.", "Encrypted strings inside the code together with exfiltration URLs or theft paths. Deliberate hiding."),
                    Ev(["obf.xor", "obf.stack", "exfil.webhook", "exfil.telegram", "net.c2", "steal.browser"]));
            }
        }

        // مضغوط أو محمي مع قدرات خطرة
        if (Has(["packer.known", "packer.heuristic"]))
        {
            // Either packer tag qualifies, but only together with injection, theft or webhook or
            // Telegram exfiltration tags.
            if (Has(["inject.write", "inject.thread", "inject.hollow"]) || steal || Has(["exfil.webhook", "exfil.telegram"]))
            {
                Add(Severity.High,
                    "Packed + dangerous imports",
                    Lang.L("الملف مضغوط أو محمي والأجزاء الظاهرة فيها حقن أو سرقة. الكود الحقيقي داخل الباكر.", "The file is packed or protected and the visible parts contain injection or theft. The real code is inside the packer."),
                    Ev(["packer.known", "packer.heuristic", "inject.write", "inject.thread", "inject.hollow"]));
            }
        }

        // مبهم ومعه قدرات
        if (Has(["obf.protector", "obf.names", "obf.strings", "obf.cflow", "obf.bodies", "obf.calli"]))
        {
            // The trigger set leaves out obf.xor, so XOR-only strings are handled solely by the
            // hidden-strings rule above.
            if (steal || Has(["load.bytes", "net.download", "net.upload", "net.socket"]))
            {
                Add(Severity.Medium,
                    "Obfuscated + capable",
                    Lang.L("الكود محمي أو مشفر ومعه قدرات شبكة أو تحميل كود. الحماية لحالها مو خبث.", "The code is protected or obfuscated and has network or code loading capabilities. Protection alone is not malicious."),
                    Ev(["obf.protector", "obf.names", "obf.strings", "obf.cflow", "obf.bodies", "obf.calli"]));
            }
        }

        // Sorts by the numeric value of Severity, highest first. OrderByDescending is stable, so
        // findings of equal severity keep the order in which the rules added them.
        return list.OrderByDescending(b => b.Severity).ToList();

        // مطابقة التاقات
        bool Has(string[] any) => any.Any(tags.Contains);

        // AnyGroups: مطابَق إذا كان فيه نطاق واحد (كلاس أو دالة) يحتوي علامة
        // من كل مجموعة. بهالطريقة نتأكد إن الأجزاء في نفس المكان مو موزعة على الملف.
        bool AnyGroups(string[][] groups)
            => scopes.Any(s => groups.All(g => g.Any(s.Contains)));

        // نص الأدلة للعرض
        string Ev(string[] any) =>
            string.Join("  ·  ", any.Where(tags.Contains));

        // Does not deduplicate, but each rule adds at most once per call. Evidence is empty when
        // none of the listed tags are present.
        void Add(Severity s, string title, string text, string evidence)
        {
            list.Add(new BehaviorChain
            {
                Severity = s,
                Title = title,
                Description = text,
                Evidence = evidence
            });
        }
    }
}

/*
 * Builds three static rule tables when the type is first used: managed API calls indexed by
 * declaring type, native import names indexed by alias, and compiled string patterns. It also
 * exposes standalone regexes for encoded text, IPv4 endpoints and links, plus a severity-to-weight
 * mapping. The static constructor calls Build, which fills the tables through the helpers A, N and
 * S. A and N append to a flat list and also to a lookup dictionary, while S appends only to its
 * list. Rebuild clears every table and calls Build again, and MatchNative reads only the native
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace InspectSpy.Core {
    /// <summary>
    /// All state lives in static members, so every caller in the process shares one set of tables
    /// and one registration order.
    /// </summary>
    public static class Rules {
        /// <summary>
        /// These category labels are passed as the cat argument of each rule, and several labels
        /// span both rule kinds; for example, NET covers managed HttpClient rules and native
        /// Winsock rules alike. Because these are const strings, their values are compiled into any
        /// code that references them, so renaming a label means rebuilding that code.
        /// </summary>
        public const string NET = "NETWORK", EXEC = "EXECUTION", DYN = "DYNAMIC CODE", PERSIST = "PERSISTENCE",
            STEAL = "CREDENTIAL THEFT", SPY = "SPYWARE", INJECT = "INJECTION", EVADE = "EVASION", CRYPTO = "CRYPTO",
            FS = "FILESYSTEM", RECON = "RECON", PRIV = "PRIVILEGE", DESTROY = "DESTRUCTIVE", OBF = "OBFUSCATION",
            PAYLOAD = "PAYLOAD", IOC = "IOC";

        /// <summary>
        /// Holds every managed rule in registration order, one entry per method name. A single A
        /// call listing ten pipe-separated methods therefore adds ten entries. Rebuild also uses
        /// this list as its lock object.
        /// </summary>
        public static readonly List<ApiRule> Api = new List<ApiRule>();
        /// <summary>
        /// Maps each exact, case-sensitive declaring type name to its rules, so a lookup must use
        /// the fully qualified name as registered, e.g. System.Net.WebClient. A type registered by
        /// several A calls, such as System.Diagnostics.Process, collects all of them in one list.
        /// </summary>
        public static readonly Dictionary<string, List<ApiRule>> ApiByType = new Dictionary<string, List<ApiRule>>(StringComparer.Ordinal);
        /// <summary>
        /// Holds one NativeRule per N call, however many aliases that call names. For example, the
        /// seven-name Winsock connect group adds a single entry here.
        /// </summary>
        public static readonly List<NativeRule> Native = new List<NativeRule>();
        /// <summary>
        /// Maps each alias and its A- and W-suffixed forms to a rule, ignoring case. Assignment
        /// through the indexer replaces any existing entry, so a key registered twice resolves to
        /// whichever N call ran last.
        /// </summary>
        public static readonly Dictionary<string, NativeRule> NativeByName = new Dictionary<string, NativeRule>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Pattern rules are kept in registration order with no index, so matching a string means
        /// trying each pattern in turn.
        /// </summary>
        public static readonly List<StringRule> Strings = new List<StringRule>();
        /// <summary>
        /// Gives case folding that does not depend on the current culture. S builds the same flag
        /// combination inline rather than using this constant.
        /// </summary>
        private const RegexOptions RO = RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        /// <summary>
        /// Anchored and case-sensitive, this accepts a whole string of the standard alphabet
        /// followed by at most two '=' pads, and an empty string fails. It does not check that the
        /// length is a multiple of four, so 'abcde' and any plain word such as 'Hello' also match.
        /// A match alone therefore does not show that a string is encoded.
        /// </summary>
        public static readonly Regex Base64 = new Regex(@"^[A-Za-z0-9+/]+={0,2}$", RegexOptions.Compiled);
        /// <summary>
        /// Requires the whole string to be hex digits with no prefix or separators. '0x1F' and 'DE
        /// AD' fail, while 'face' and '1234' pass, so purely decimal strings match as well.
        /// </summary>
        public static readonly Regex Hex = new Regex(@"^[0-9A-Fa-f]+$", RegexOptions.Compiled);
        public static readonly Regex IPv4 = new Regex(@"(?<![\d.])((?:25[0-5]|2[0-4]\d|1?\d?\d)(?:\.(?:25[0-5]|2[0-4]\d|1?\d?\d)){3})(?::(\d{2,5}))?(?![\d.])", RegexOptions.Compiled);
        public static readonly Regex Url = new Regex(@"\b(?:https?|ftp|wss?|tcp)://[^\s""'<>]+", RO);

        /// <summary>
        /// Registers one managed rule per pipe-separated method, all sharing the remaining
        /// arguments. The id is 'api:' + type + '::' + method, with '(' + param + ')' appended when
        /// param is given. For example, Assembly and Load with 'System.Byte[]' give
        /// 'api:System.Reflection.Assembly::Load(System.Byte[])'. Most calls pass no param, and
        /// their ids then carry no parentheses.
        /// </summary>
        private static void A(string type, string methods, Severity sev, string cat, string title, string why, string tag, string param = null) {
            // An empty methods string still produces one rule with an empty method name, because
            // Split then returns a single empty element.
            foreach (string m in methods.Split('|')) {
                ApiRule r = new ApiRule("api:" + type + "::" + m + (param != null ? "(" + param + ")" : ""), type, m, param, sev, cat, title, why, tag);
                Api.Add(r);
                List<ApiRule> list;
                // The first rule for a type creates its list, and later calls reuse it. Entries
                // are never merged, so the two Assembly.Load rules, which differ only by param,
                // both sit in that list.
                if (!ApiByType.TryGetValue(type, out list)) ApiByType[type] = list = new List<ApiRule>();
                list.Add(r);
            }
        }

        /// <summary>
        /// Registers one native rule covering every pipe-separated alias. The id uses only the
        /// first alias, e.g. 'native:CreateRemoteThread' for the four-name remote-thread group.
        /// </summary>
        private static void N(string names, Severity sev, string cat, string title, string why, string tag) {
            string[] all = names.Split('|');
            NativeRule r = new NativeRule("native:" + all[0], all, sev, cat, title, why, tag);
            Native.Add(r);
            foreach (string n0 in all) {
                // Each alias is indexed as written and with A and W appended, following the Win32
                // naming of ANSI and wide-character exports, so 'RegSetValueExW' resolves to the
                // RegSetValueEx rule. Names without such variants, like 'recv', still get the
                // extra keys, which match only if an import carries that exact name.
                NativeByName[n0] = r;
                NativeByName[n0 + "A"] = r;
                NativeByName[n0 + "W"] = r;
            }
        }

        /// <summary>
        /// Compiles the pattern at once with case-insensitive, culture-invariant matching and
        /// prefixes the id with 'str:'. A malformed pattern throws ArgumentException inside Build;
        /// during the static constructor, that would surface as TypeInitializationException on
        /// every later use of Rules.
        /// </summary>
        private static void S(string id, string regex, Severity sev, string cat, string title, string why, string tag) {
            Strings.Add(new StringRule("str:" + id, new Regex(regex, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), sev, cat, title, why, tag));
        }

        /// <summary>
        /// Runs once, before the first access to any static member. Static field initializers run
        /// before this body, so the lists and dictionaries already exist when Build fills them.
        /// </summary>
        static Rules() { Build(); }

        /// <summary>Reset and rebuild all rule tables.</summary>
        public static void Rebuild() {
            // Build only appends, so every collection is cleared first. Without the clears, Api,
            // Native and Strings would hold two copies of each rule, while the dictionary entries
            // would simply be overwritten. Locking on Api keeps two concurrent Rebuild calls from
            // interleaving their clear and fill steps.
            lock (Api) { Api.Clear(); ApiByType.Clear(); Native.Clear(); NativeByName.Clear(); Strings.Clear(); Build(); }
        }

        /// <summary>
        /// Build assumes empty tables and does no duplicate checks. The order of calls here becomes
        /// the order of the flat lists that callers iterate.
        /// </summary>
        private static void Build() {
// =================== .NET APIs ===================
A("System.Net.WebClient", "DownloadData|DownloadFile|DownloadString|DownloadDataTaskAsync|DownloadFileTaskAsync|DownloadStringTaskAsync|DownloadDataAsync|DownloadFileAsync|DownloadStringAsync|OpenRead", Severity.Medium, NET,
    "WebClient download", Lang.L("يحمّل بيانات أو ملف من الإنترنت، هذي الطريقة الأشهر لجلب بايلود أو أوامر من سيرفر المهاجم.", "Downloads data or a file from the internet, the most common way to fetch a payload or commands from an attacker's server."), "net.download");
// The upload rules share the tag string net.upload with the HttpClient send and FtpWebRequest
// rules, so grouping by tag puts them together.
A("System.Net.WebClient", "UploadData|UploadFile|UploadString|UploadValues|UploadDataTaskAsync|UploadFileTaskAsync|UploadStringTaskAsync|UploadValuesTaskAsync|UploadValuesAsync", Severity.Medium, NET,
    "WebClient upload", Lang.L("يرسل بيانات من جهازك لسيرفر خارجي، شائع في تسريب الباسوردات والملفات.", "Sends data from your machine to an external server, common in password and file exfiltration."), "net.upload");
// GET and send methods are split into two A calls so they get different titles and tags. Both
// calls still append to the same HttpClient list in ApiByType.
A("System.Net.Http.HttpClient", "GetAsync|GetStringAsync|GetByteArrayAsync|GetStreamAsync", Severity.Medium, NET,
    "HttpClient GET", Lang.L("يجلب محتوى من رابط. عادي في البرامج، لكن مع تشغيل ملفات يصير تحميل بايلود.", "Fetches content from a URL. Normal in software, but combined with running files it becomes payload download."), "net.download");
A("System.Net.Http.HttpClient", "PostAsync|PutAsync|SendAsync|PatchAsync", Severity.Medium, NET,
    "HttpClient POST/SEND", Lang.L("يرسل بيانات لسيرفر. لو معه سرقة بيانات = تسريب.", "Sends data to a server. Combined with data theft = exfiltration."), "net.upload");
A("System.Net.WebRequest", "Create|CreateHttp", Severity.Low, NET, "WebRequest", Lang.L("اتصال HTTP يدوي.", "Manual HTTP request."), "net.http");
A("System.Net.HttpWebRequest", "GetResponse|GetRequestStream", Severity.Low, NET, "HttpWebRequest", Lang.L("اتصال HTTP يدوي.", "Manual HTTP request."), "net.http");
// '.ctor' is the metadata name of an instance constructor, so this entry targets constructing a
// TcpClient as well as calling Connect on one.
A("System.Net.Sockets.TcpClient", ".ctor|Connect|ConnectAsync", Severity.Medium, NET,
    "Raw TCP connection", Lang.L("اتصال TCP مباشر، نمط برامج التحكم عن بعد (RAT) اللي تتصل بسيرفر المهاجم.", "Direct TCP connection, the pattern of remote-access tools (RATs) calling back to the attacker's server."), "net.socket");
A("System.Net.Sockets.Socket", "Connect|ConnectAsync|BeginConnect", Severity.Medium, NET,
    "Socket connect", Lang.L("اتصال سوكيت خام بسيرفر خارجي، نمط RAT / Backdoor.", "Raw socket connection to an external server, RAT / backdoor pattern."), "net.socket");
A("System.Net.Sockets.TcpListener", "Start", Severity.Medium, NET, "TCP listener", Lang.L("يفتح بورت ويستقبل اتصالات، ممكن باب خلفي (Backdoor).", "Opens a port and accepts connections, possible backdoor."), "net.listen");
A("System.Net.Mail.SmtpClient", "Send|SendAsync|SendMailAsync", Severity.Medium, NET,
    "Sends e-mail", Lang.L("يرسل إيميل من البرنامج، طريقة قديمة ومشهورة لتسريب البيانات المسروقة.", "Sends e-mail from the program, an old, well-known way to exfiltrate stolen data."), "net.smtp");
A("System.Net.Dns", "GetHostAddresses|GetHostEntry|Resolve", Severity.Low, NET, "DNS resolve", Lang.L("يحوّل دومين لـ IP.", "Resolves a domain to an IP."), "net.dns");
A("System.Net.FtpWebRequest", "GetResponse", Severity.Medium, NET,
    "FTP transfer", Lang.L("نقل ملفات عبر FTP, يستخدم لرفع الملفات المسروقة.", "FTP file transfer, used to upload stolen files."), "net.upload");

A("System.Diagnostics.Process", "Start", Severity.Medium, EXEC,
    "Process.Start", Lang.L("يشغّل برنامج أو أمر ثاني. لازم تشوف وش يشغل بالضبط.", "Starts another program or command. Check exactly what it runs."), "exec.process");
// Property setters are registered under their compiler-generated method names, because
// set_CreateNoWindow is what a call site assigning the property actually invokes.
A("System.Diagnostics.ProcessStartInfo", "set_CreateNoWindow", Severity.Medium, EXEC,
    "Hidden process window", Lang.L("يشغّل عملية بدون نافذة، يخفي اللي يسويه عنك.", "Starts a process with no window, hides what it does from you."), "exec.hidden");
A("System.Diagnostics.ProcessStartInfo", "set_WindowStyle", Severity.Low, EXEC, "Process window style", Lang.L("يتحكم بشكل نافذة العملية (ممكن يخفيها).", "Controls the process window style (may hide it)."), "exec.hidden");
A("Microsoft.VisualBasic.Interaction", "Shell", Severity.Medium, EXEC,
    "VB Shell", Lang.L("يشغّل أوامر عبر VB Shell.", "Runs commands through VB Shell."), "exec.process");
// Process is registered by five separate A calls across three categories (EXEC, RECON and PRIV),
// and all five end up in one ApiByType list.
A("System.Diagnostics.Process", "Kill", Severity.Medium, EXEC, "Kills processes", Lang.L("يقفل برامج ثانية، ممكن يقفل الأنتي فايروس أو أدوات التحليل.", "Kills other processes, may kill antivirus or analysis tools."), "proc.kill");
A("System.Diagnostics.Process", "GetProcessesByName", Severity.Low, RECON, "Looks for processes", Lang.L("يدور على برامج شغالة بالاسم (يستخدم لكشف أدوات التحليل أو المتصفحات).", "Looks up running processes by name (used to detect analysis tools or browsers)."), "recon.process");
A("System.Diagnostics.Process", "EnterDebugMode", Severity.Medium, PRIV,
    "SeDebugPrivilege", Lang.L("يطلب صلاحية Debug, تسمح له يفتح ويعدل ذاكرة أي عملية.", "Requests the Debug privilege, lets it open and modify the memory of any process."), "priv.debug");

// This and the next rule share type and method and differ only in param. The comma-joined
// parameter type names keep their ids distinct: one ends in '(System.Byte[])', the other in
// '(System.Byte[],System.Byte[])'.
A("System.Reflection.Assembly", "Load", Severity.High, DYN, "Assembly.Load(byte[])",
    Lang.L("يحمّل برنامج .NET كامل من الذاكرة بدون ملف، هذي علامة الـ Crypter/Loader الكلاسيكية.", "Loads a whole .NET program from memory without a file, the classic Crypter/Loader signature."), "load.bytes", "System.Byte[]");
A("System.Reflection.Assembly", "Load", Severity.High, DYN, "Assembly.Load(byte[], byte[])",
    Lang.L("يحمّل برنامج من الذاكرة (مع رموز), Loader.", "Loads a program from memory (with symbols), Loader."), "load.bytes", "System.Byte[],System.Byte[]");
A("System.AppDomain", "Load", Severity.High, DYN, "AppDomain.Load", Lang.L("يحمّل Assembly داخل الدومين من بايتات.", "Loads an assembly into the domain from bytes."), "load.bytes", "System.Byte[]");
A("System.Reflection.Assembly", "LoadFile|LoadFrom|UnsafeLoadFrom", Severity.Medium, DYN, "Loads assembly from path",
    Lang.L("يحمّل DLL خارجي وقت التشغيل، لازم تعرف وش هو الملف.", "Loads an external DLL at runtime, find out what that file is."), "load.file");
A("System.Runtime.Loader.AssemblyLoadContext", "LoadFromStream|LoadFromAssemblyPath", Severity.High, DYN, "AssemblyLoadContext load", Lang.L("يحمّل كود .NET من ستريم أو مسار وقت التشغيل.", "Loads .NET code from a stream or path at runtime."), "load.bytes");
// MethodBase and MethodInfo each get their own entry because the index is keyed by exact type
// name. A call recorded against one name does not find rules stored under the other.
A("System.Reflection.MethodBase", "Invoke", Severity.Medium, DYN,
    "Reflection Invoke", Lang.L("يستدعي دالة بالاسم وقت التشغيل، يخفي الاستدعاء الحقيقي عن التحليل.", "Calls a method by name at runtime, hides the real call from analysis."), "reflect.invoke");
A("System.Reflection.MethodInfo", "Invoke", Severity.Medium, DYN,
    "Reflection Invoke", Lang.L("يستدعي دالة بالاسم وقت التشغيل، يخفي الاستدعاء الحقيقي عن التحليل.", "Calls a method by name at runtime, hides the real call from analysis."), "reflect.invoke");
A("System.Type", "InvokeMember", Severity.Medium, DYN,
    "Type.InvokeMember", Lang.L("استدعاء ديناميكي بالاسم، يستخدم كثير بعد Assembly.Load.", "Dynamic call by name, often used right after Assembly.Load."), "reflect.invoke");
// Info severity weighs 0 in Weight. The System.String param makes this id end in
// 'GetType(System.String)', separate from any other GetType entry.
A("System.Type", "GetType", Severity.Info, DYN, "Type.GetType(string)", Lang.L("يجيب نوع بالاسم.", "Gets a type by name."), "reflect.type", "System.String");
A("System.Delegate", "DynamicInvoke", Severity.Medium, DYN, "DynamicInvoke", Lang.L("استدعاء ديناميكي عبر Delegate.", "Dynamic invocation through a delegate."), "reflect.invoke");
A("System.Activator", "CreateInstance", Severity.Low, DYN, "Activator.CreateInstance", Lang.L("ينشئ كائن من نوع ديناميكي.", "Creates an object of a dynamic type."), "reflect.create");
// Marshal has two rules at different severities, Medium here and Low for Copy, and both live in
// one list under the Marshal type name.
A("System.Runtime.InteropServices.Marshal", "GetDelegateForFunctionPointer", Severity.Medium, DYN,
    "Native function pointer call", Lang.L("يحوّل عنوان بالذاكرة لدالة ويشغلها، يستخدم لتشغيل Shellcode أو استدعاء API مخفي.", "Turns a memory address into a callable function, used to run shellcode or call hidden APIs."), "native.exec");
A("System.Runtime.InteropServices.Marshal", "Copy", Severity.Low, DYN, "Marshal.Copy", Lang.L("ينسخ بايتات بين الذاكرة المُدارة وغير المُدارة.", "Copies bytes between managed and unmanaged memory."), "mem.copy");
A("System.Reflection.Emit.DynamicMethod", ".ctor", Severity.Medium, DYN, "DynamicMethod", Lang.L("يولّد كود IL وقت التشغيل، المحللات ما تشوفه.", "Generates IL code at runtime, static analyzers can't see it."), "reflect.emit");
A("System.Reflection.Emit.ILGenerator", "Emit", Severity.Low, DYN, "IL emit", Lang.L("كتابة كود IL ديناميكي.", "Writes dynamic IL code."), "reflect.emit");
// CSharpCodeProvider and CodeDomProvider each need their own entry for the same method, because
// lookups match the declaring type name exactly.
A("Microsoft.CSharp.CSharpCodeProvider", "CompileAssemblyFromSource", Severity.High, DYN,
    "Compiles code at runtime", Lang.L("يكتب ويترجم كود C# وقت التشغيل، يخفي الكود الحقيقي.", "Writes and compiles C# code at runtime, hides the real code."), "code.compile");
A("System.CodeDom.Compiler.CodeDomProvider", "CompileAssemblyFromSource", Severity.High, DYN,
    "Compiles code at runtime", Lang.L("يترجم كود وقت التشغيل، يخفي الكود الحقيقي.", "Compiles code at runtime, hides the real code."), "code.compile");

// RegistryKey.SetValue and Registry.SetValue sit on different type names, so each gets its own A
// call. Both carry the reg.write tag, which the native registry-write rule also uses.
A("Microsoft.Win32.RegistryKey", "SetValue", Severity.Medium, PERSIST,
    "Writes registry", Lang.L("يكتب في الريجستري. لو المسار CurrentVersion\\Run = يشتغل مع كل تشغيل للويندوز.", "Writes to the registry. If the path is CurrentVersion\\Run it starts with every Windows boot."), "reg.write");
A("Microsoft.Win32.Registry", "SetValue", Severity.Medium, PERSIST,
    "Writes registry", Lang.L("يكتب في الريجستري مباشرة.", "Writes to the registry directly."), "reg.write");
A("Microsoft.Win32.RegistryKey", "DeleteSubKeyTree|DeleteValue", Severity.Medium, PERSIST,
    "Deletes registry", Lang.L("يحذف مفاتيح من الريجستري (ممكن يعطل حماية أو يمسح آثار).", "Deletes registry keys (may disable protection or wipe traces)."), "reg.delete");
A("System.Security.Cryptography.ProtectedData", "Unprotect", Severity.Medium, STEAL,
    "DPAPI decrypt (ProtectedData.Unprotect)", Lang.L("يفك تشفير بيانات ويندوز المحمية، هذا بالضبط اللي تسويه برامج سرقة باسوردات وكوكيز المتصفحات.", "Decrypts Windows-protected data, exactly what browser password and cookie stealers do."), "steal.dpapi");
// Clipboard types from two UI stacks are registered separately, because their fully qualified
// names differ.
A("System.Windows.Forms.Clipboard", "GetText|GetData|GetDataObject", Severity.Medium, SPY, "Reads clipboard", Lang.L("يقرأ الحافظة (Copy), ممكن يسرق اللي تنسخه.", "Reads the clipboard (Copy), may steal what you copy."), "clip.read");
A("System.Windows.Forms.Clipboard", "SetText|SetData|SetDataObject", Severity.Medium, SPY,
    "Writes clipboard", Lang.L("يغير الحافظة، نمط Clipper اللي يبدل عناوين المحافظ.", "Changes the clipboard, the Clipper pattern that swaps wallet addresses."), "clip.write");
A("System.Windows.Clipboard", "GetText|GetData", Severity.Medium, SPY, "Reads clipboard", Lang.L("يقرأ الحافظة.", "Reads the clipboard."), "clip.read");
A("System.Windows.Clipboard", "SetText|SetData", Severity.Medium, SPY, "Writes clipboard", Lang.L("يغير الحافظة، نمط Clipper.", "Changes the clipboard, Clipper pattern."), "clip.write");
A("System.Drawing.Graphics", "CopyFromScreen", Severity.Medium, SPY,
    "Screenshot", Lang.L("ياخذ صورة للشاشة، برامج التجسس ترسلها للمهاجم.", "Takes a screenshot, spyware sends these to the attacker."), "spy.screen");
A("System.Environment", "GetFolderPath", Severity.Low, FS, "Special folders", Lang.L("يجيب مسارات مثل AppData و Startup.", "Gets paths such as AppData and Startup."), "fs.special");
// The get_ prefix names property getters, so reading Environment.UserName counts as a call to
// get_UserName.
A("System.Environment", "get_UserName|get_MachineName|get_UserDomainName", Severity.Low, RECON,
    "Host info", Lang.L("يجمع اسم المستخدم والجهاز (بصمة الضحية).", "Collects user and machine name (victim fingerprint)."), "recon.host");
A("System.Management.ManagementObjectSearcher", ".ctor|Get", Severity.Medium, RECON,
    "WMI query", Lang.L("استعلام WMI, يستخدم لجمع معلومات الجهاز أو كشف الأجهزة الوهمية والأنتي فايروس.", "WMI query, used to profile the machine or detect virtual machines and antivirus."), "recon.wmi");

A("System.IO.Directory", "GetFiles|EnumerateFiles|GetDirectories|EnumerateDirectories|GetFileSystemEntries", Severity.Low, FS, "Enumerates files", Lang.L("يمر على الملفات والمجلدات.", "Walks files and folders."), "fs.enum");
A("System.IO.DirectoryInfo", "GetFiles|EnumerateFiles|GetDirectories", Severity.Low, FS, "Enumerates files", Lang.L("يمر على الملفات والمجلدات.", "Walks files and folders."), "fs.enum");
A("System.IO.File", "Delete", Severity.Low, FS, "Deletes files", Lang.L("يحذف ملفات.", "Deletes files."), "fs.delete");
A("System.IO.File", "WriteAllBytes|WriteAllText|Create|OpenWrite", Severity.Low, FS, "Writes files", Lang.L("يكتب ملفات على القرص.", "Writes files to disk."), "fs.write");
A("System.IO.File", "Copy|Move", Severity.Low, FS,
    "Copies/moves files", Lang.L("ينسخ/ينقل ملفات (أحياناً ينسخ نفسه لمكان مخفي).", "Copies/moves files (sometimes copies itself to a hidden location)."), "fs.copy");
A("System.IO.File", "SetAttributes", Severity.Medium, FS,
    "Changes file attributes", Lang.L("يغير خصائص الملف، غالباً يخفيه (Hidden/System).", "Changes file attributes, usually to hide it (Hidden/System)."), "fs.hide");
A("System.IO.FileInfo", "set_Attributes", Severity.Medium, FS,
    "Changes file attributes", Lang.L("يغير خصائص الملف، غالباً يخفيه.", "Changes file attributes, usually to hide it."), "fs.hide");

// Encrypt and decrypt use separate tags, and the native CryptEncrypt and CryptDecrypt rules
// further down reuse the same two tag strings.
A("System.Security.Cryptography.SymmetricAlgorithm", "CreateEncryptor", Severity.Medium, CRYPTO,
    "Encrypts data", Lang.L("يشفّر بيانات. مع المرور على الملفات وحذفها = نمط رانسوموير.", "Encrypts data. Combined with walking and deleting files = ransomware pattern."), "crypto.encrypt");
A("System.Security.Cryptography.SymmetricAlgorithm", "CreateDecryptor", Severity.Medium, CRYPTO,
    "Decrypts data", Lang.L("يفك تشفير بيانات، شائع في الـ Loaders اللي تفك البايلود قبل تشغيله.", "Decrypts data, common in loaders that decrypt the payload before running it."), "crypto.decrypt");
// The crypto.aes tag is also given to the 3DES and native provider rules, so it groups several
// algorithms rather than one.
A("System.Security.Cryptography.RijndaelManaged", ".ctor", Severity.Low, CRYPTO, "AES/Rijndael", Lang.L("خوارزمية تشفير AES.", "AES encryption algorithm."), "crypto.aes");
A("System.Security.Cryptography.Aes", "Create", Severity.Low, CRYPTO, "AES", Lang.L("خوارزمية تشفير AES.", "AES encryption algorithm."), "crypto.aes");
A("System.Security.Cryptography.TripleDESCryptoServiceProvider", ".ctor", Severity.Low, CRYPTO,
    "3DES", Lang.L("تشفير 3DES (قديم، يستخدم كثير في الكربتات).", "3DES encryption (old, widely used in crypters)."), "crypto.aes");
A("System.Convert", "FromBase64String", Severity.Low, CRYPTO,
    "Base64 decode", Lang.L("يفك Base64, كثير يستخدم لإخفاء نصوص وبايلودات.", "Decodes Base64, often used to hide strings and payloads."), "decode.base64");
A("System.IO.Compression.GZipStream", ".ctor", Severity.Low, CRYPTO,
    "GZip stream", Lang.L("ضغط/فك ضغط، يستخدم لإخفاء البايلود.", "Compression/decompression, used to hide the payload."), "decode.compress");
A("System.IO.Compression.DeflateStream", ".ctor", Severity.Low, CRYPTO,
    "Deflate stream", Lang.L("ضغط/فك ضغط، يستخدم لإخفاء البايلود.", "Compression/decompression, used to hide the payload."), "decode.compress");

// get_IsAttached is the getter of the IsAttached property, while IsLogging is a plain method and
// so has no prefix.
A("System.Diagnostics.Debugger", "get_IsAttached|IsLogging", Severity.Medium, EVADE,
    "Debugger check", Lang.L("يفحص إذا فيه ديبقر، البرامج الخبيثة تغير سلوكها لو أحد يحللها.", "Checks for a debugger, malware changes its behavior when someone analyzes it."), "anti.debug");
A("System.Environment", "FailFast", Severity.Medium, EVADE,
    "Environment.FailFast", Lang.L("يقفل البرنامج فوراً بدون أثر، يستخدم كحماية ضد التحليل.", "Terminates the program instantly without a trace, used as anti-analysis protection."), "anti.tamper");
// Info severity gives weight 0 in Weight, so this entry adds nothing to a weighted sum.
A("System.Diagnostics.Process", "GetCurrentProcess", Severity.Info, RECON,
    "Current process", Lang.L("يجيب معلومات العملية الحالية.", "Gets information about the current process."), "recon.self");
A("System.Security.Principal.WindowsPrincipal", "IsInRole", Severity.Low, PRIV,
    "Admin check", Lang.L("يفحص هل البرنامج شغال كأدمن.", "Checks whether the program runs as administrator."), "priv.check");

// =================== Native / Win32 ===================
N("SetWindowsHookEx", Severity.High, SPY,
    "Keyboard/mouse hook", Lang.L("يركّب Hook على الكيبورد/الماوس، هذا قلب أي Keylogger.", "Installs a keyboard/mouse hook, the heart of any keylogger."), "spy.keyhook");
// Native rules take no parameter signature, so they match on the function name alone.
N("GetAsyncKeyState", Severity.Medium, SPY,
    "Polls key state", Lang.L("يقرأ الأزرار المضغوطة باستمرار، طريقة Keylogger.", "Constantly polls pressed keys, keylogger technique."), "spy.keystate");
// Two unrelated functions in one call become a single rule with id 'native:GetForegroundWindow',
// reachable through either name.
N("GetForegroundWindow|GetWindowText", Severity.Low, SPY,
    "Active window title", Lang.L("يقرأ عنوان النافذة النشطة (الكيلوقرات تسجل وين كنت تكتب).", "Reads the active window title (keyloggers record where you were typing)."), "spy.window");
N("BlockInput", Severity.High, SPY,
    "Blocks user input", Lang.L("يقفل الكيبورد والماوس عنك.", "Locks your keyboard and mouse."), "spy.block");
N("SetClipboardViewer|AddClipboardFormatListener", Severity.High, SPY,
    "Clipboard monitor", Lang.L("يراقب الحافظة لحظة بلحظة، Clipper.", "Monitors the clipboard in real time, Clipper."), "clip.monitor");
N("capCreateCaptureWindow", Severity.High, SPY, "Webcam capture", Lang.L("يفتح الكاميرا.", "Opens the webcam."), "spy.webcam");
N("mciSendString", Severity.Medium, SPY, "MCI (audio/media)", Lang.L("ممكن يسجل صوت من المايك.", "May record audio from the microphone."), "media.mci");

N("CreateThread|CreateFiber", Severity.Low, EXEC, "Creates a thread", Lang.L("ينشئ ثريد جديد.", "Creates a new thread."), "thread.create");
N("VirtualAlloc|VirtualAllocEx", Severity.Medium, INJECT,
    "Allocates memory", Lang.L("يحجز ذاكرة (غالباً قابلة للتنفيذ), أول خطوة لتشغيل Shellcode أو الحقن.", "Allocates memory (usually executable), the first step to run shellcode or inject."), "mem.alloc");
N("VirtualProtect|VirtualProtectEx", Severity.Medium, INJECT, "Changes memory protection", Lang.L("يغير صلاحيات الذاكرة لتصير قابلة للتنفيذ.", "Changes memory protection to make it executable."), "mem.protect");
N("WriteProcessMemory", Severity.Critical, INJECT, "Writes another process memory",
    Lang.L("يكتب كود داخل ذاكرة برنامج ثاني، حقن.", "Writes code into another program's memory, injection."), "inject.write");
N("ReadProcessMemory", Severity.Medium, INJECT, "Reads another process memory", Lang.L("يقرأ ذاكرة برنامج ثاني.", "Reads another program's memory."), "inject.read");
// Four aliases produce twelve dictionary keys, all pointing to this one rule object.
N("CreateRemoteThread|CreateRemoteThreadEx|NtCreateThreadEx|RtlCreateUserThread", Severity.Critical, INJECT,
    "Remote thread", Lang.L("يشغّل كود داخل برنامج ثاني، حقن كلاسيكي.", "Runs code inside another program, classic injection."), "inject.thread");
N("QueueUserAPC|NtQueueApcThread", Severity.High, INJECT, "APC injection", Lang.L("يحقن كود عبر APC.", "Injects code through APC."), "inject.apc");
N("NtUnmapViewOfSection|ZwUnmapViewOfSection", Severity.Critical, INJECT,
    "Process hollowing (RunPE)", Lang.L("يفرغ برنامج شرعي ويحط مكانه كود خبيث، RunPE.", "Hollows a legitimate program and puts malicious code in its place, RunPE."), "inject.hollow");
N("SetThreadContext|Wow64SetThreadContext|GetThreadContext|Wow64GetThreadContext", Severity.High, INJECT,
    "Thread context manipulation", Lang.L("يغير مسار تنفيذ ثريد، جزء من RunPE.", "Changes a thread's execution path, part of RunPE."), "inject.context");
N("ResumeThread", Severity.Medium, INJECT, "Resumes thread", Lang.L("يكمل ثريد موقوف (آخر خطوة في RunPE).", "Resumes a suspended thread (the last step of RunPE)."), "inject.resume");
// The CreateProcess keys are CreateProcess, CreateProcessA and CreateProcessW.
// CreateProcessWithToken and CreateProcessAsUser are separate High PRIV entries further down.
N("CreateProcess", Severity.Medium, EXEC, "CreateProcess", Lang.L("ينشئ عملية (ممكن بوضع SUSPENDED للحقن).", "Creates a process (possibly SUSPENDED for injection)."), "exec.native");
N("OpenProcess", Severity.Medium, INJECT, "Opens another process", Lang.L("يفتح برنامج ثاني للتعامل مع ذاكرته.", "Opens another program to work with its memory."), "proc.open");
N("LoadLibrary|LoadLibraryEx", Severity.Medium, DYN, "LoadLibrary", Lang.L("يحمّل DLL نيتف وقت التشغيل.", "Loads a native DLL at runtime."), "native.load");
N("GetProcAddress", Severity.Medium, DYN,
    "GetProcAddress", Lang.L("يجيب عنوان دالة بالاسم، لإخفاء الـ APIs المستخدمة.", "Gets a function address by name, to hide the APIs in use."), "native.resolve");

N("IsDebuggerPresent|CheckRemoteDebuggerPresent|NtQueryInformationProcess|OutputDebugString", Severity.Medium, EVADE,
    "Anti-debug API", Lang.L("يكشف الديبقر عشان يهرب من التحليل.", "Detects a debugger to escape analysis."), "anti.debug");
N("NtSetInformationProcess", Severity.Medium, EVADE, "Changes process information", Lang.L("يغير معلومات العملية عبر NTAPI.", "Changes process information through NTAPI."), "proc.setinfo");
// The two blue-screen rules share the tag bsod.critical but are separate objects with separate
// ids.
N("RtlSetProcessIsCritical", Severity.Critical, DESTROY,
    "Critical process (BSOD on kill)", Lang.L("يخلي البرنامج عملية حرجة، لو قفلته يطيح الجهاز شاشة زرقاء.", "Makes the program a critical process, killing it crashes the machine with a blue screen."), "bsod.critical");
N("NtRaiseHardError|ZwRaiseHardError", Severity.Critical, DESTROY, "Forces BSOD", Lang.L("يطيح الويندوز شاشة زرقاء متعمد.", "Deliberately crashes Windows with a blue screen."), "bsod.critical");
N("RtlAdjustPrivilege|AdjustTokenPrivileges", Severity.High, PRIV,
    "Adjusts privileges", Lang.L("يرفع صلاحيات العملية (Debug/Shutdown...).", "Raises the process privileges (Debug/Shutdown...)."), "priv.adjust");
N("URLDownloadToFile", Severity.High, NET, "URLDownloadToFile", Lang.L("يحمّل ملف من الإنترنت مباشرة.", "Downloads a file from the internet directly."), "net.download");
N("ShellExecute|ShellExecuteEx|WinExec", Severity.Medium, EXEC, "ShellExecute", Lang.L("يشغّل ملف/أمر.", "Runs a file/command."), "exec.process");
N("InternetOpen|InternetOpenUrl|InternetReadFile|HttpSendRequest", Severity.Medium, NET, "WinINet", Lang.L("اتصال إنترنت عبر WinINet.", "Internet connection through WinINet."), "net.http");
// steal.dpapi is also the tag of the managed Unprotect rule and the credential-store rule, so
// three rules of different severities share it.
N("CryptUnprotectData", Severity.Medium, STEAL, "DPAPI decrypt (native)", Lang.L("يفك تشفير باسوردات/كوكيز المتصفحات.", "Decrypts browser passwords/cookies."), "steal.dpapi");
N("RegSetValueEx|RegCreateKeyEx", Severity.Medium, PERSIST, "Native registry write", Lang.L("يكتب في الريجستري عبر API نيتف.", "Writes to the registry through a native API."), "reg.write");
N("SetFileAttributes", Severity.Medium, FS, "Hides files", Lang.L("يغير خصائص ملف (يخفيه).", "Changes file attributes (hides it)."), "fs.hide");
N("ShowWindow", Severity.Low, EVADE, "ShowWindow", Lang.L("يخفي/يظهر نوافذ (أحياناً يخفي نفسه).", "Hides/shows windows (sometimes hides itself)."), "ui.hide");
N("SystemParametersInfo", Severity.Low, DESTROY, "Changes system settings", Lang.L("يغير إعدادات النظام (مثل الخلفية، نمط رانسوموير).", "Changes system settings (e.g. the wallpaper, ransomware pattern)."), "sys.params");
N("ExitWindowsEx|InitiateSystemShutdown", Severity.Medium, DESTROY, "Shutdown/restart", Lang.L("يطفي أو يعيد تشغيل الجهاز.", "Shuts down or restarts the machine."), "sys.shutdown");
// This call is separate from SetWindowsHookEx, so 'SetWindowsHookA' maps to this Medium rule and
// 'SetWindowsHookExA' to the High one.
N("SetWindowsHook", Severity.Medium, SPY, "Window hook", Lang.L("Hook على النظام.", "System-wide hook."), "spy.keyhook");
// Lookups ignore case, so lower-case names match however an import spells them. 'getaddrinfo' plus
// 'W' equals 'GetAddrInfoW', so the loop stores that key twice with the same rule.
N("WSAStartup|socket|connect|WSAConnect|gethostbyname|getaddrinfo|GetAddrInfoW", Severity.Medium, NET,
    "Winsock networking", Lang.L("اتصال شبكة مباشر عبر Winsock, نمط RAT/Backdoor أو تسريب.", "Direct network connection through Winsock, RAT/backdoor or exfiltration pattern."), "net.socket");
// Send and receive are Low while connect is Medium, so an import list containing both groups adds
// 0.5 + 2 = 2.5 through Weight.
N("send|recv|WSASend|WSARecv|sendto|recvfrom", Severity.Low, NET, "Socket send/recv", Lang.L("يرسل/يستقبل بيانات عبر سوكيت.", "Sends/receives data over a socket."), "net.socket");
N("bind|listen|accept", Severity.Medium, NET,
    "Listening socket", Lang.L("يفتح بورت ويستقبل اتصالات، باب خلفي محتمل.", "Opens a port and accepts connections, possible backdoor."), "net.listen");
N("WinHttpOpen|WinHttpConnect|WinHttpOpenRequest|WinHttpSendRequest|WinHttpReadData", Severity.Medium, NET, "WinHTTP", Lang.L("اتصال HTTP عبر WinHTTP.", "HTTP connection through WinHTTP."), "net.http");
N("InternetConnect|HttpOpenRequest", Severity.Medium, NET, "WinINet request", Lang.L("طلب HTTP عبر WinINet.", "HTTP request through WinINet."), "net.http");
N("FtpPutFile|HttpSendRequestEx|InternetWriteFile", Severity.High, NET, "Uploads data", Lang.L("يرفع ملفات/بيانات لسيرفر.", "Uploads files/data to a server."), "net.upload");
N("StartService|OpenSCManager", Severity.Low, PERSIST, "Service control", Lang.L("يتعامل مع خدمات ويندوز.", "Works with Windows services."), "svc.control");
N("CreateService|ChangeServiceConfig", Severity.Medium, PERSIST,
    "Windows service", Lang.L("ينشئ أو يشغّل خدمة ويندوز، طريقة تثبيت قوية تشتغل مع النظام.", "Creates or starts a Windows service, a strong persistence method that starts with the system."), "persist.service");
N("NetUserAdd|NetLocalGroupAddMembers", Severity.High, PERSIST, "Creates user accounts", Lang.L("ينشئ حساب مستخدم أو يضيفه للأدمن.", "Creates a user account or adds it to administrators."), "persist.account");
N("CreateToolhelp32Snapshot|Process32First|Process32Next|EnumProcesses", Severity.Low, RECON,
    "Process enumeration", Lang.L("يمر على العمليات الشغالة (يدور على أنتي فايروس أو هدف للحقن).", "Walks running processes (looking for antivirus or an injection target)."), "recon.process");
N("OpenClipboard|GetClipboardData", Severity.Medium, SPY, "Reads clipboard", Lang.L("يقرأ الحافظة.", "Reads the clipboard."), "clip.read");
N("SetClipboardData", Severity.Medium, SPY, "Writes clipboard", Lang.L("يغير محتوى الحافظة، نمط Clipper.", "Changes clipboard content, Clipper pattern."), "clip.write");
N("BitBlt|StretchBlt|PrintWindow", Severity.Low, SPY,
    "GDI blit", Lang.L("نسخ صورة من الشاشة/نافذة (شائع في الواجهات، ويستخدم لتصوير الشاشة).", "Copies an image of the screen/a window (common in UIs, also used for screenshots)."), "gdi.blit");
N("CryptEncrypt|BCryptEncrypt", Severity.Medium, CRYPTO, "Encrypts data", Lang.L("يشفّر بيانات (مع المرور على الملفات = رانسوموير محتمل).", "Encrypts data (with file walking = possible ransomware)."), "crypto.encrypt");
N("CryptDecrypt|BCryptDecrypt", Severity.Medium, CRYPTO, "Decrypts data", Lang.L("يفك تشفير بيانات، غالباً بايلود أو إعدادات مخفية.", "Decrypts data, usually a payload or hidden configuration."), "crypto.decrypt");
N("CryptAcquireContext|BCryptOpenAlgorithmProvider|CryptImportKey|BCryptGenerateSymmetricKey", Severity.Low, CRYPTO, "Crypto provider", Lang.L("يستخدم مكتبة التشفير.", "Uses the crypto library."), "crypto.aes");
N("FindFirstFile|FindFirstFileEx|FindNextFile", Severity.Low, FS, "Enumerates files", Lang.L("يمر على الملفات.", "Walks files."), "fs.enum");
N("DeleteFile", Severity.Low, FS, "Deletes files", Lang.L("يحذف ملفات.", "Deletes files."), "fs.delete");
N("MoveFileEx", Severity.Low, FS,
    "Moves/renames files", Lang.L("ينقل ملفات (أحياناً يحذف نفسه بعد إعادة التشغيل).", "Moves files (sometimes deletes itself after reboot)."), "fs.copy");
N("CopyFile", Severity.Low, FS,
    "Copies files", Lang.L("ينسخ ملفات (أحياناً ينسخ نفسه لمكان مخفي).", "Copies files (sometimes copies itself to a hidden location)."), "fs.copy");
N("CreateMutex|OpenMutex", Severity.Low, RECON, "Mutex", Lang.L("ميوتكس (يمنع تشغيل نسختين، شائع في RATs).", "Mutex (prevents running twice, common in RATs)."), "sync.mutex");
N("IsWow64Process|GetSystemInfo|GlobalMemoryStatusEx|GetDiskFreeSpaceEx|GetNativeSystemInfo", Severity.Low, RECON,
    "System profiling", Lang.L("يجمع معلومات العتاد (تستخدم لكشف الأجهزة الوهمية).", "Collects hardware information (used to detect virtual machines)."), "recon.host");
N("GetUserName|GetComputerName|GetComputerNameEx", Severity.Low, RECON, "Host info", Lang.L("يجمع اسم المستخدم والجهاز.", "Collects user and machine name."), "recon.host");

// Advanced injection / stealth APIs
N("NtWriteVirtualMemory|ZwWriteVirtualMemory", Severity.Critical, INJECT,
    "Writes another process memory (NT)", Lang.L("كتابة بذاكرة عملية ثانية عبر NTAPI, حقن متخفي.", "Writes into another process's memory through NTAPI, stealthy injection."), "inject.write");
// The NT allocation variant is High, while VirtualAlloc is Medium, even though both carry the tag
// mem.alloc.
N("NtAllocateVirtualMemory|ZwAllocateVirtualMemory", Severity.High, INJECT,
    "Allocates memory (NT)", Lang.L("حجز ذاكرة عبر NTAPI مباشرة لتجاوز المراقبة.", "Allocates memory through NTAPI directly to bypass monitoring."), "mem.alloc");
N("NtMapViewOfSection|ZwMapViewOfSection|NtCreateSection|ZwCreateSection", Severity.High, INJECT,
    "Section mapping", Lang.L("تقنية حقن عبر Sections المشتركة.", "Injection technique through shared sections."), "inject.section");
N("LdrLoadDll|LdrGetProcedureAddress", Severity.High, DYN,
    "Low-level loader (ntdll)", Lang.L("تحميل مكتبات بالخفاء عبر ntdll.", "Loads libraries stealthily through ntdll."), "native.resolve");
N("RtlDecompressBuffer", Severity.Medium, CRYPTO, "Decompresses buffer", Lang.L("فك ضغط بيانات بالذاكرة، غالباً بايلود.", "Decompresses data in memory, usually a payload."), "decode.compress");
N("CredEnumerate|CredRead|LsaRetrievePrivateData|LsaEnumerateLogonSessions", Severity.Critical, STEAL,
    "Windows credential store", Lang.L("يقرأ الباسوردات المحفوظة في ويندوز.", "Reads passwords saved in Windows."), "steal.dpapi");
N("MiniDumpWriteDump", Severity.Medium, STEAL,
    "Process memory dump", Lang.L("يسوي Dump لعملية. شائع في تقارير الأعطال، ولو الهدف lsass فهو سرقة باسوردات.", "Dumps a process. Common in crash reporters, and password theft when the target is lsass."), "proc.dump");
N("CreateProcessWithToken|CreateProcessAsUser|ImpersonateLoggedOnUser|DuplicateTokenEx|SetThreadToken", Severity.High, PRIV,
    "Token manipulation", Lang.L("يسرق/يقلّد صلاحيات عملية ثانية.", "Steals/impersonates another process's privileges."), "priv.token");
N("SetFileTime", Severity.Medium, EVADE, "Timestomping", Lang.L("يغيّر تواريخ الملفات عشان يخفي آثاره.", "Changes file timestamps to hide its traces."), "evasion.timestomp");
N("EnumWindows|FindWindow|FindWindowEx", Severity.Low, RECON,
    "Window search", Lang.L("يدور على نوافذ (أحياناً نوافذ أدوات التحليل).", "Searches for windows (sometimes analysis tool windows)."), "recon.window");
N("system|_wsystem|_popen|_wpopen", Severity.Medium, EXEC, "C runtime shell", Lang.L("ينفذ أوامر عبر system()/popen.", "Runs commands through system()/popen."), "exec.shell");
N("AddVectoredExceptionHandler|SetUnhandledExceptionFilter", Severity.Low, EVADE,
    "Exception handler tricks", Lang.L("معالجات استثناءات (تستخدم أحياناً كـ Anti-debug أو Hooking).", "Exception handlers (sometimes used for anti-debug or hooking)."), "anti.veh");
// Info severity weighs 0, so these timing imports are listed but add nothing to a weighted score.
N("GetTickCount|GetTickCount64|QueryPerformanceCounter", Severity.Info, EVADE,
    "Timing", Lang.L("توقيت (ممكن لكشف الديبقر عبر فرق الوقت).", "Timing (may detect a debugger through time differences)."), "anti.timing");

// =================== Suspicious strings ===================
S("discord-webhook", @"discord(?:app)?\.com/api/webhooks/", Severity.High, STEAL,
    "Discord webhook", Lang.L("رابط ويبهوك ديسكورد داخل البرنامج. الستيلرات تستخدمه لإرسال البيانات، وبعض البرامج تستخدمه للإشعارات.", "Discord webhook URL inside the program. Stealers use it to send data out, and some programs use it for notifications."), "exfil.webhook");
// The second alternative matches a token shape without the host: 'bot', eight to ten digits, a
// colon, then thirty or more letters, digits, '_' or '-'. A shorter tail or fewer digits does not
// match.
S("telegram-bot", @"api\.telegram\.org/bot|bot\d{8,10}:[A-Za-z0-9_-]{30,}", Severity.High, STEAL,
    "Telegram bot API", Lang.L("بوت تليجرام (توكن أو رابط). يستخدم لإرسال البيانات لصاحب البوت.", "Telegram bot (token or URL). Used to send data to the bot owner."), "exfil.telegram");
// None of these host patterns are anchored, so each can match anywhere inside a longer string such
// as a full link.
S("paste-host", @"pastebin\.com/raw|paste\.ee/r|hastebin|rentry\.co|transfer\.sh|anonfiles|gofile\.io|cdn\.discordapp\.com/attachments|files\.catbox\.moe", Severity.Medium, NET,
    "Payload host URL", Lang.L("رابط لموقع استضافة نصوص أو ملفات مجهولة. يستخدم لتحميل بايلود أو أوامر متغيرة.", "URL of an anonymous text or file host. Used to download a payload or changing commands."), "net.payload");
S("raw-host", @"raw\.githubusercontent\.com|gist\.githubusercontent|mediafire\.com/file", Severity.Low, NET,
    "Raw file host URL", Lang.L("رابط ملف خام (GitHub وغيره). شائع في التحديثات.", "Raw file URL (GitHub and similar). Common in updaters."), "net.rawhost");
// Escaped dots match only a literal '.', and the optional '-free' lets one alternative cover two
// tunnel domain forms.
S("dyn-dns", @"\.ngrok(?:-free)?\.(?:io|app)|duckdns\.org|no-ip\.(?:com|org|biz|info)|ddns\.net|hopto\.org|portmap\.(?:io|host)|serveo\.net|playit\.gg|zapto\.org", Severity.High, NET,
    "Dynamic DNS / tunnel (C2)", Lang.L("دومين ديناميكي أو نفق. يستخدم كسيرفر تحكم (C2) في برامج التحكم عن بعد.", "Dynamic DNS domain or tunnel. Used as a command server (C2) by remote access tools."), "net.c2");

// In a verbatim string, '\\' reaches the regex as an escaped backslash, so this matches registry
// path text with single backslashes. The \b after Run or RunOnce stops 'RunServices' from
// matching.
S("run-key", @"\\CurrentVersion\\Run(?:Once)?\b|\\Winlogon\\(?:Shell|Userinit)", Severity.Medium, PERSIST,
    "Autorun registry key", Lang.L("مسار التشغيل التلقائي في الريجستري. البرنامج يقدر يشتغل مع الويندوز.", "Autorun registry path. The program can start with Windows."), "persist.registry");
S("startup-folder", @"\\Start Menu\\Programs\\Startup|shell:startup", Severity.Medium, PERSIST, "Startup folder", Lang.L("مسار مجلد بدء التشغيل.", "Startup folder path."), "persist.startup");
S("schtasks", @"schtasks(?:\.exe)?\s+/create|Register-ScheduledTask", Severity.Medium, PERSIST,
    "Scheduled task", Lang.L("ينشئ مهمة مجدولة عشان يرجع يشتغل.", "Creates a scheduled task so it starts again."), "persist.task");
// The bounded gap [^\n]{0,40} allows up to forty characters on the same line between the app name
// and 'leveldb'. The 'mfa.' alternative needs exactly 84 word or hyphen characters.
S("discord-token", @"discord(?:canary|ptb)?\\Local Storage|discord[^\n]{0,40}leveldb|dQw4w9WgXcQ:|mfa\.[\w-]{84}", Severity.Critical, STEAL,
    "Discord token theft", Lang.L("يدور على ملفات توكن ديسكورد. سرقة حساب.", "Looks for Discord token files. Account theft."), "steal.discord");
// \s+ between FROM and the table name lets SQL with any spacing or line breaks match.
S("browser-data", @"\\Login Data|\\Network\\Cookies|logins\.json|key4\.db|cookies\.sqlite|os_crypt|encrypted_key|password_value|FROM\s+logins|FROM\s+cookies", Severity.High, STEAL,
    "Browser credential files", Lang.L("يستهدف ملفات الباسوردات والكوكيز في المتصفحات.", "Targets browser password and cookie files."), "steal.browser");
S("browser-path", @"\\User Data\\|Local State|Mozilla\\Firefox\\Profiles|Opera Software|BraveSoftware", Severity.Low, FS, "Browser profile path", Lang.L("مسار بروفايل متصفح.", "Browser profile path."), "path.browser");
S("wallets", @"wallet\.dat|exodus\.wallet|\\Exodus\\|\\Electrum\\wallets|\\Atomic\\Local Storage|\\Ethereum\\keystore|nkbihfbeogaeaoehlefnkodbefgpgknn|\\Coinomi\\|\\Guarda\\|\\Jaxx\\", Severity.High, STEAL,
    "Crypto wallet files", Lang.L("يستهدف ملفات محافظ العملات الرقمية.", "Targets crypto wallet files."), "steal.wallet");
S("sessions", @"\\tdata\b|loginusers\.vdf|\\ssfn\d|recentservers\.xml|sitemanager\.xml", Severity.Medium, STEAL,
    "App session files", Lang.L("يستهدف ملفات جلسات برامج (تليجرام، ستيم، FileZilla).", "Targets application session files (Telegram, Steam, FileZilla)."), "steal.session");

// The gap of up to eighty characters on one line allows other arguments before the option. '-e',
// '-enc' or '-encodedcommand' needs at least sixteen Base64 characters after it, and '-w' or
// '-windowstyle' must be followed by 'hid'. For example, 'powershell -nop -w hidden' matches.
S("powershell", @"powershell(?:\.exe)?[^\n]{0,80}(?:-e(?:nc|ncodedcommand)?\s+[A-Za-z0-9+/=]{16,}|-w(?:indowstyle)?\s+hid|downloadstring|downloadfile|iex\s*\()", Severity.High, EXEC,
    "Suspicious PowerShell", Lang.L("أمر PowerShell مخفي أو مشفر. طريقة شائعة لتشغيل كود بدون ما يبان.", "Hidden or encoded PowerShell command. A common way to run code out of sight."), "exec.shell");
// Whitespace is required after /c or /k, so 'cmd /c' at the very end of a string does not match,
// while 'cmd/c dir' does.
S("cmd", @"cmd(?:\.exe)?\s*/[ck]\s", Severity.Low, EXEC, "cmd /c command", Lang.L("يشغّل أوامر CMD.", "Runs CMD commands."), "exec.shell");
S("defender", @"Add-MpPreference|Set-MpPreference|DisableRealtimeMonitoring|DisableAntiSpyware|Windows Defender\\Exclusions", Severity.Critical, EVADE,
    "Disables Windows Defender", Lang.L("يعطل ديفندر أو يضيف استثناء لنفسه.", "Disables Defender or adds an exclusion for itself."), "evasion.av");
// bcdedit[^\n]* allows any amount of text on the same line before 'recoveryenabled no'.
S("shadow", @"vssadmin(?:\.exe)?\s+delete|wbadmin\s+delete|shadowcopy\s+delete|bcdedit[^\n]*recoveryenabled\s+no|wmic\s+shadowcopy", Severity.Critical, DESTROY,
    "Deletes backups", Lang.L("يحذف نسخ الاسترجاع. هذا اللي يسويه الرانسوموير قبل التشفير.", "Deletes restore points. This is what ransomware does before encrypting."), "ransom.destroy");
S("selfdelete", @"(?:ping\s+(?:127\.0\.0\.1|localhost)|timeout\s+/t|choice\s+/c\s+y)[^\n]{0,60}(?:del\s|erase\s)", Severity.Medium, EVADE,
    "Self-delete command", Lang.L("يحذف نفسه بعد التشغيل.", "Deletes itself after running."), "evasion.selfdelete");
S("vm-detect", @"vboxservice|vboxtray|vmtoolsd|SbieDll|sandboxie|cuckoo|wine_get_unix_file_name|ANY\.RUN", Severity.Medium, EVADE,
    "VM / sandbox detection", Lang.L("يكشف إذا شغال في جهاز وهمي أو ساندبوكس.", "Detects whether it runs in a virtual machine or sandbox."), "evasion.vm");
// Both 'processhacker' and 'process hacker' are listed because the pattern has no optional space
// between the words.
S("tools", @"dnspy|ilspy|de4dot|wireshark|processhacker|process hacker|x64dbg|x32dbg|ollydbg|ida64|httpdebugger|megadumper|extremedumper", Severity.Medium, EVADE,
    "Analysis tool names", Lang.L("فيه أسماء أدوات تحليل. يدور عليها عشان يقفلها أو يقفل نفسه.", "Contains analysis tool names. It looks for them to close them or to exit."), "evasion.tools");
S("wmi-recon", @"Win32_ComputerSystem|Win32_BIOS|Win32_VideoController|Win32_Processor|Win32_DiskDrive|AntiVirusProduct|Win32_OperatingSystem", Severity.Low, RECON,
    "WMI query", Lang.L("يجمع معلومات الجهاز عبر WMI.", "Collects machine information through WMI."), "recon.wmi");
S("uac", @"ms-settings\\shell\\open\\command|\\mscfile\\shell\\open\\command|fodhelper\.exe|computerdefaults\.exe|sdclt\.exe|cmstp\.exe", Severity.High, PRIV, "UAC bypass", Lang.L("تقنية تخطي UAC. ياخذ صلاحيات أدمن بدون ما يطلبك.", "UAC bypass technique. Gets administrator rights without asking you."), "privesc.uac");
S("firewall", @"netsh\s+(?:advfirewall|firewall)", Severity.Medium, EVADE, "Firewall change", Lang.L("يعدل الجدار الناري (يفتح بورت أو يعطله).", "Changes the firewall (opens a port or disables it)."), "evasion.firewall");
S("ipapi", @"ip-api\.com|ipinfo\.io|api\.ipify\.org|icanhazip|checkip\.amazonaws|wtfismyip|geolocation-db", Severity.Low, RECON,
    "IP lookup service", Lang.L("يجيب الـ IP الخارجي أو الموقع.", "Looks up the external IP or location."), "recon.ip");
// Anchored to the whole string. The first form is 'bc1' plus 25 to 59 letters or digits. The
// second starts with 1 or 3, then 25 to 34 characters from the class, and its lookahead requires
// at least three digits after that first character, e.g. a 34-character string with no further
// digits fails.
S("btc", @"^(?:bc1[a-z0-9]{25,59}|[13](?=(?:[^\d]*\d){3})[a-km-zA-HJ-NP-Z1-9]{25,34})$", Severity.Medium, STEAL, "Bitcoin address", Lang.L("عنوان محفظة بيتكوين ثابت في الكود.", "Hard-coded Bitcoin wallet address."), "steal.clipper");
// Anchored: '0x' plus exactly forty hex digits, 42 characters in all. Because S ignores case, '0X'
// is accepted too.
S("eth", @"^0x[a-fA-F0-9]{40}$", Severity.Medium, STEAL, "Ethereum address", Lang.L("عنوان محفظة إيثيريوم ثابت في الكود.", "Hard-coded Ethereum wallet address."), "steal.clipper");
// Matches only the exact string 'runas', in any letter case.
S("runas", @"^runas$", Severity.Low, PRIV, "Requests elevation (runas)", Lang.L("يطلب تشغيل كأدمن.", "Requests to run as administrator."), "priv.runas");
// The \b boundaries apply only to the name group, so a family name inside a longer word does not
// match. The three mutex prefixes sit outside the group and match anywhere, and \s? allows at most
// one whitespace inside two-word names.
S("mutex-rat", @"AsyncMutex_|DcRatMutex|QuasarMutex|\b(?:njRAT|XWorm|Remcos|NanoCore|BitRAT|AsyncRAT|VenomRAT|Quasar\s?RAT|RedLine\s?Stealer|Raccoon\s?Stealer|Vidar\s?Stealer|AgentTesla|LummaC2|StormKitty|Umbral\s?Stealer|Blank\s?Grabber|Stealerium)\b", Severity.Critical, PAYLOAD,
    "Known malware family marker", Lang.L("اسم أو ميوتكس لعائلة برامج خبيثة معروفة.", "Name or mutex of a known malware family."), "family.known");
// Ransom-note phrases are unanchored; the optional underscore lets 'README_DECRYPT' and
// 'READMEDECRYPT' both match.
S("crypto-keyword", @"your files (?:have been|are) encrypted|README_?DECRYPT|HOW_TO_DECRYPT|DECRYPT_INSTRUCTIONS", Severity.Critical, DESTROY, "Ransom note text", Lang.L("نص فدية.", "Ransom note text."), "ransom.note");
        }

        /// <summary>
        /// Matches the whole name against aliases and their A/W forms, ignoring case. For example,
        /// 'virtualallocexw' returns the VirtualAlloc rule, while ' VirtualAlloc' with a space or
        /// 'VirtualAllocExNuma' returns null.
        /// </summary>
        public static NativeRule MatchNative(string fn) {
            // Dictionary.TryGetValue throws on a null key, so this guard lets callers pass a
            // missing name and get null back.
            if (string.IsNullOrEmpty(fn)) return null;
            NativeRule r;
            return NativeByName.TryGetValue(fn, out r) ? r : null;
        }

        /// <summary>
        /// Weights grow steeply: Low 0.5, Medium 2, High 6, Critical 16, and Info or any other
        /// value 0. For example, two Medium findings and one High sum to 2 + 2 + 6 = 10, still
        /// below a single Critical finding at 16.
        /// </summary>
        public static double Weight(Severity s) {
            switch (s) { case Severity.Critical: return 16; case Severity.High: return 6; case Severity.Medium: return 2; case Severity.Low: return 0.5; default: return 0; }
        }
    }
}

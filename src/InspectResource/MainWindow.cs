/*
 * Drives a single-window WPF inspector: opening or dropping a file runs LoadFile, which reads the
 * bytes, version/signature facts, the parsed PE image and an analysis session on background
 * threads. It then hands the report to RenderReport, which rebuilds every tab. The last scan's
 * state lives in the private fields, and the save, extract, icon and link handlers all read those
 * fields. Resource rows carry their PeResource or ResourceEntry in Tag, so a click selects that
 * object for preview and saving. Buttons stay disabled until a scan succeeds, and each new load
 * resets the selection and preview.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InspectSpy.Core;
using InspectSpy.Core.Native;
using Microsoft.Win32;

namespace InspectResource;

public partial class MainWindow : Window
{
    /// <summary>
    /// Analysis session for the current file; the previous one is disposed before a new load
    /// starts, and the report drives every tab.
    /// </summary>
    private AssemblySession? session;
    /// <summary>
    /// Path of the file being shown; set as soon as a load starts, before scanning succeeds, and
    /// used to name default output files.
    /// </summary>
    private string? currentPath;
    /// <summary>
    /// Set for the duration of LoadFile so a second open or drop while a scan runs is ignored
    /// rather than queued.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Version, publisher, signature and icon data; null-checked everywhere because rows that
    /// depend on it are simply omitted when it is missing.
    /// </summary>
    private FileFacts? facts;
    /// <summary>
    /// Parsed PE image, or null when parsing threw; a null image makes the resource, icon and
    /// extract views behave as if there were no native resources.
    /// </summary>
    private PeImage? peImage;
    /// <summary>
    /// The file's bytes as read at scan time; Save copy writes these, so the copy reflects the file
    /// as it was when scanned.
    /// </summary>
    private byte[]? fileBytes;
    /// <summary>
    /// Current native resource selection; SelectResource keeps at most one of this and managedSel
    /// non-null, and LoadFile clears both.
    /// </summary>
    private PeResource? selectedRes;
    private ResourceEntry? managedSel;

    // ---- helpers ------------------------------------------------------
    private static PeImage? SafeParse(byte[] b)
    {
        // Any parse exception becomes null so non-PE or damaged input still gets the rest of the
        // report.
        try { return PeImage.Parse(b); } catch { return null; }
    }

    /// <summary>
    /// Sets the fixed texts, then defers a file passed in App.PendingFile until Loaded, when the
    /// window and its named controls are ready.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        ApplyStaticText();
        Loaded += (_, _) =>
        {
            // Fire-and-forget; LoadFile catches its own exceptions and reports them in the empty
            // state.
            if (!string.IsNullOrEmpty(App.PendingFile))
                _ = LoadFile(App.PendingFile!);
        };
    }

    /// <summary>
    /// Theme lookups never throw: a missing key yields gray, the default UI font, or no style
    /// instead of an exception.
    /// </summary>
    private Brush Br(string k) => TryFindResource(k) as Brush ?? Brushes.Gray;
    private FontFamily Ff(string k) => TryFindResource(k) as FontFamily ?? new FontFamily("Segoe UI");
    private Style? St(string k) => TryFindResource(k) as Style;

    // ====================================================================
    // title bar
    // ====================================================================
    private void Min_Click(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    /// <summary>
    /// Toggles between maximized and normal, since the custom chrome has no system caption buttons.
    /// </summary>
    private void Max_Click(object s, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void Close_Click(object s, RoutedEventArgs e) => Close();

    /// <summary>
    /// At construction session is still null, so the placeholder header and ready status are set
    /// here too.
    /// </summary>
    private void ApplyStaticText()
    {
        FileSub.Text = "InspectResource — view / change / save the icon, resources and assembly";
        EmptyText.Text = "drop a file here";
        OpenBtn.Content = "Open…";
        if (session == null)
        {
            FileLine.Text = "drop an exe / dll here  ·  or press Open";
            StatusLeft.Text = "InspectResource  ·  ready";
        }
    }

    private void Open_Click(object s, RoutedEventArgs e)
    {
        // Filter lists executables, libraries and drivers first, with an all-files fallback for
        // other inputs.
        var dlg = new OpenFileDialog { Filter = Lang.L("برامج ومكتبات (*.exe;*.dll;*.sys)|*.exe;*.dll;*.sys|كل الملفات|*.*", "Programs & libraries (*.exe;*.dll;*.sys)|*.exe;*.dll;*.sys|All files|*.*") };
        if (dlg.ShowDialog() == true) _ = LoadFile(dlg.FileName);
    }

    private void Window_DragOver(object s, DragEventArgs e)
    {
        // Only file drops show the copy cursor; other drag data is refused.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }
    private void Window_Drop(object s, DragEventArgs e)
    {
        // Only the first dropped path is loaded, and only if it still exists as a file.
        if (e.Data.GetDataPresent(DataFormats.FileDrop) &&
            e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0
            && File.Exists(paths[0]))
            _ = LoadFile(paths[0]);
    }

    // ====================================================================
    // scan
    // ====================================================================
    private async Task LoadFile(string path)
    {
        // Re-entry guard: a load requested mid-scan is dropped, not queued.
        if (busy) return;
        busy = true;
        currentPath = path;
        // The old session is disposed before any new work, so nothing below may use it.
        session?.Dispose();
        session = null;

        FileLine.Text = path;
        EmptyText.Text = "scanning…";
        HeaderState.Text = "scanning…";
        StatusLeft.Text = "reading file…";
        // Every file action is disabled up front; RenderResources and RenderReport re-enable the
        // ones that apply to the new file.
        CopyBtn.IsEnabled = ScopeBtn.IsEnabled = VtBtn.IsEnabled = GoogleBtn.IsEnabled = ExtractBtn.IsEnabled = ExtractAllBtn.IsEnabled = SaveIconBtn.IsEnabled = ChangeIconBtn.IsEnabled = SaveResBtn.IsEnabled = SaveAsBtn.IsEnabled = false;
        PreviewImg.Visibility = PreviewText.Visibility = Visibility.Collapsed;
        PreviewHint.Visibility = Visibility.Visible;
        selectedRes = null;
        managedSel = null;

        // Created on the UI thread, so progress messages from the background load post back to the
        // status bar safely.
        var progress = new Progress<string>(m => StatusLeft.Text = m);
        try
        {
            // Each step runs on the thread pool, and each await resumes on the UI thread, so the
            // field and control updates between steps need no dispatching.
            var bytes = await Task.Run(() => File.ReadAllBytes(path));
            fileBytes = bytes;
            facts = await Task.Run(() => FileFacts.Read(path));
            // A failed parse gives null here instead of aborting the scan.
            peImage = await Task.Run(() => SafeParse(bytes));
            // The already-read bytes are passed alongside the path, so the session does not need a
            // second read for its own analysis.
            var sess = await Task.Run(() => AssemblySession.Load(path, bytes, progress, ReadMode.Auto));
            session = sess;
            RenderReport(sess);
            HeaderState.Text = Path.GetFileName(path);
        }
        catch (Exception ex)
        {
            MainTabs.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Visible;
            EmptyText.Text = ex.Message;
            HeaderState.Text = "";
            StatusLeft.Text = "scan failed";
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Fills every tab from the report and facts in a fixed order (identity, entropy, resources,
    /// map, icons, libraries, detection, status), and turns the tabs on in place of the empty
    /// state.
    /// </summary>
    private void RenderReport(AssemblySession sess)
    {
        var r = sess.Report;
        EmptyState.Visibility = Visibility.Collapsed;
        MainTabs.Visibility = Visibility.Visible;
        MainTabs.SelectedIndex = 0;
        CopyBtn.IsEnabled = GoogleBtn.IsEnabled = SaveAsBtn.IsEnabled = VtBtn.IsEnabled = true;
        // Enabled only when the companion viewer executable sits next to this program.
        ScopeBtn.IsEnabled = ScopeExists();
        ChangeIconBtn.IsEnabled = true;

        // ---- IDENTITY ---------------------------------------------------
        // the file's own icon — what you see in Explorer / Settings Security list
        IconImg.Source = facts?.Icon;
        AsmIconImg.Source = facts?.Icon;
        AsmName.Text = r.FileName;
        AsmSub.Text = TypeText(r) + "  ·  " + ArchText(r) + (facts != null && facts.Signed ? "  ·  signed" : "  ·  unsigned");
        // Headline falls back from product name to description to file name, skipping blank
        // values.
        ProductLine.Text = !string.IsNullOrWhiteSpace(facts?.Product) ? facts!.Product
            : !string.IsNullOrWhiteSpace(facts?.Description) ? facts!.Description
            : r.FileName;
        PublisherLine.Text = facts?.PublisherLine(false) ?? "";

        // AddRow appends after the current row count, so both children and row definitions must be
        // cleared before the rows are rebuilt.
        IdentityGrid.Children.Clear();
        IdentityGrid.RowDefinitions.Clear();
        AddRow(Lang.L("الملف", "file"), r.FileName);
        AddRow(Lang.L("الحجم", "size"), FormatSize(r.FileSize));
        AddRow(Lang.L("النوع", "type"), TypeText(r));
        AddRow(Lang.L("المعمارية", "arch"), ArchText(r));
        // Native files show compiler and import hash; managed files show framework, assembly
        // name/version and entry point instead.
        if (r.IsNative)
        {
            AddRow(Lang.L("اللغة/المترجم", "language"), string.IsNullOrEmpty(r.Compiler) ? Lang.L("غير معروف", "unknown") : r.Compiler);
            if (!string.IsNullOrEmpty(r.ImpHash))
                AddRow("imphash", r.ImpHash);
        }
        else
        {
            // Target framework when known, otherwise the metadata runtime version.
            AddRow(Lang.L("الإطار", "framework"), !string.IsNullOrEmpty(r.TargetFramework) ? r.TargetFramework : r.RuntimeVersion);
            if (!string.IsNullOrEmpty(r.AssemblyName))
                AddRow("assembly", r.AssemblyName + " " + r.AssemblyVersion);
            if (!string.IsNullOrEmpty(r.EntryPoint))
                AddRow("entry", r.EntryPoint);
        }
        if (facts != null)
        {
            if (!string.IsNullOrWhiteSpace(facts.Company)) AddRow(Lang.L("الناشر", "publisher"), facts.Company);
            if (!string.IsNullOrWhiteSpace(facts.Product)) AddRow(Lang.L("المنتج", "product"), facts.Product);
            if (!string.IsNullOrWhiteSpace(facts.Description)) AddRow(Lang.L("الوصف", "description"), facts.Description);
            if (!string.IsNullOrWhiteSpace(facts.FileVersion)) AddRow(Lang.L("الإصدار", "version"), facts.FileVersion);
            if (!string.IsNullOrWhiteSpace(facts.Copyright)) AddRow(Lang.L("الحقوق", "copyright"), facts.Copyright);
            // An unsigned file is shown in Medium colour and a signed one in Low colour, because
            // AddRow colours any value at Low or above.
            AddRow(Lang.L("التوقيع", "signature"), facts.Signed ? Lang.L("موقّع · ", "signed · ") + facts.Signer : Lang.L("غير موقّع", "unsigned"),
                facts.Signed ? Severity.Low : Severity.Medium);
        }
        if (!string.IsNullOrEmpty(r.Compiled))
            AddRow(Lang.L("التاريخ", "compiled"), r.Compiled);
        AddRow("md5", r.Md5);
        AddRow("sha256", r.Sha256);

        // entropy
        double ent = Shannon(SafeBytes(currentPath!));
        // Scales 0–8 bits per byte onto the 360px track, e.g. 6.0 → 0.75 × 360 = 270px; the 2px
        // minimum keeps an empty file's bar visible.
        double frac = Math.Clamp(ent / 8.0, 0, 1);
        EntropyFill.Width = Math.Max(2, frac * 360); // bar track ≈360px
        // 7.0 bits per byte or more is treated as high (packed or encrypted), which also triggers
        // the generic unpack card below.
        var hot = ent >= 7.0;
        EntropyFill.Background = hot ? Palette.ForSeverity(Severity.High) : Br("Accent");
        EntropyText.Text = $"{ent:0.00} / 8.00   " + (hot ? Lang.L("عالي — غالبًا مضغوط/مشفّر", "high — likely packed/encrypted") : Lang.L("طبيعي", "normal"));

        // ---- RESOURCES --------------------------------------------------
        RenderResources(r);

        // ---- MAP --------------------------------------------------------
        RenderMap(r);

        // ---- ICONS ------------------------------------------------------
        RenderIcons();

        // ---- DLLs -------------------------------------------------------
        RenderDlls(r);

        // ---- DETECT -----------------------------------------------------
        var layers = r.Protections ?? new List<ProtectionInfo>();
        // Headline is the first detected protection; with none it falls back to the compiler (or
        // "Native (C/C++)") for native files, or the target framework (or ".NET") for managed
        // ones.
        var head = layers.Count > 0 ? layers[0].Name
            : (r.IsNative ? (string.IsNullOrEmpty(r.Compiler) ? "Native (C/C++)" : r.Compiler)
                          : (!string.IsNullOrEmpty(r.TargetFramework) ? r.TargetFramework : ".NET"));
        DetectHead.Text = head;
        // With protections, the dot takes the worst protection severity; otherwise it uses the
        // report's own verdict severity.
        var verdictSev = layers.Count > 0 ? Max(layers) : r.VerdictSeverity;
        VerdictDot.Fill = Palette.ForSeverity(verdictSev);
        // The Arabic verdict is used only when Arabic is active and that text exists; otherwise
        // the default verdict.
        var v = Lang.Arabic && !string.IsNullOrEmpty(r.VerdictArabic) ? r.VerdictArabic : r.Verdict;
        DetectSub.Text = (string.IsNullOrEmpty(v) ? "" : v + "   ·   ") +
                         Lang.L($"درجة {r.Score}", $"score {r.Score}") +
                         (layers.Count > 1 ? Lang.L($"   ·   {layers.Count} طبقات حماية", $"   ·   {layers.Count} protection layers") : "");

        // unpacking guide
        UnpackPanel.Children.Clear();
        // One card per protection layer, each using its named guide and falling back to the
        // report-level guide when the name is unknown.
        if (layers.Count > 0)
        {
            UnpackCap.Text = Lang.L("الحماية  ·  كيف تفكّها", "PROTECTION  ·  HOW TO UNPACK");
            foreach (var p in layers)
                UnpackPanel.Children.Add(BuildCard(p.Name, p.Evidence, UnpackGuide.Lookup(p.Name) ?? UnpackGuide.ForReport(r)));
        }
        else
        {
            UnpackCap.Text = Lang.L("الحالة", "STATUS");
            // No named protection but high entropy on a native file still gets the generic guide;
            // everything else gets the "not protected" card.
            if (hot && r.IsNative)                                  // packed but unnamed → give the generic guide
                UnpackPanel.Children.Add(BuildCard(Lang.L("باكر native غير محدّد", "unknown native packer"), "", UnpackGuide.ForReport(r)));
            else
                UnpackPanel.Children.Add(CleanCard(r.IsNative));
        }

        StatusLeft.Text = Lang.L("تم الفحص", "done") + $"  ·  {sess.Elapsed.TotalSeconds:0.0}s";
        // Right status shows compiler or framework plus the first 16 characters of the SHA-256
        // when the hash is at least that long.
        StatusRight.Text = (r.IsNative ? r.Compiler : r.TargetFramework.Length > 0 ? r.TargetFramework : r.RuntimeVersion)
                           + (r.Sha256.Length >= 16 ? "   sha256 " + r.Sha256.Substring(0, 16) + "…" : "");
    }

    // ---- resources -----------------------------------------------------
    private void RenderResources(AnalysisReport r)
    {
        ResPanel.Children.Clear();
        var native = peImage?.Resources ?? new List<PeResource>();
        // Save icon needs a GROUP_ICON entry, because the saved .ico is built from the icon group.
        bool hasIcon = native.Exists(x => x.Type == "GROUP_ICON");
        SaveIconBtn.IsEnabled = hasIcon;
        // Extract is enabled when either the native or the managed list has entries.
        ExtractBtn.IsEnabled = ExtractAllBtn.IsEnabled = native.Count > 0 || (r.Resources != null && r.Resources.Count > 0);

        // ---- NATIVE resources (icons / manifest / version / images) ----
        if (native.Count == 0 && (r.Resources == null || r.Resources.Count == 0))
        {
            ResPanel.Children.Add(new TextBlock
            {
                Text = "no resources.",
                Foreground = Br("FgFaint"),
                FontFamily = Ff("MonoFont"),
                FontSize = 10.5,
            });
            return;
        }

        // Groups are sorted by type name and show their count, e.g. "ICON  (3)".
        foreach (var grp in native.GroupBy(x => x.Type).OrderBy(g => g.Key))
        {
            ResPanel.Children.Add(GroupHeader($"{grp.Key}  ({grp.Count()})"));
            // A language id of 0 is left off the row text; the size is shown via ByteText.
            foreach (var pr in grp)
                ResPanel.Children.Add(ResRow($"#{pr.Name}" + (pr.Lang != 0 ? $"  ·  lang {pr.Lang}" : ""),
                    ByteText(pr.Data.Length), null, pr));
        }

        // ---- .NET managed resources ----
        var managed = r.Resources ?? new List<ResourceEntry>();
        if (managed.Count > 0)
        {
            ResPanel.Children.Add(GroupHeader($"MANAGED  ({managed.Count})"));
            // A note adds a ⚠ to the size, and a severity of Low or above colours it.
            foreach (var re in managed)
                ResPanel.Children.Add(ResRow(re.Name, re.SizeText + (string.IsNullOrEmpty(re.Note) ? "" : "  ⚠"),
                    re.Severity >= Severity.Low ? Palette.ForSeverity(re.Severity) : null, re));
        }
    }

    private TextBlock GroupHeader(string t) => new()
    {
        Text = t,
        Foreground = Br("Silver"),
        FontFamily = Ff("MonoFont"),
        FontSize = 10,
        Margin = new Thickness(0, 10, 0, 4),
    };

    /// <summary>
    /// Builds one resource row: a trimmed name on the left and an auto-width meta column on the
    /// right, with the selected object kept in Tag.
    /// </summary>
    private Border ResRow(string name, string meta, Brush? metaBrush, object? tag)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var n = new TextBlock
        {
            Text = name,
            Foreground = Br("Fg"),
            FontFamily = Ff("MonoFont"),
            FontSize = 10.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var m = new TextBlock
        {
            Text = meta,
            Foreground = metaBrush ?? Br("FgFaint"),
            FontFamily = Ff("MonoFont"),
            FontSize = 10,
            Margin = new Thickness(8, 0, 0, 0),
        };
        Grid.SetColumn(m, 1);
        grid.Children.Add(n);
        grid.Children.Add(m);

        var row = new Border
        {
            Padding = new Thickness(6, 3, 6, 3),
            Margin = new Thickness(-6, 1, -6, 0),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Tag = tag,
            Child = grid,
        };
        row.MouseLeftButtonUp += (_, _) => SelectResource(row);
        row.MouseEnter += (_, _) => row.Background = Br("HoverBg");
        // On leave the hover colour is kept only if this row's object is the current selection,
        // compared by reference, so the selected row stays highlighted.
        row.MouseLeave += (_, _) => { if (!ReferenceEquals(row.Tag, selectedRes) && !ReferenceEquals(row.Tag, managedSel)) row.Background = Brushes.Transparent; };
        return row;
    }

    /// <summary>
    /// Clears the highlight on every Border in the panel (group headers are TextBlocks and are left
    /// alone), then highlights the clicked row and routes by Tag type.
    /// </summary>
    private void SelectResource(Border row)
    {
        foreach (var child in ResPanel.Children)
            if (child is Border b) b.Background = Brushes.Transparent;
        row.Background = Br("SelBg");

        if (row.Tag is PeResource pr)
        {
            selectedRes = pr;
            managedSel = null;
            SaveResBtn.IsEnabled = true;
            ShowPreview(pr);
        }
        else if (row.Tag is ResourceEntry re)
        {
            selectedRes = null;
            // Managed entries without data can be previewed but not saved.
            SaveResBtn.IsEnabled = re.Data != null;
            managedSel = re;
            ShowManagedPreview(re);
        }
    }

    /// <summary>
    /// Shows an image for icons, a size line for bitmaps, decoded text for
    /// manifest/HTML/version/string tables, and a size-only "(binary)" line for everything else.
    /// </summary>
    private void ShowPreview(PeResource pr)
    {
        PreviewHint.Visibility = Visibility.Collapsed;
        PreviewCap.Text = "PREVIEW · " + pr.Type + " #" + pr.Name;
        PreviewImg.Visibility = PreviewText.Visibility = Visibility.Collapsed;

        if (pr.Type == "ICON" || pr.Type == "GROUP_ICON")
        {
            // A GROUP_ICON preview builds a full .ico of that group from the resource list; a single
            // ICON is wrapped alone. If decoding fails, control falls through to the text cases.
            var img = IcoToImage(pr.Type == "GROUP_ICON" ? ResourceOps.BuildIco(peImage!.Resources, pr) : ResourceOps.SingleIcon(pr));
            if (img != null) { PreviewImg.Source = img; PreviewImg.Visibility = Visibility.Visible; return; }
        }
        // Bitmaps and type "3" get only a type and size line, not an image.
        if (pr.Type == "BITMAP" || pr.Type == "3")
        {
            PreviewText.Text = $"{pr.Type}  ·  {ByteText(pr.Data.Length)}";
            PreviewText.Visibility = Visibility.Visible;
            return;
        }
        string txt = pr.Type switch
        {
            "MANIFEST" or "HTML" => Encoding.UTF8.GetString(pr.Data),
            "VERSION" => VersionText(),
            "STRING" => DecodeUtf16(pr.Data),
            _ => $"{pr.Type}  ·  {ByteText(pr.Data.Length)}  ·  (binary)",
        };
        // Text longer than 4000 characters is cut there and marked with a trailing ellipsis line.
        PreviewText.Text = txt.Length > 4000 ? txt.Substring(0, 4000) + "\n…" : txt;
        PreviewText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Managed resources get only a kind, size and note summary; their bytes are never rendered.
    /// </summary>
    private void ShowManagedPreview(ResourceEntry re)
    {
        PreviewHint.Visibility = Visibility.Collapsed;
        PreviewCap.Text = "PREVIEW · " + re.Name;
        PreviewImg.Visibility = Visibility.Collapsed;
        PreviewText.Visibility = Visibility.Visible;
        PreviewText.Text = $"{re.Kind}  ·  {re.SizeText}" + (string.IsNullOrEmpty(re.Note) ? "" : $"\n{re.Note}");
    }

    /// <summary>
    /// Builds the VERSION preview from the facts, one line per non-blank field; with no facts the
    /// text is just "VERSION".
    /// </summary>
    private string VersionText()
    {
        if (facts == null) return "VERSION";
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(facts.Product)) sb.AppendLine("Product:    " + facts.Product);
        if (!string.IsNullOrWhiteSpace(facts.Company)) sb.AppendLine("Company:    " + facts.Company);
        if (!string.IsNullOrWhiteSpace(facts.FileVersion)) sb.AppendLine("Version:    " + facts.FileVersion);
        if (!string.IsNullOrWhiteSpace(facts.Description)) sb.AppendLine("Description:" + facts.Description);
        if (!string.IsNullOrWhiteSpace(facts.Copyright)) sb.AppendLine("Copyright:  " + facts.Copyright);
        return sb.ToString();
    }

    /// <summary>
    /// Decodes as UTF-16LE and keeps characters at or above 32 plus tab, LF and CR, so other
    /// control characters are removed from the preview.
    /// </summary>
    private static string DecodeUtf16(byte[] d)
    {
        try
        {
            var s = Encoding.Unicode.GetString(d);
            // strip control noise, keep printable
            return new string(Array.FindAll(s.ToCharArray(), c => c >= 32 || c == 10 || c == 13 || c == 9));
        }
        catch { return ""; }
    }

    /// <summary>Decodes an .ico's bytes into a frozen image; null when they can't be read.</summary>
    private static BitmapImage? IcoToImage(byte[]? ico)
    {
        if (ico == null) return null;
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.StreamSource = new MemoryStream(ico);
            // OnLoad decodes the whole stream during EndInit, so the MemoryStream is not read
            // again later; Freeze makes the image immutable and usable from any thread.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch { return null; }
    }

    /// <summary>
    /// Smaller size formatter for rows: 1023 → "1023 B", 2048 → "2.0 KB"; it never switches to MB.
    /// </summary>
    private static string ByteText(long b) => b < 1024 ? $"{b} B" : $"{b / 1024.0:0.0} KB";

    // ---- behaviour map -------------------------------------------------
    private sealed record Cap(string Name, string[] Keys);
    /// <summary>
    /// Keys must stay lowercase, because RenderMap lowercases the text it searches. One key may
    /// appear under several capabilities, e.g. "file encryption" lights both Ransom and Crypto.
    /// </summary>
    private static readonly Cap[] Caps = new[]
    {
        new Cap("Dropper / Downloader", new[] { "dropper", "downloader", "download + launch", "downloads and runs", "in-memory loader", "net.download" }),
        new Cap("Process Injection", new[] { "process injection", "process hollowing", "hidden injection", "shellcode", "runpe", "native code in memory" }),
        new Cap("Persistence", new[] { "persistence", "run key", "startup", "reg.write" }),
        new Cap("Keylogging", new[] { "keyboard monitoring", "keylogger", "spy.keyhook" }),
        new Cap("Info-Stealer", new[] { "info-stealer", "credential access", "sensitive data", "steal.", "dpapi" }),
        new Cap("Clipboard Hijack", new[] { "crypto clipper", "clip.read", "clip.write", "steal.clipper", "clipboard" }),
        new Cap("Screen / Webcam", new[] { "screen capture", "webcam" }),
        new Cap("Ransom / Destructive", new[] { "file encryption", "ransom", "system sabotage", "destructive", "delete restore" }),
        new Cap("Anti-Analysis", new[] { "anti-analysis", "defense tampering", "obfuscated + capable", "anti-debug", "anti-vm" }),
        new Cap("Network / C2", new[] { "remote access", "rat", "backdoor", "net.http", "net.socket", "net.upload" }),
        new Cap("Recon / Fingerprint", new[] { "fingerprint", "recon.", "system fingerprint" }),
        new Cap("Shell / Exec", new[] { "exec.shell", "exec.process", "system.diagnostics.process" }),
        new Cap("Reflection / Loader", new[] { "reflect.invoke", "reflect.emit", "in-memory loader", "load.bytes" }),
        new Cap("Crypto", new[] { "crypto.aes", "file encryption", "crypto obfuscator" }),
        new Cap("Packed / Embedded", new[] { "packed", "embedded payload", "obfuscated" }),
    };

    /// <summary>
    /// Builds a searchable text per behavior chain (title + description) and per finding (category
    /// + tag + title), then tests each capability's keys against them as substrings.
    /// </summary>
    private void RenderMap(AnalysisReport r)
    {
        MapPanel.Children.Clear();
        var found = new List<(string Key, Severity Sev, string Why)>();
        foreach (var b in r.Behaviors ?? new List<BehaviorChain>())
            found.Add(((b.Title + " " + b.Description).ToLowerInvariant(), b.Severity, b.Title));
        foreach (var f in r.Findings ?? new List<Finding>())
            found.Add(((f.Category + " " + f.Tag + " " + f.Title).ToLowerInvariant(), f.Severity, f.Title));

        int active = 0;
        foreach (var cap in Caps)
        {
            // A capability is on when any entry contains any of its keys; matching is by
            // substring, not whole words.
            var hits = found.Where(h => Array.Exists(cap.Keys, k => h.Key.Contains(k))).ToList();
            bool on = hits.Count > 0;
            if (on) active++;
            Severity sev = Severity.Info;
            string why = "not detected";
            if (on)
            {
                // Card severity is the worst matching severity, starting from Info; the reason
                // shown is the title of the first match in list order, behaviors before findings.
                foreach (var h in hits) if (h.Sev > sev) sev = h.Sev;
                why = hits[0].Why;
            }
            MapPanel.Children.Add(MapCard(cap.Name, on, sev, why));
        }
        var verdict = Lang.Arabic && !string.IsNullOrEmpty(r.VerdictArabic) ? r.VerdictArabic : r.Verdict;
        // e.g. "3 of 15 capabilities detected"; with none, a caution is added that packing can
        // hide behaviour.
        MapLead.Text = $"{active} of {Caps.Length} capabilities detected"
                       + (string.IsNullOrEmpty(verdict) ? "" : $"   ·   verdict: {verdict} (score {r.Score})")
                       + (active == 0 ? "   ·   nothing dangerous stood out — but a packed file can hide its real behaviour." : "");
    }

    /// <summary>
    /// Renders a capability card: inactive cards are dimmed to 55% opacity with a neutral dot and
    /// border, active ones take the severity colour.
    /// </summary>
    private Border MapCard(string name, bool active, Severity sev, string why)
    {
        var dot = new System.Windows.Shapes.Ellipse
        {
            Width = 9,
            Height = 9,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 9, 0),
            Fill = active ? Palette.ForSeverity(sev) : Br("Line2"),
        };
        var title = new TextBlock
        {
            Text = name,
            Foreground = active ? Br("Fg") : Br("FgFaint"),
            FontFamily = Ff("UiFont"),
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Top,
        };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Children = { dot, title } };
        var sub = new TextBlock
        {
            Text = active ? why : "not detected",
            Foreground = active ? Br("FgDim") : Br("Line2"),
            FontFamily = Ff("MonoFont"),
            FontSize = 10,
            Margin = new Thickness(18, 4, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var sp = new StackPanel { Children = { head, sub } };
        return new Border
        {
            Width = 232,
            Background = active ? Br("Bg2") : Brushes.Transparent,
            BorderBrush = active ? Palette.ForSeverity(sev) : Br("Line"),
            BorderThickness = new Thickness(1),
            Opacity = active ? 1 : 0.55,
            Padding = new Thickness(14, 11, 12, 12),
            Margin = new Thickness(0, 0, 10, 10),
            Child = sp,
        };
    }

    // ---- icons ---------------------------------------------------------
    private void RenderIcons()
    {
        IconsPanel.Children.Clear();
        var native = peImage?.Resources ?? new List<PeResource>();
        var singles = native.FindAll(x => x.Type == "ICON");
        // Only single ICON entries are checked here, so a file with a group but no ICON entries
        // gets the "no icon" message.
        if (singles.Count == 0)
        {
            IconsPanel.Children.Add(new TextBlock
            {
                Text = "this file has no icon resources.",
                Foreground = Br("FgFaint"),
                FontFamily = Ff("MonoFont"),
                FontSize = 11,
            });
            return;
        }
        var main = IcoToImage(ResourceOps.BuildIco(native));
        if (main != null)
            IconsPanel.Children.Add(IconTile(main, "MAIN", 96));
        foreach (var si in singles)
        {
            var img = IcoToImage(ResourceOps.SingleIcon(si));
            if (img != null)
                IconsPanel.Children.Add(IconTile(img, $"#{si.Name} · {ByteText(si.Data.Length)}", 64));
        }
    }

    private Border IconTile(ImageSource img, string label, double size)
    {
        var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        var im = new Image
        {
            Source = img,
            Width = size,
            Height = size,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        RenderOptions.SetBitmapScalingMode(im, BitmapScalingMode.NearestNeighbor); // pixel art stays crisp
        sp.Children.Add(im);
        sp.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = Br("FgDim"),
            FontFamily = Ff("MonoFont"),
            FontSize = 9.5,
            Margin = new Thickness(0, 7, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        return new Border
        {
            Background = Br("Bg2"),
            BorderBrush = Br("Line"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 10, 10),
            Child = sp,
        };
    }

    // ---- dlls ----------------------------------------------------------
    private void RenderDlls(AnalysisReport r)
    {
        DllsPanel.Children.Clear();
        var imports = r.Imports ?? new List<ImportEntry>();
        // Libraries are ordered by their worst import severity, highest first, then by name, so
        // risky libraries come to the top.
        var dlls = imports.GroupBy(i => string.IsNullOrEmpty(i.Dll) ? "(managed)" : i.Dll, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Max(i => i.Severity)).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();
        DllsLead.Text = $"{dlls.Count} libraries   ·   {imports.Count} imported APIs"
                        + (imports.Exists(i => i.Severity >= Severity.Medium) ? "   ·   ⚠ some are commonly abused (highlighted)" : "");
        if (dlls.Count == 0)
        {
            DllsPanel.Children.Add(new TextBlock
            {
                Text = "no imports found.",
                Foreground = Br("FgFaint"),
                FontFamily = Ff("MonoFont"),
                FontSize = 11,
            });
            return;
        }
        foreach (var g in dlls)
        {
            var worst = g.Max(i => i.Severity);
            var head = new TextBlock { FontFamily = Ff("MonoFont"), FontSize = 12, Margin = new Thickness(0, 12, 0, 5) };
            head.Inlines.Add(new Run(g.Key) { Foreground = worst >= Severity.Medium ? Palette.ForSeverity(worst) : Br("Silver") });
            head.Inlines.Add(new Run($"   ({g.Count()})") { Foreground = Br("FgFaint") });
            DllsPanel.Children.Add(head);
            var wrap = new WrapPanel();
            // At most 120 chips per library, highest severity first, so a huge import list stays
            // renderable.
            foreach (var im in g.OrderByDescending(i => i.Severity).Take(120))
            {
                // The chip shows the function name, or the note when the function name is empty.
                string txt = string.IsNullOrEmpty(im.Function) ? im.Note : im.Function;
                var chip = new Border
                {
                    Background = Br("Bg2"),
                    BorderBrush = im.Severity >= Severity.Medium ? Palette.ForSeverity(im.Severity) : Br("Line"),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(8, 3, 8, 3),
                    Margin = new Thickness(0, 0, 6, 6),
                    Child = new TextBlock
                    {
                        Text = txt,
                        Foreground = im.Severity >= Severity.Low ? Palette.ForSeverity(im.Severity) : Br("FgDim"),
                        FontFamily = Ff("MonoFont"),
                        FontSize = 10.5,
                    },
                };
                if (!string.IsNullOrEmpty(im.Note) && im.Severity >= Severity.Low) chip.ToolTip = im.Note;
                wrap.Children.Add(chip);
            }
            DllsPanel.Children.Add(wrap);
        }
    }

    // ---- save / extract ------------------------------------------------
    private void Extract_Click(object s, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "choose extract folder" };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;
        var dir = Path.Combine(dlg.FolderName, Path.GetFileNameWithoutExtension(currentPath!) + "_resources");
        try
        {
            Directory.CreateDirectory(dir);
            int n = 0;
            foreach (var pr in peImage?.Resources ?? new List<PeResource>())
            {
                // Native files are named type_name.bin after sanitising, e.g. "ICON_1.bin", with
                // _language added when several share type and name; an existing file of the same
                // name is overwritten.
                var nm = SafeName(pr.Type + "_" + pr.Name + (peImage!.Resources.Count(x => x.Type == pr.Type && x.Name == pr.Name) > 1 ? "_" + pr.Lang : "")) + ".bin";
                File.WriteAllBytes(Path.Combine(dir, nm), pr.Data);
                n++;
            }
            foreach (var re in session?.Report?.Resources ?? new List<ResourceEntry>())
            {
                // Managed entries without bytes are skipped and not counted.
                if (re.Data == null) continue;
                File.WriteAllBytes(Path.Combine(dir, SafeName(re.Name)), re.Data);
                n++;
            }
            StatusLeft.Text = $"extracted {n} resources";
            Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
        }
        catch (Exception ex) { StatusLeft.Text = ex.Message; }
    }
    /// <summary>
    /// Replaces each run of invalid filename characters with "_", e.g. "a:b" → "a_b"; an empty
    /// input becomes "res".
    /// </summary>
    private static string SafeName(string s)
    {
        var name = string.Join("_", s.Split(Path.GetInvalidFileNameChars()));
        return name.Length != 0 ? name : "res";
    }

    private void SaveIcon_Click(object s, RoutedEventArgs e)
    {
        // The .ico is built before the dialog opens, so a file without an icon group gets a status
        // message and no dialog.
        var ico = ResourceOps.BuildIco(peImage?.Resources ?? new List<PeResource>());
        if (ico == null) { StatusLeft.Text = "no icon resource found"; return; }
        var dlg = new SaveFileDialog
        {
            Filter = "Icon (*.ico)|*.ico",
            FileName = Path.GetFileNameWithoutExtension(currentPath!) + ".ico",
        };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;
        try { File.WriteAllBytes(dlg.FileName, ico); StatusLeft.Text = "icon saved · " + Path.GetFileName(dlg.FileName); }
        catch (Exception ex) { StatusLeft.Text = ex.Message; }
    }

    /// <summary>
    /// Picks a replacement .ico and an output path, injects the icon, re-parses the written file
    /// and reports whether it now has an icon group.
    /// </summary>
    private void ChangeIcon_Click(object s, RoutedEventArgs e)
    {
        var pick = new OpenFileDialog { Filter = "Icon (*.ico)|*.ico", Title = "pick the new icon" };
        if (!pick.ShowDialog().GetValueOrDefault()) return;
        var save = new SaveFileDialog
        {
            Filter = "Program (*.exe;*.dll)|*.exe;*.dll|All files|*.*",
            FileName = Path.GetFileNameWithoutExtension(currentPath!) + "_newicon" + Path.GetExtension(currentPath)
        };
        if (!save.ShowDialog().GetValueOrDefault()) return;
        try
        {
            // Source path, icon file and destination are passed separately, together with the
            // already parsed resources when available.
            ResourceOps.InjectIcon(currentPath!, pick.FileName, save.FileName, peImage?.Resources);
            var check = SafeParse(File.ReadAllBytes(save.FileName));
            bool ok = check != null && check.Resources.Exists(x => x.Type == "GROUP_ICON");
            StatusLeft.Text = ok ? "icon changed · " + Path.GetFileName(save.FileName) : "written, but could not verify icon group";
            // Explorer opens with the output file selected, even when the icon-group check failed.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + save.FileName + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) { StatusLeft.Text = "change icon failed · " + ex.Message; }
    }

    /// <summary>
    /// Saves the selected native or managed resource, rebuilding icon data as a proper .ico first.
    /// </summary>
    private void SaveRes_Click(object s, RoutedEventArgs e)
    {
        var bytes = selectedRes?.Data ?? managedSel?.Data;
        var baseName = selectedRes != null ? selectedRes.Type + "_" + selectedRes.Name : managedSel?.Name ?? "resource";
        if (bytes == null) { StatusLeft.Text = "no resource selected"; return; }

        // A managed selection leaves selectedRes null, so the switch falls to ".bin".
        string ext = selectedRes?.Type switch
        {
            "ICON" or "GROUP_ICON" => ".ico",
            "MANIFEST" => ".xml",
            "BITMAP" => ".bmp",
            "HTML" => ".html",
            _ => ".bin",
        };
        if (selectedRes?.Type == "ICON" || selectedRes?.Type == "GROUP_ICON")
        {
            // Raw ICON/GROUP_ICON bytes are replaced by a full .ico: the selected group via BuildIco,
            // or one icon via SingleIcon.
            bytes = selectedRes.Type == "GROUP_ICON" ? ResourceOps.BuildIco(peImage!.Resources, selectedRes) : ResourceOps.SingleIcon(selectedRes);
        }
        var dlg = new SaveFileDialog { FileName = SafeName(baseName) + ext };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;
        try { File.WriteAllBytes(dlg.FileName, bytes); StatusLeft.Text = "saved · " + Path.GetFileName(dlg.FileName); }
        catch (Exception ex) { StatusLeft.Text = ex.Message; }
    }

    private void SaveAs_Click(object s, RoutedEventArgs e)
    {
        // Disabled until a scan has read the file; the guard covers the case where no bytes are
        // held.
        if (fileBytes == null) return;
        var dlg = new SaveFileDialog
        {
            Filter = "Program (*.exe;*.dll)|*.exe;*.dll|All files|*.*",
            FileName = Path.GetFileNameWithoutExtension(currentPath!) + "_copy" + Path.GetExtension(currentPath),
        };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;
        try { File.WriteAllBytes(dlg.FileName, fileBytes); StatusLeft.Text = "saved · " + Path.GetFileName(dlg.FileName); }
        catch (Exception ex) { StatusLeft.Text = ex.Message; }
    }

    private void About_Click(object s, RoutedEventArgs e) =>
        new AboutWindow { Owner = this }.ShowDialog();

    private void Vt_Click(object s, RoutedEventArgs e)
    {
        // Needs a SHA-256 from the current report; nothing happens without one.
        var sha = session?.Report?.Sha256;
        if (!string.IsNullOrEmpty(sha)) OpenUrl(VirusTotal.ReportUrl(sha));
    }

    private void Google_Click(object s, RoutedEventArgs e)
    {
        var r = session?.Report;
        if (r == null) return;
        // Searches by SHA-256, falling back to MD5 when the SHA-256 is blank; the hash is
        // URL-escaped.
        string q = !string.IsNullOrWhiteSpace(r.Sha256) ? r.Sha256 : r.Md5;
        OpenUrl("https://www.google.com/search?q=" + Uri.EscapeDataString(q));
    }

    private static void OpenUrl(string url)
    {
        // Shell execution opens the URL in the default browser; launch failures are ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    // ---- card builders -------------------------------------------------
    private Border BuildCard(string title, string evidence, UnpackGuide.Entry? g)
    {
        var sp = new StackPanel();
        sp.Children.Add(Line(title, Br("Fg"), 14.5, Ff("UiFont")));
        if (g != null)
        {
            sp.Children.Add(Kv(Lang.L("النوع", "kind"), g.Kind + "  ·  " + g.Target));
            sp.Children.Add(Kv(Lang.L("التقنية/التشفير", "technique"), g.Tech));
            sp.Children.Add(Kv(Lang.L("الصعوبة", "difficulty"), g.HardnessText));
            sp.Children.Add(Kv(Lang.L("الأداة", "tool"), g.Tool));
            sp.Children.Add(new TextBlock
            {
                Text = "↳ " + g.How,
                Foreground = Br("Accent"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
            });
            // Links are looked up by the guide's own name, which may differ from the detected
            // protection name when the report-level fallback guide was used.
            var lk = UnpackGuide.LinksFor(g.Name);
            if (lk != null)
            {
                if (!string.IsNullOrEmpty(lk.Source))
                    sp.Children.Add(LinkLine("source / download:", lk.Source, lk.Source));
                if (!string.IsNullOrEmpty(lk.ToolUrl))
                    sp.Children.Add(LinkLine("unpacker:", lk.Tool, lk.ToolUrl!));
            }
        }
        if (!string.IsNullOrWhiteSpace(evidence))
            sp.Children.Add(new TextBlock
            {
                Text = evidence,
                Foreground = Br("FgFaint"),
                FontFamily = Ff("MonoFont"),
                FontSize = 10.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
            });
        return WrapCard(sp);
    }

    /// <summary>
    /// Card shown when no protection was found; the advice text differs between native and managed
    /// files.
    /// </summary>
    private Border CleanCard(bool native)
    {
        var sp = new StackPanel();
        sp.Children.Add(Line(Lang.L("غير محمي", "not protected"),
            Palette.ForSeverity(Severity.Low), 14.5, Ff("UiFont")));
        sp.Children.Add(new TextBlock
        {
            Text = native
                ? Lang.L("برنامج native عادي، ما فيه باكر ظاهر. افتحه في disassembler (IDA / Ghidra) أو في TORDAREL Scope.",
                         "a plain native program with no visible packer. Open it in a disassembler (IDA / Ghidra) or in TORDAREL Scope.")
                : Lang.L("ما فيه تشويش أو حماية — الكود مقروء مباشرة. افتحه في TORDAREL Scope للسورس الكامل.",
                         "no obfuscation or protection — the code is directly readable. Open it in TORDAREL Scope for full source."),
            Foreground = Br("FgDim"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        });
        return WrapCard(sp);
    }

    private Border WrapCard(StackPanel sp) => new()
    {
        Background = Br("Bg2"),
        BorderBrush = Br("Line"),
        BorderThickness = new Thickness(1),
        Padding = new Thickness(16, 13, 16, 14),
        Margin = new Thickness(0, 0, 0, 10),
        Child = sp,
    };

    /// <summary>
    /// Appends one key/value row at the next index; Info leaves the value in its style colour,
    /// while Low and above colour it by severity.
    /// </summary>
    private void AddRow(string key, string? val, Severity sev = Severity.Info)
    {
        int r = IdentityGrid.RowDefinitions.Count;
        IdentityGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var k = new TextBlock { Text = key, Style = St("FieldKey"), Margin = new Thickness(0, 4, 8, 4) };
        var v = new TextBlock { Text = val ?? "", Style = St("FieldVal"), Margin = new Thickness(0, 4, 0, 4) };
        if (sev >= Severity.Low) v.Foreground = Palette.ForSeverity(sev);
        Grid.SetRow(k, r); Grid.SetColumn(k, 0);
        Grid.SetRow(v, r); Grid.SetColumn(v, 1);
        IdentityGrid.Children.Add(k);
        IdentityGrid.Children.Add(v);
    }

    /// <summary>
    /// Key/value line as two runs: a faint "key:" and the value in normal colour.
    /// </summary>
    private TextBlock Kv(string k, string v)
    {
        var t = new TextBlock();
        t.Inlines.Add(new Run(k + ":  ") { Foreground = Br("FgFaint") });
        t.Inlines.Add(new Run(v) { Foreground = Br("Fg") });
        t.FontFamily = Ff("MonoFont");
        t.FontSize = 11.5;
        t.TextWrapping = TextWrapping.Wrap;
        t.Margin = new Thickness(0, 5, 0, 0);
        return t;
    }

    private TextBlock Line(string t, Brush b, double size, FontFamily ff) => new()
    {
        Text = t,
        Foreground = b,
        FontSize = size,
        FontFamily = ff,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>Label line with a real hyperlink to the guide or the tool.</summary>
    private TextBlock LinkLine(string label, string text, string url)
    {
        var link = new Hyperlink(new Run(text)) { NavigateUri = new Uri(url) };
        link.Foreground = Br("Accent");
        link.TextDecorations = TextDecorations.Underline;
        // Navigation is handled by hand because a Hyperlink outside a navigation host does not
        // open anything by itself.
        link.RequestNavigate += (_, ev) => { OpenUrl(ev.Uri.AbsoluteUri); ev.Handled = true; };
        var tb = new TextBlock { FontFamily = Ff("MonoFont"), FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) };
        tb.Inlines.Add(new Run(label + "  ") { Foreground = Br("FgFaint") });
        tb.Inlines.Add(link);
        return tb;
    }

    // ---- helpers -------------------------------------------------------
    private static Severity Max(List<ProtectionInfo> p) { var m = Severity.Info; foreach (var x in p) if (x.Severity > m) m = x.Severity; return m; }
    /// <summary>
    /// Missing path, missing file or read errors all give an empty array, which Shannon turns into
    /// 0.
    /// </summary>
    private static byte[] SafeBytes(string? p) { try { return p != null && File.Exists(p) ? File.ReadAllBytes(p) : Array.Empty<byte>(); } catch { return Array.Empty<byte>(); } }
    /// <summary>
    /// Shannon entropy in bits per byte (0–8): −Σ p·log2 p over the byte-value frequencies, e.g.
    /// two values each at half → 1.0, all 256 values equally often → 8.0.
    /// </summary>
    private static double Shannon(byte[] d)
    {
        if (d == null || d.Length == 0) return 0;
        var freq = new int[256];
        foreach (var b in d) freq[b]++;
        double ent = 0;
        foreach (var f in freq)
            if (f > 0) { double p = (double)f / d.Length; ent -= p * Math.Log2(p); }
        return ent;
    }
    /// <summary>
    /// e.g. 1536 → "1.5 KB", 3145728 → "3.0 MB".
    /// </summary>
    private static string FormatSize(long b) => b < 1024 * 1024 ? (b < 1024 ? $"{b} B" : $"{b / 1024.0:0.0} KB") : $"{b / 1024.0 / 1024.0:0.0} MB";
    /// <summary>
    /// The EXE/DLL/SYS label comes from the file extension alone; any other extension is labelled
    /// EXE.
    /// </summary>
    private string TypeText(AnalysisReport r)
    {
        var ext = Path.GetExtension(currentPath ?? "").ToLowerInvariant();
        return (ext == ".dll" ? "DLL" : ext == ".sys" ? "SYS" : "EXE") + "  ·  " + (r.IsNative ? "Native" : ".NET");
    }
    private string ArchText(AnalysisReport r)
    {
        // A dash stands in when the report has no platform string.
        if (!string.IsNullOrEmpty(r.Platform)) return r.Platform;
        return "—";
    }

    /// <summary>
    /// Checked at render and again on click, so a viewer removed after the scan makes the button do
    /// nothing.
    /// </summary>
    private bool ScopeExists() => File.Exists(ScopePath());
    private static string ScopePath() => Path.Combine(AppContext.BaseDirectory, "D7Scope.exe");

    private void Scope_Click(object s, RoutedEventArgs e)
    {
        if (!ScopeExists() || string.IsNullOrEmpty(currentPath)) return;
        // The path is quoted so spaces survive, and the companion executable is started directly
        // rather than through the shell.
        try { Process.Start(new ProcessStartInfo(ScopePath(), "\"" + currentPath + "\"") { UseShellExecute = false }); }
        catch (Exception ex) { StatusLeft.Text = ex.Message; }
    }

    /// <summary>
    /// Builds a plain-text report: header, a 48-dash rule, identity fields, hashes, a VirusTotal
    /// link and verdict, then one block per protection with its guide, links and evidence.
    /// </summary>
    private void Copy_Click(object s, RoutedEventArgs e)
    {
        if (session == null) return;
        var r = session.Report;
        var sb = new StringBuilder();
        sb.AppendLine("InspectResource — " + r.FileName);
        sb.AppendLine(new string('-', 48));
        sb.AppendLine($"type     : {TypeText(r)}");
        sb.AppendLine($"arch     : {ArchText(r)}");
        sb.AppendLine(r.IsNative ? "language : " + r.Compiler : "framework: " + r.TargetFramework);
        if (facts != null)
        {
            if (!string.IsNullOrWhiteSpace(facts.Company)) sb.AppendLine($"publisher: {facts.Company}");
            if (!string.IsNullOrWhiteSpace(facts.Product)) sb.AppendLine($"product  : {facts.Product}");
            if (!string.IsNullOrWhiteSpace(facts.Description)) sb.AppendLine($"desc     : {facts.Description}");
            if (!string.IsNullOrWhiteSpace(facts.FileVersion)) sb.AppendLine($"version  : {facts.FileVersion}");
            sb.AppendLine($"signed   : {(facts.Signed ? "yes · " + facts.Signer : "no")}");
        }
        sb.AppendLine($"md5      : {r.Md5}");
        sb.AppendLine($"sha256   : {r.Sha256}");
        sb.AppendLine($"virustotal: {VirusTotal.ReportUrl(r.Sha256)}");
        sb.AppendLine($"verdict  : {r.Verdict}  (score {r.Score})");
        sb.AppendLine();
        var prot = r.Protections ?? new List<ProtectionInfo>();
        if (prot.Count == 0) sb.AppendLine(Lang.L("ما فيه حماية مكتشفة.", "no protection detected."));
        foreach (var p in prot)
        {
            // The same guide fallback as the DETECT cards, so the copied text matches what is
            // shown.
            var g = UnpackGuide.Lookup(p.Name) ?? UnpackGuide.ForReport(r);
            sb.AppendLine($"[+] {p.Name}");
            if (g != null)
            {
                sb.AppendLine($"    {Lang.L("النوع", "kind")}: {g.Kind} · {g.Target}");
                sb.AppendLine($"    {Lang.L("التقنية", "technique")}: {g.Tech}");
                sb.AppendLine($"    tool: {g.Tool}");
                sb.AppendLine($"    unpack: {g.How}");
            }
            var lk = g == null ? null : UnpackGuide.LinksFor(g.Name);
            if (lk != null)
            {
                if (!string.IsNullOrEmpty(lk.Source)) sb.AppendLine($"    source: {lk.Source}");
                if (!string.IsNullOrEmpty(lk.ToolUrl)) sb.AppendLine($"    unpacker: {lk.Tool} — {lk.ToolUrl}");
            }
            if (!string.IsNullOrWhiteSpace(p.Evidence)) sb.AppendLine($"    evidence: {p.Evidence}");
        }
        // If the clipboard cannot be set, the failure is ignored and the status stays as it was.
        try { Clipboard.SetText(sb.ToString()); StatusLeft.Text = Lang.L("انتسخ التقرير", "report copied"); }
        catch { }
    }
}

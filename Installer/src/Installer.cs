/*
 * Checks the embedded zip against a fixed SHA-256 digest, then unpacks it into a per-user folder
 * named by version and digest prefix. When that folder does not exist yet, every file is created
 * fresh. When it already exists, each installed file is only compared with the packed one by
 * SHA-256. Bundle holds this logic and the COM-based shortcut creation. SetupForm runs Extract on
 * a worker thread and Shortcuts on the UI thread, and Program sends command-line switches to the
 * same calls. Only shortcut files are ever overwritten, so rerunning over an intact install
 * succeeds without changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class Bundle {
  internal const string ExpectedHash = "9acee3a2ddc8166a614e36048c0be13229e5c863f6217f6a99f616028afa45b1";
  internal const string Version = "1.1.10";
  /// <summary>
  /// The folder ends in the Version, a hyphen and the first eight hex characters of ExpectedHash,
  /// so a build with a different payload digest lands in a separate folder.
  /// </summary>
  internal static string DefaultTarget { get {
    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "pharmo", Version + "-" + ExpectedHash.Substring(0, 8));
  }}
  /// <summary>
  /// Hashing reads the resource stream to its end, so Position is reset before returning, and the
  /// caller owns and must dispose the result. On a mismatch the stream is disposed here before the
  /// throw.
  /// </summary>
  internal static Stream Payload() {
    var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip");
    if (input == null) { throw new IOException("ملفات البرنامج غير موجودة داخل الحزمة."); }
    using (var sha = SHA256.Create()) {
      var hash = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
      if (hash != ExpectedHash) { input.Dispose(); throw new IOException("الحزمة غير مكتملة أو تغيّرت. استخدم نسخة سليمة."); }
    }
    input.Position = 0;
    return input;
  }
  /// <summary>
  /// Rejects empty, rooted, drive-qualified and backslash names, so only forward slashes separate
  /// folders. After ".." segments are normalised, the result must lie strictly below root. A name
  /// resolving to root itself fails too, because of the trailing separator in the comparison. root
  /// must be a full path without a trailing separator, as Extract supplies.
  /// </summary>
  internal static string SafePath(string root, string relative) {
    if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.IndexOf(':') >= 0 || relative.IndexOf('\\') >= 0) { throw new IOException("مسار غير صالح في الحزمة."); }
    var path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
    if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { throw new IOException("مسار خارج مجلد البرنامج."); }
    return path;
  }
  /// <summary>
  /// Walks from path up to the drive root and throws if any existing level is a reparse point such
  /// as a junction or symbolic link. Levels that do not exist are skipped.
  /// </summary>
  private static void NoLinks(string path) {
    var dir = new DirectoryInfo(path);
    while (dir != null) { if (dir.Exists && (dir.Attributes & FileAttributes.ReparsePoint) != 0) { throw new IOException("اختر مجلداً عادياً؛ المجلدات المرتبطة غير مدعومة للتثبيت."); } dir = dir.Parent; }
  }
  /// <summary>
  /// Compares two streams by the SHA-256 of their full contents, reading each to its end.
  /// </summary>
  private static bool Same(Stream a, Stream b) {
    using (var sha = SHA256.Create()) { return Convert.ToBase64String(sha.ComputeHash(a)) == Convert.ToBase64String(sha.ComputeHash(b)); }
  }
  internal static string Extract(string destination, bool reuse, Action<int> progress) {
    // Trimming the separator lets the drive-root test and SafePath's prefix test behave the same
    // with or without a trailing slash. For example, C:\ becomes C: and matches its own path root,
    // so it is refused.
    var root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
    if (root == Path.GetPathRoot(root).TrimEnd(Path.DirectorySeparatorChar)) { throw new IOException("اختر مجلداً خاصاً بالبرنامج."); }
    NoLinks(root);
    bool exists = Directory.Exists(root);
    // An existing folder is accepted only when reuse is true, and then it is verified instead of
    // written. A file at that path is always refused.
    if (File.Exists(root) || (exists && !reuse)) { throw new IOException("المجلد موجود؛ لن تُستبدل ملفاته."); }
    using (var payload = Payload())
    using (var archive = new ZipArchive(payload, ZipArchiveMode.Read)) {
      var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // This first pass validates every entry before anything is written, so a bad name leaves the
      // disk untouched. Directory entries are refused, and so are names repeated ignoring case,
      // since those would map to one file on Windows.
      foreach (var entry in archive.Entries) { SafePath(root, entry.FullName); if (!names.Add(entry.FullName) || entry.FullName.EndsWith("/")) { throw new IOException("قائمة ملفات غير صالحة."); } }
      // Both required names must be top-level entries, matched ignoring case.
      if (!names.Contains("pharmo.exe") || !names.Contains("BUILD.json")) { throw new IOException("الحزمة غير مكتملة."); }
      if (!exists) { Directory.CreateDirectory(root); }
      int done = 0;
      foreach (var entry in archive.Entries) {
        var output = SafePath(root, entry.FullName);
        // Checked again for each entry, because subfolders inside root can be links even when root
        // itself is not.
        NoLinks(Path.GetDirectoryName(output));
        if (exists) {
          // In reuse mode every packed file must already exist as a regular file with identical
          // content. Any difference throws, and no file is written in this branch.
          if (!File.Exists(output) || (File.GetAttributes(output) & FileAttributes.ReparsePoint) != 0) { throw new IOException("ملفات النسخة الموجودة غير مكتملة."); }
          using (var packed = entry.Open()) using (var installed = File.OpenRead(output)) if (!Same(packed, installed)) { throw new IOException("ملفات النسخة الموجودة تغيّرت. لم تُستبدل أي بيانات."); }
        } else {
          Directory.CreateDirectory(Path.GetDirectoryName(output));
          // CreateNew makes the copy fail instead of replacing a file that appeared in the
          // meantime.
          using (var input = entry.Open()) using (var file = new FileStream(output, FileMode.CreateNew, FileAccess.Write)) input.CopyTo(file);
        }
        // Reports an integer percent after each entry; with 3 entries it sends 33, 66, then 100.
        if (progress != null) { progress(++done * 100 / archive.Entries.Count); }
      }
    }
    return root;
  }
  /// <summary>
  /// Creates the .lnk by late binding to the WScript.Shell COM object and saves it under a unique
  /// temp name. It is then copied to path with overwrite, so an existing shortcut of that name is
  /// replaced. The icon points at resources\app\app.ico beside the target.
  /// </summary>
  internal static void Shortcut(string path, string target, string arguments) {
    var shellType = Type.GetTypeFromProgID("WScript.Shell");
    object shell = Activator.CreateInstance(shellType);
    object link = null;
    var temporary = Path.Combine(Path.GetTempPath(), "pharmo-" + Guid.NewGuid().ToString("N") + ".lnk");
    try {
      link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[]{temporary});
      var linkType = link.GetType();
      linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[]{target});
      linkType.InvokeMember("Arguments", BindingFlags.SetProperty, null, link, new object[]{arguments});
      linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[]{Path.GetDirectoryName(target)});
      linkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[]{Path.Combine(Path.GetDirectoryName(target), "resources", "app", "app.ico")});
      linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
      File.Copy(temporary, path, true);
    } finally {
      if (link != null) { Marshal.FinalReleaseComObject(link); }
      Marshal.FinalReleaseComObject(shell);
      if (File.Exists(temporary)) { File.Delete(temporary); }
    }
  }
  /// <summary>
  /// Both start-menu entries are always recreated, and the second one starts the app with
  /// --restore. The desktop link is written only when desktop is true, and nothing is removed when
  /// it is false.
  /// </summary>
  internal static void Shortcuts(string root, bool desktop) {
    string exe = Path.Combine(root, "pharmo.exe");
    string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "pharmo");
    Directory.CreateDirectory(menu);
    Shortcut(Path.Combine(menu, "pharmo.lnk"), exe, "");
    Shortcut(Path.Combine(menu, "استعادة نسخة احتياطية.lnk"), exe, "--restore");
    if (desktop) { Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "pharmo.lnk"), exe, ""); }
  }
}
internal sealed class SetupForm : Form {
  private Label status; private ProgressBar progress; private Button install; private Button folder; private CheckBox desktop;
  /// <summary>
  /// installed stays null until extraction succeeds, and from then on the main button launches the
  /// app. installing blocks closing the window while work runs.
  /// </summary>
  private string installed; private bool installing;
  internal SetupForm() {
    Text = "pharmo | تثبيت النسخة التجارية"; Width = 720; Height = 545;
    MinimumSize = new Size(720, 545); StartPosition = FormStartPosition.CenterScreen;
    BackColor = Color.FromArgb(247, 247, 254); Font = new Font("Segoe UI", 11);
    RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; MaximizeBox = false;
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    var picture = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(40, 24, 64, 64) };
    // The embedded pharmo.ico is loaded at 64 pixels and turned into a bitmap for the picture box.
    using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("pharmo.ico")) using (var icon = new Icon(stream, 64, 64)) picture.Image = icon.ToBitmap();
    var title = new Label { Text = "pharmo", Font = new Font("Segoe UI", 30, FontStyle.Bold), ForeColor = Color.FromArgb(46, 49, 146), AutoSize = false, Bounds = new Rectangle(114, 24, 546, 64) };
    var subtitle = new Label { Text = "إدارة الصيدلية", AutoSize = false, Bounds = new Rectangle(40, 88, 620, 36) };
    var copy = new Label { Text = "نسخة تجارية " + Bundle.Version + " تعمل بنافذة ويندوز مستقلة وبدون إنترنت.\n\nتشمل مساعد المبيعات والمخزون وإدخال فاتورة المذخر من صورة.\nتحتاج تفعيل دائم لهذا الجهاز. بياناتها منفصلة عن نسخة الفحص.", AutoSize = false, Bounds = new Rectangle(40, 145, 620, 125) };
    desktop = new CheckBox { Text = "إضافة اختصار على سطح المكتب", Checked = true, Bounds = new Rectangle(40, 285, 620, 32) };
    progress = new ProgressBar { Bounds = new Rectangle(40, 332, 620, 12), Visible = false };
    status = new Label { Text = "تُجهّز النسخة لحساب Windows الحالي داخل مجلد البرامج المحلي.", Bounds = new Rectangle(40, 360, 620, 48) };
    install = new Button { Text = "تجهيز pharmo", Bounds = new Rectangle(40, 430, 300, 48), BackColor = Color.FromArgb(48, 38, 116), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
    folder = new Button { Text = "عرض مجلد البرنامج", Bounds = new Rectangle(360, 430, 300, 48), Enabled = false };
    install.Click += Install; folder.Click += delegate { Process.Start("explorer.exe", installed); };
    Controls.AddRange(new Control[] { picture, title, subtitle, copy, desktop, progress, status, install, folder });
    // Refusing to close during work keeps the form alive for the progress updates the worker posts
    // with BeginInvoke.
    FormClosing += delegate(object s, FormClosingEventArgs e) { if (installing) { e.Cancel = true; } };
  }
  private async void Install(object sender, EventArgs e) {
    // A click after a successful install starts the installed app and closes setup.
    if (installed != null) { Process.Start(Path.Combine(installed, "pharmo.exe")); Close(); return; }
    installing = true; install.Enabled = false; desktop.Enabled = false; progress.Visible = true;
    status.Text = "نجهّز ملفات التطبيق…";
    try {
      // Extract runs off the UI thread with reuse on, so rerunning over an intact install
      // succeeds. Progress values are posted back with BeginInvoke because the progress bar
      // belongs to the UI thread.
      string root = await Task.Run(delegate { return Bundle.Extract(Bundle.DefaultTarget, true, delegate(int n) { BeginInvoke(new Action(delegate { progress.Value = n; })); }); });
      installed = root;
      // Shortcut failures are caught separately, so the extracted program still counts as
      // installed.
      try { Bundle.Shortcuts(root, desktop.Checked); status.Text = "جاهز. افتح pharmo وابدأ بتثبيت أسعار المواد وإضافة بضاعة."; }
      catch { status.Text = "تم تجهيز البرنامج. تعذر إنشاء الاختصار؛ يمكن فتحه من مجلده."; }
      install.Text = "فتح pharmo"; folder.Enabled = true;
    } catch (Exception error) { status.Text = "لم تكتمل العملية. " + error.Message; }
    finally { installing = false; install.Enabled = true; desktop.Enabled = true; }
  }
}
internal static class Program {
  [STAThread] private static int Main(string[] args) {
    // Any exception gives exit code 1, and a message box appears only in the interactive run
    // without arguments.
    try {
      // A silent reinstall keeps the earlier desktop choice by recreating the desktop link only if
      // one already exists.
      if (args.Length == 1 && args[0] == "--install") { var path = Bundle.Extract(Bundle.DefaultTarget, true, null); var desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "pharmo.lnk"); Bundle.Shortcuts(path, File.Exists(desktop)); return 0; }
      // Writes into a caller-chosen folder that must not exist yet, and adds no shortcuts.
      if (args.Length == 2 && args[0] == "--extract") { Bundle.Extract(args[1], false, null); return 0; }
      // Shows the form far off-screen without a taskbar button, lets it paint, then saves its
      // image as a PNG to the given path.
      if (args.Length == 2 && args[0] == "--preview") { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); using (var form = new SetupForm()) { form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-10000, -10000); form.ShowInTaskbar = false; form.Show(); Application.DoEvents(); using (var bitmap = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height)); bitmap.Save(args[1], System.Drawing.Imaging.ImageFormat.Png); } form.Close(); } return 0; }
      // Any other combination of arguments exits with 2.
      if (args.Length != 0) { return 2; }
      Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new SetupForm());
      return 0;
    } catch (Exception error) { if (args.Length == 0) { MessageBox.Show(error.Message, "pharmo", MessageBoxButtons.OK, MessageBoxIcon.Error); } return 1; }
  }
}

/*
 * Tests the installer in two ways: its window, built in-process as SetupForm and driven on the
 * test thread, and the built program run under mono through Run. Isolate gives each test a fresh
 * temporary folder as its current folder and data home, and puts the stubs folder first on PATH.
 * Restore puts back the current folder and PATH. Until waits on a condition, and Printed catches
 * what child programs write. Bundle is also called directly to check its path rules, reuse and
 * progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

/// <summary>
/// The window tests create WinForms controls, which need a single-threaded apartment.
/// </summary>
[TestFixture, Apartment(ApartmentState.STA)]
public class InstallerTests {
  /// <summary>
  /// The current folder and PATH that Isolate saves, so that Restore can put them back.
  /// </summary>
  string temp, folder, path;
  string Installer { get { return Run.Built("Installer.exe"); } }
  static string Payload { get { return Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../../Installer/src/payload.zip"); } }

  // Each test installs under its own data folder and works in its own current folder, where Mono
  // puts the start-menu folder it is given as an empty path.
  [SetUp] public void Isolate() {
    temp = Run.Folder(); folder = Environment.CurrentDirectory; path = Environment.GetEnvironmentVariable("PATH");
    Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, "data"));
    // Programs that the installer starts by name are found in the stubs folder before any others,
    // because it comes before the old PATH.
    Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../../stubs")) + ":" + path);
    Environment.CurrentDirectory = temp;
  }
  /// <summary>
  /// The current folder is moved back before the temporary folder is deleted, because until then
  /// the temporary folder is the current one.
  /// </summary>
  [TearDown] public void Restore() { Environment.CurrentDirectory = folder; Environment.SetEnvironmentVariable("PATH", path); Directory.Delete(temp, true); }

  /// <summary>
  /// Window messages are processed between checks, so the form can handle what is pending. The wait
  /// fails the test after 30 seconds and sleeps 20 ms per round.
  /// </summary>
  static void Until(Func<bool> done) {
    var clock = Stopwatch.StartNew();
    while (!done()) { Assert.That(clock.Elapsed.TotalSeconds, Is.LessThan(30), "timed out"); Application.DoEvents(); Thread.Sleep(20); }
  }

  [DllImport("libc")] static extern int dup(int fd);
  [DllImport("libc")] static extern int dup2(int fd, int target);
  /// <summary>Programs that the installer starts inherit its standard output; this reads it.</summary>
  static void Printed(Action start, string expected) {
    // dup keeps a copy of descriptor 1, and dup2 points descriptor 1 at the log while start runs.
    // The finally restores the copy even if start throws. A child started meanwhile keeps the log
    // as its output, so Until then waits for its text.
    var log = Path.GetTempFileName(); int saved = dup(1);
    using (var file = new FileStream(log, FileMode.Create)) { dup2(file.SafeFileHandle.DangerousGetHandle().ToInt32(), 1); try { start(); } finally { dup2(saved, 1); } }
    Until(() => File.ReadAllText(log).Contains(expected));
  }

  [Test] public void WindowInstallsWithProgressThenShowsTheFolderAndOpensTheApp() {
    var form = new SetupForm(); form.Show();
    var buttons = form.Controls.OfType<Button>().ToArray(); var status = form.Controls.OfType<Label>().Last();
    var picture = form.Controls.OfType<PictureBox>().Single();
    Assert.That(((Bitmap)picture.Image).GetPixel(32, 32).ToArgb(), Is.EqualTo(Color.FromArgb(46, 49, 146).ToArgb()));
    Assert.That(form.Controls.OfType<CheckBox>().Single().Checked, Is.True);
    Assert.That(buttons[1].Enabled, Is.False);
    // Close is called while the install runs, so the form must stay undisposed.
    buttons[0].PerformClick(); form.Close();
    Assert.That(form.IsDisposed, Is.False, "closing is refused while installing");
    // The second button is enabled only after the install ends. That is when the progress bar, the
    // installed file and the status text are checked.
    Until(() => buttons[1].Enabled);
    Assert.That(form.Controls.OfType<ProgressBar>().Single().Value, Is.EqualTo(100));
    Assert.That(File.Exists(Path.Combine(Bundle.DefaultTarget, "pharmo.exe")), Is.True);
    Assert.That(status.Text, Does.Contain("تعذر إنشاء الاختصار"), "WScript.Shell cannot be activated under Mono");
    // The second button's program must print BUILD.json. The first button then starts pharmo.exe
    // with no arguments and closes the window.
    Printed(buttons[1].PerformClick, "BUILD.json");
    Printed(buttons[0].PerformClick, "pharmo.exe ran with arguments: []");
    Assert.That(form.IsDisposed, Is.True);
  }

  [Test] public void WindowShowsAnErrorInItsStatusLine() {
    // An install is made first and its BUILD.json changed, so the window's install meets a changed
    // file and fails.
    Bundle.Extract(Bundle.DefaultTarget, false, null);
    File.WriteAllText(Path.Combine(Bundle.DefaultTarget, "BUILD.json"), "{}");
    using (var form = new SetupForm()) {
      form.Show(); form.Controls.OfType<Button>().First().PerformClick();
      var status = form.Controls.OfType<Label>().Last();
      Until(() => status.Text.StartsWith("لم تكتمل العملية."));
      Assert.That(form.Controls.OfType<Button>().Last().Enabled, Is.False);
    }
  }

  [Test] public void SilentInstallWritesThenVerifiesAndRefusesAChangedFile() {
    var build = Path.Combine(Bundle.DefaultTarget, "BUILD.json");
    // Each run ends with exit code 1 at the shortcut step, since Mono has no WScript.Shell.
    Assert.That(Run.Program(Installer, "--install").Exit, Is.EqualTo(1));
    Assert.That(File.ReadAllText(build), Does.Contain("1.1.10"));
    var written = File.GetLastWriteTimeUtc(build);
    Assert.That(Run.Program(Installer, "--install").Exit, Is.EqualTo(1));
    // The unchanged write time shows that the intact install was reused rather than written again.
    Assert.That(File.GetLastWriteTimeUtc(build), Is.EqualTo(written));
    File.WriteAllText(build, "changed");
    Assert.That(Run.Program(Installer, "--install").Exit, Is.EqualTo(1));
    // The changed content is kept, not overwritten.
    Assert.That(File.ReadAllText(build), Is.EqualTo("changed"));
  }

  [Test] public void ExtractWritesEveryPackedFileIntoANewFolderOnly() {
    var target = Path.Combine(temp, "new");
    Assert.That(Run.Program(Installer, "--extract \"" + target + "\"").Exit, Is.EqualTo(0));
    using (var zip = ZipFile.OpenRead(Payload)) {
      // entry.Length is the unpacked size, cast to int for ReadBytes.
      foreach (var entry in zip.Entries) using (var packed = new BinaryReader(entry.Open())) Assert.That(File.ReadAllBytes(Path.Combine(target, entry.FullName)), Is.EqualTo(packed.ReadBytes((int)entry.Length)));
    }
    File.WriteAllText(Path.Combine(temp, "file"), "");
    // Each of these is refused with exit code 1: the folder just written now exists, / is the
    // root, and the last path is a file.
    foreach (var refused in new[] { target, "/", Path.Combine(temp, "file") }) Assert.That(Run.Program(Installer, "--extract \"" + refused + "\"").Exit, Is.EqualTo(1), refused);
  }

  [Test] public void PreviewDrawsTheWindowIntoAPng() {
    var png = Path.Combine(temp, "preview.png");
    Assert.That(Run.Program(Installer, "--preview \"" + png + "\"").Exit, Is.EqualTo(0));
    using (var image = Image.FromFile(png)) Assert.That(image.Size, Is.EqualTo(new Size(720, 545)));
  }

  [Test] public void OtherArgumentsGiveExitCodeTwo() {
    foreach (var arguments in new[] { "--help", "--install now", "--extract", "--preview a b" }) Assert.That(Run.Program(Installer, arguments).Exit, Is.EqualTo(2), arguments);
  }

  [Test] public void ATamperedPayloadIsRefusedBeforeAnythingIsWritten() {
    var program = File.ReadAllBytes(Installer);
    var payload = File.ReadAllBytes(Payload);
    // Finds the embedded payload by its first 64 bytes, then flips the low bit of the byte 30
    // bytes before its end.
    int at = Enumerable.Range(0, program.Length - payload.Length).First(i => program.Skip(i).Take(64).SequenceEqual(payload.Take(64)));
    program[at + payload.Length - 30] ^= 1;
    var tampered = Path.Combine(temp, "Installer.exe"); File.WriteAllBytes(tampered, program);
    Assert.That(Run.Program(tampered, "--extract \"" + Path.Combine(temp, "out") + "\"").Exit, Is.EqualTo(1));
    // No out folder may exist afterwards, so the check comes before any folder is made.
    Assert.That(Directory.Exists(Path.Combine(temp, "out")), Is.False);
  }

  [Test] public void SafePathKeepsEveryNameStrictlyBelowTheFolder() {
    Assert.That(Bundle.SafePath(temp, "sub/a.txt"), Is.EqualTo(Path.Combine(temp, "sub", "a.txt")));
    // The rejected names are empty, absolute, drive-relative, backslashed or escaping through
    // parents. The dot is rejected as well, because it names the folder itself.
    foreach (var name in new[] { "", "/etc/passwd", "C:a", "sub\\a", "../a", "sub/../../a", "." }) Assert.Throws<IOException>(() => Bundle.SafePath(temp, name), name);
  }

  [Test] public void ExtractReusesOnlyAnIntactInstallAndReportsProgress() {
    var target = Path.Combine(temp, "app"); var percents = new List<int>();
    Directory.CreateDirectory(target);
    // An empty folder is refused both with and without reuse.
    Assert.Throws<IOException>(() => Bundle.Extract(target, false, null), "an existing folder without reuse");
    Assert.Throws<IOException>(() => Bundle.Extract(target, true, null), "an incomplete install");
    Directory.Delete(target);
    // The trailing slash is dropped from the returned path, and progress reports exactly 50 and
    // then 100.
    Assert.That(Bundle.Extract(target + "/", false, percents.Add), Is.EqualTo(target));
    Assert.That(percents, Is.EqualTo(new[] { 50, 100 }));
    Assert.That(Bundle.Extract(target, true, null), Is.EqualTo(target));
    File.WriteAllText(Path.Combine(target, "BUILD.json"), "changed");
    Assert.Throws<IOException>(() => Bundle.Extract(target, true, null));
    Assert.That(File.ReadAllText(Path.Combine(target, "BUILD.json")), Is.EqualTo("changed"));
  }
}

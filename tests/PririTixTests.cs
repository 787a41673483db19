/*
 * Runs the built PririTix under mono on image bytes given as standard input, and checks the JSON
 * it prints and its exit codes. Picture draws black text on white and encodes it. Variants checks
 * for exit code 0 and then parses the printed array of per-language variants. Words and Word then
 * reach single words.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using NUnit.Framework;

public class PririTixTests {
  static string PririTix { get { return Run.Built("PririTix.exe"); } }

  /// <summary>
  /// Lines start at (20, 20) and are 1.5 font sizes apart. The turn comes after drawing, so upright
  /// text is stored turned.
  /// </summary>
  static byte[] Picture(int width, int height, float size, string[] lines, ImageFormat format, RotateFlipType turn = RotateFlipType.RotateNoneFlipNone) {
    using (var bitmap = new Bitmap(width, height)) {
      using (var graphics = Graphics.FromImage(bitmap)) using (var font = new Font("DejaVu Sans", size, GraphicsUnit.Pixel)) {
        graphics.Clear(Color.White);
        for (int i = 0; i < lines.Length; i++) graphics.DrawString(lines[i], font, Brushes.Black, 20, 20 + i * size * 1.5f);
      }
      bitmap.RotateFlip(turn);
      using (var stream = new MemoryStream()) { bitmap.Save(stream, format); return stream.ToArray(); }
    }
  }

  /// <summary>The variants PririTix printed, each with its lines of [text, x, y, width, height].</summary>
  static Dictionary<string, object>[] Variants(Run run) {
    // Standard error is the assertion message, so a failed run shows its error rather than a parse
    // failure.
    Assert.That(run.Exit, Is.EqualTo(0), run.Error);
    return ((object[])new JavaScriptSerializer().DeserializeObject(run.Output)).Cast<Dictionary<string, object>>().ToArray();
  }
  static object[][] Words(Dictionary<string, object> variant) {
    return ((object[])variant["lines"]).SelectMany(line => ((object[])line).Cast<object[]>()).ToArray();
  }
  static object[] Word(Dictionary<string, object>[] variants, string text) {
    // Single throws unless exactly one variant is en and exactly one of its words has this text.
    return Words(variants.Single(v => (string)v["lang"] == "en")).Single(w => (string)w[0] == text);
  }

  [Test] public void LanguagesListsTheChosenEngines() {
    var run = Run.Program(PririTix, "languages");
    Assert.That(run.Exit, Is.EqualTo(0));
    Assert.That(run.Output, Is.EqualTo("[\"en\",\"ar\"]"));
  }

  [Test] public void PngGivesWordsWithBoxesInPixelsOfTheScaledBitmap() {
    // 6400 pixels wide is halved to 3200, so the word drawn at x 20 with a 160 pixel font stands
    // near x 10 with about half its height.
    var variants = Variants(Run.Program(PririTix, "png", Picture(6400, 400, 160, new[] { "HELLO PHARMO" }, ImageFormat.Png)));
    Assert.That(variants.Select(v => (string)v["lang"]), Is.EqualTo(new[] { "en", "ar" }));
    Assert.That(variants.Select(v => (bool)v["truncated"]), Is.All.False);
    var hello = Word(variants, "HELLO"); var pharmo = Word(variants, "PHARMO");
    Assert.That((int)hello[1], Is.InRange(5, 30)); Assert.That((int)hello[2], Is.InRange(10, 40)); Assert.That((int)hello[4], Is.InRange(45, 75));
    // PHARMO must start past HELLO's right edge, its x plus its width.
    Assert.That((int)pharmo[1], Is.GreaterThan((int)hello[1] + (int)hello[3]));
  }

  [Test] public void JpegIsTurnedUprightByItsExifOrientation() {
    // Turned a quarter clockwise, the 800 by 200 drawing is stored 200 wide and 800 tall.
    var jpeg = Picture(800, 200, 48, new[] { "HELLO PHARMO" }, ImageFormat.Jpeg, RotateFlipType.Rotate90FlipNone);
    // An APP1 segment after the start marker: big-endian TIFF data whose one tag 0x0112 says 8,
    // turn a quarter counter-clockwise.
    var exif = new byte[] { 0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0, (byte)'M', (byte)'M', 0, 42, 0, 0, 0, 8,
      0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, 8, 0, 0, 0, 0, 0, 0 };
    var turned = jpeg.Take(2).Concat(exif).Concat(jpeg.Skip(2)).ToArray();
    var hello = Word(Variants(Run.Program(PririTix, "jpeg", turned)), "HELLO");
    // The word is wider than tall, and it ends before x 300 in the 800-wide upright image, as
    // drawn.
    Assert.That((int)hello[3], Is.GreaterThan((int)hello[4]));
    Assert.That((int)hello[1] + (int)hello[3], Is.LessThan(300));
    // In png mode the decoder compares the actual format with the requested one.
    Assert.That(Run.Program(PririTix, "png", turned).Exit, Is.EqualTo(5), "a JPEG is refused in png mode");
  }

  [Test] public void ArgumentsAndEnginesAreCheckedFirst() {
    foreach (var arguments in new[] { "", "gif", "png jpeg" }) Assert.That(Run.Program(PririTix, arguments).Exit, Is.EqualTo(2), arguments);
    var empty = Run.Folder();
    // An empty data folder leaves no languages, so no engine can be created.
    Assert.That(Run.Program(PririTix, "languages", null, new Dictionary<string, string> { { "TESSDATA_PREFIX", empty } }).Exit, Is.EqualTo(3));
  }

  [Test] public void InputOutsideTheByteLimitsIsRejectedWithFour() {
    // 11 bytes and 12 MiB plus one fail the size check with 4. 12 bytes and exactly 12 MiB pass it
    // and then fail decoding with 5.
    Assert.That(Run.Program(PririTix, "png", new byte[11]).Exit, Is.EqualTo(4));
    Assert.That(Run.Program(PririTix, "png", new byte[12]).Exit, Is.EqualTo(5));
    Assert.That(Run.Program(PririTix, "png", new byte[12 * 1024 * 1024]).Exit, Is.EqualTo(5));
    Assert.That(Run.Program(PririTix, "png", new byte[12 * 1024 * 1024 + 1]).Exit, Is.EqualTo(4));
  }

  [Test] public void ImagesOverTheSideOrPixelLimitAreRejectedWithFour() {
    Assert.That(Run.Program(PririTix, "png", Picture(20001, 1, 1, new string[0], ImageFormat.Png)).Exit, Is.EqualTo(4));
    // A blank 1-bit PNG stays small, yet 6481 squared is 42,003,361 pixels.
    using (var bitmap = new Bitmap(6481, 6481, PixelFormat.Format1bppIndexed)) using (var stream = new MemoryStream()) {
      bitmap.Save(stream, ImageFormat.Png);
      Assert.That(Run.Program(PririTix, "png", stream.ToArray()).Exit, Is.EqualTo(4));
    }
  }

  [Test] public void UndecodableInputOrEveryEngineFailingGivesFive() {
    var garbage = Run.Program(PririTix, "png", Enumerable.Range(0, 100).Select(i => (byte)(i * 7)).ToArray());
    Assert.That(garbage.Exit, Is.EqualTo(5));
    Assert.That(garbage.Error, Does.Match("^[A-Za-z]+Exception [0-9A-F]{8}"));
    var broken = Run.Folder();
    File.WriteAllText(Path.Combine(broken, "eng.traineddata"), "not a model");
    // tesseract exits with an error on the bad model file, and the engine reports this as an
    // IOException.
    var run = Run.Program(PririTix, "png", Picture(400, 100, 40, new[] { "HELLO" }, ImageFormat.Png), new Dictionary<string, string> { { "TESSDATA_PREFIX", broken } });
    Assert.That(run.Exit, Is.EqualTo(5));
    Assert.That(run.Error, Does.StartWith("IOException ").And.Contains("InvalidOperationException "));
  }

  [Test] public void EachEngineStopsAtTheWordCap() {
    // This gives 88 lines of 50 words, 4400 words in all. The last line starts at y 20 + 87 × 36 =
    // 3152, inside the 3200-pixel height.
    var lines = Enumerable.Repeat(string.Join(" ", Enumerable.Repeat("ox", 50)), 88).ToArray();
    var variants = Variants(Run.Program(PririTix, "png", Picture(1600, 3200, 24, lines, ImageFormat.Png)));
    foreach (var variant in variants) {
      Assert.That(Words(variant).Length, Is.EqualTo(3500));
      Assert.That((bool)variant["truncated"], Is.True);
    }
  }
}

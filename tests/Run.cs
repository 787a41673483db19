/*
 * Runs a built program under mono with optional input, environment and working folder, and
 * collects its exit code and output. Folder makes a uniquely named temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using NUnit.Framework;

/// <summary>Starts a built program with mono, as its users do, and collects what it prints.</summary>
internal sealed class Run {
  internal int Exit; internal string Output; internal string Error;

  internal static string Built(string name) { return Path.Combine(TestContext.CurrentContext.TestDirectory, name); }

  internal static Run Program(string exe, string arguments, byte[] input = null, Dictionary<string, string> environment = null, string folder = null) {
    // Only exe is quoted, so callers quote paths inside arguments themselves.
    var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) {
      UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
      StandardOutputEncoding = System.Text.Encoding.UTF8, WorkingDirectory = folder ?? Path.GetTempPath()
    };
    foreach (var pair in environment ?? new Dictionary<string, string>()) { start.EnvironmentVariables[pair.Key] = pair.Value; }
    using (var process = Process.Start(start)) {
      // Output is read in the background before input is written, so a full pipe cannot stall the
      // program.
      var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
      // Closing input marks its end. An IOException, as when the program exits before reading all
      // of it, is ignored.
      try { if (input != null) { process.StandardInput.BaseStream.Write(input, 0, input.Length); } process.StandardInput.Close(); } catch (IOException) { }
      process.WaitForExit();
      return new Run { Exit = process.ExitCode, Output = output.Result, Error = error.Result };
    }
  }

  internal static string Folder() { var path = Path.Combine(Path.GetTempPath(), "tests-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }
}

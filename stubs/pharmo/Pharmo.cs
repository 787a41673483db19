// Stand-in for the installed pharmo app, built once and packed as pharmo.exe into
// Installer/src/payload.zip: it only shows that it ran and with which arguments.
using System;

internal static class Pharmo {
  private static void Main(string[] args) {
    Console.WriteLine("pharmo.exe ran with arguments: [" + string.Join(" ", args) + "]");
  }
}

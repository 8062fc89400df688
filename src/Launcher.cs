/*
 * Entry point that takes a disc image from the last argument or from saved settings, saves it,
 * prepares it into a cache folder, runs the game with logs under the working directory and returns
 * the game's exit code; any exception prints its message and returns 1.
 */
using System;
using System.IO;

public static class Launcher
{
 public static int Main(string[] args)
 {
  try
  {
   if (args.Length == 2 && args[0] == "--self-test") { LauncherTests.Run(args[1]); Console.Write(File.ReadAllText(Path.Combine(args[1], "launcher-tests.txt"))); return 0; }
   string root = Directory.GetCurrentDirectory(), file = Path.Combine(root, "settings.json"), logs = Path.Combine(root, "logs");
   bool test = args.Length > 0 && args[0] == "--test-run";
   // The last argument replaces the saved image path, but under --test-run the flag itself is
   // skipped, so a second argument is needed.
   Settings s = LaunchCore.ReadSettings(file); if (args.Length > (test ? 1 : 0)) s.IsoPath = args[args.Length - 1];
   // Saving comes before the empty check, so a new path is stored even if a later step fails.
   LaunchCore.SaveSettings(file, s); if (s.IsoPath == "") throw new ArgumentException("No disc image given or saved. Usage: mono build/Launcher.exe [--test-run] [ISO]");
   string xbe = LaunchCore.PrepareDisc(s.IsoPath, Path.Combine(root, "cache")); Directory.CreateDirectory(logs);
   int code = LaunchCore.RunProcess(LaunchCore.StartInfo(root, s, xbe, Path.Combine(logs, "report.txt"), test), logs).GetAwaiter().GetResult();
   Console.WriteLine("The game exited with code " + code + ". Logs: " + logs); return code;
  }
  catch (Exception e) { Console.Error.WriteLine(e.Message); return 1; }
 }
}

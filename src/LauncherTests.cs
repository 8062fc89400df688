/*
 * Runs a self-check of LaunchCore that covers settings defaults, saving and reloading, validation,
 * argument quoting, the child environment over 40 option combinations, reading an executable from
 * an in-memory disc image including malformed variants, and a real start of the launcher process.
 * Check and Reject turn every failed expectation into an exception, so the first failure stops Run
 * and the pass summary is never written. The steps share the output folder, the settings file at
 * path, and environment variables set on this process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

public static class LauncherTests
{
    /// <summary>
    /// The parsed argument array returned here must be released with LocalFree, which the finally
    /// block in the quoting loop does even when a check throws.
    /// </summary>
    [DllImport("shell32.dll", CharSet=CharSet.Unicode)]
    static extern IntPtr CommandLineToArgvW(
        string cmd, out int count);
    [DllImport("kernel32.dll")]
    static extern IntPtr LocalFree(IntPtr p);
    static void Check(bool b, string s)
    { if (!b) throw new Exception(s); }
    /// <summary>
    /// Passes only when the action throws InvalidDataException; a normal return fails, and any
    /// other exception type propagates out of Run.
    /// </summary>
    static void Reject(Action a)
    {
        try { a(); }
        catch (InvalidDataException) { return; }
        throw new Exception("Malformed data accepted");
    }
    public static void Run(string output)
    {
        Directory.CreateDirectory(output);
        string path =
            Path.Combine(output, "synthetic-settings.json");
        // Expects the defaults 30, 3 and 1, which relies on no settings file already at path; the
        // end of a passing run deletes it.
        Settings d = LaunchCore.ReadSettings(path);
        Check(d.FrameRate == 30 && d.RenderScale == 3 &&
              d.Anisotropy == 1, "defaults");
        Settings exact = new Settings();
        // The space and the non-ASCII character check that the saved text keeps the exact path.
        exact.IsoPath = @"C:\synthetic path Ω\game.iso";
        exact.FrameRate = 60;
        exact.RenderScale = 4;
        exact.Anisotropy = 16;
        LaunchCore.SaveSettings(path, exact);
        Settings read = LaunchCore.ReadSettings(path);
        Check(read.IsoPath == exact.IsoPath &&
              read.FrameRate == 60 && read.RenderScale == 4 &&
              read.Anisotropy == 16, "round trip");
        // Saving again to the same file must replace the earlier value of 60, not keep it.
        exact.FrameRate = 30;
        LaunchCore.SaveSettings(path, exact);
        Check(LaunchCore.ReadSettings(path).FrameRate == 30,
              "replace settings");
        // Each out-of-range value, 120 fps, scale 0 and anisotropy 3, must make Validate throw
        // InvalidDataException.
        Reject(() => { var e = new Settings();
            e.FrameRate = 120; e.Validate(); });
        Reject(() => { var e = new Settings();
            e.RenderScale = 0; e.Validate(); });
        Reject(() => { var e = new Settings();
            e.Anisotropy = 3; e.Validate(); });

        // The cases cover an empty argument, a trailing backslash, an embedded quote and a
        // backslash directly before a quote, which are the inputs Windows parsing treats
        // specially.
        string[] args = { "", @"C:\spaces Ω\", "a\"b",
            @"C:\test\file.xbe", @"back\""quote", "normal" };
        foreach (string a in args)
        {
            int count;
            // The leading program token becomes argument 0, so Quote's output must parse back as
            // exactly one more argument, giving a count of 2.
            IntPtr res = CommandLineToArgvW(
                "program " + LaunchCore.Quote(a), out count);
            try
            {
                // Reading a pointer at offset IntPtr.Size fetches the second entry of the returned
                // pointer array.
                Check(count == 2 &&
                    Marshal.PtrToStringUni(
                        Marshal.ReadIntPtr(
                            res, IntPtr.Size)) == a,
                    "argument quoting");
            }
            finally { LocalFree(res); }
        }
        // These variables are set on this process so the loop below can check that none of them
        // reaches the child environment that StartInfo builds.
        Environment.SetEnvironmentVariable(
            "GH_TIMING_FIELDS", "1");
        Environment.SetEnvironmentVariable(
            "GH_PRESENT_INTERVAL", "1");
        Environment.SetEnvironmentVariable(
            "GH_VBLANK_HZ", "119.88");
        Environment.SetEnvironmentVariable(
            "GH_AUDIO_TRACE", "1");
        // Two rates, four scales and five anisotropy levels give the 40 combinations named in the
        // summary.
        foreach (int fps in new[] { 30, 60 })
            foreach (int scale in new[] { 1, 2, 3, 4 })
                foreach (int aniso in new[] { 1, 2, 4, 8, 16 })
                {
                    Settings e = new Settings();
                    e.IsoPath = exact.IsoPath;
                    e.FrameRate = fps;
                    e.RenderScale = scale;
                    e.Anisotropy = aniso;
                    // The final false is the non-test profile; the same call with true further
                    // down must add GH_STORAGE_NAME.
                    ProcessStartInfo i =
                        LaunchCore.StartInfo(
                            output, e,
                            @"C:\cache\default.xbe",
                            @"C:\log Ω\report.txt", false);
                    Check(i.EnvironmentVariables[
                              "GH_FRAME_RATE"] ==
                              fps.ToString() &&
                          i.EnvironmentVariables[
                              "GH_RENDER_SCALE"] ==
                              scale.ToString() &&
                          i.EnvironmentVariables[
                              "GH_ANISOTROPY"] ==
                              aniso.ToString(),
                          "option mapping");
                    // Every combination must redirect both streams and set GH_NO_AUDIO_CAPTURE to
                    // 1.
                    Check(i.RedirectStandardOutput &&
                          i.RedirectStandardError &&
                          i.EnvironmentVariables[
                              "GH_NO_AUDIO_CAPTURE"] == "1",
                          "stream/capture policy");
                    foreach (string k in new[] {
                        "GH_TIMING_FIELDS",
                        "GH_PRESENT_INTERVAL",
                        "GH_VBLANK_HZ",
                        "GH_AUDIO_TRACE", "GH_STORAGE_NAME" })
                        Check(!i.EnvironmentVariables
                              .ContainsKey(k),
                              "inherited override: " + k);
                }
        Check(LaunchCore.StartInfo(output, exact, "x", "y",
              true).EnvironmentVariables["GH_STORAGE_NAME"] ==
              "test-run", "test profile");

        // Synthetic XDVDFS image: volume descriptor in sector 32,
        // root directory in sector 33, file data in sector 34.
        byte[] disc = new byte[2048 * 40];
        // The label goes at the start of sector 32 (65536 = 32 × 2048) and again at offset 2028,
        // so its 20 bytes end exactly at the sector boundary.
        byte[] label = Encoding.ASCII.GetBytes(
            "MICROSOFT*XBOX*MEDIA");
        Array.Copy(label, 0, disc, 65536, label.Length);
        Array.Copy(label, 0, disc, 65536 + 2028, label.Length);
        // Offset 20 holds the root directory sector, 33, and offset 24 its size, 2048, written in
        // machine byte order.
        BitConverter.GetBytes(33u).CopyTo(disc, 65536 + 20);
        BitConverter.GetBytes(2048u).CopyTo(disc, 65536 + 24);
        // The single entry stores its start sector at bytes 4 to 7, its size at 8 to 11, its name
        // length at 13 and the name from 14.
        int directory = 2048 * 33;
        BitConverter.GetBytes(34u).CopyTo(disc, directory + 4);
        BitConverter.GetBytes(4u).CopyTo(disc, directory + 8);
        disc[directory + 13] = 11;
        Encoding.ASCII.GetBytes("default.xbe").CopyTo(
            disc, directory + 14);
        // Marking the first and last of the four bytes lets the check confirm both where the read
        // starts and how long it is.
        disc[2048 * 34] = 7;
        disc[2048 * 34 + 3] = 9;
        using (MemoryStream ms = new MemoryStream(disc, false))
        {
            byte[] exe = LaunchCore.ReadExecutable(ms);
            Check(exe.Length == 4 && exe[0] == 7 && exe[3] == 9,
                  "synthetic executable read");
        }
        byte[] bad = (byte[])disc.Clone();
        // Clearing the first label byte must make the header check fail.
        bad[65536] = 0;
        Reject(() => {
            using (MemoryStream m =
                new MemoryStream(bad, false))
                LaunchCore.ReadExecutable(m); });
        bad = (byte[])disc.Clone();
        // A start sector of uint.MaxValue points far beyond the 40-sector image, so the read must
        // be refused as out of bounds.
        BitConverter.GetBytes(uint.MaxValue)
            .CopyTo(bad, directory + 4);
        Reject(() => {
            using (MemoryStream m =
                new MemoryStream(bad, false))
                LaunchCore.ReadExecutable(m); });
        bad = (byte[])disc.Clone();
        // A directory size of uint.MaxValue must also be refused rather than read.
        BitConverter.GetBytes(uint.MaxValue)
            .CopyTo(bad, 65536 + 24);
        Reject(() => {
            using (MemoryStream m =
                new MemoryStream(bad, false))
                LaunchCore.ReadExecutable(m); });
        bad = (byte[])disc.Clone();
        // A self-referential first child must be rejected.
        bad[directory + 14] = 122;
        BitConverter.GetBytes((ushort)8).CopyTo(bad, directory);
        BitConverter.GetBytes((ushort)8).CopyTo(
            bad, directory + 32);
        Reject(() => {
            using (MemoryStream m =
                new MemoryStream(bad, false))
                LaunchCore.ReadExecutable(m); });
        // Unreadable or unsupported discs must leave no session
        // cache.
        string unsupported =
            Path.Combine(output, "synthetic.iso");
        // The image reads cleanly, but PrepareDisc is expected to refuse its four-byte executable
        // with InvalidDataException before it creates the cache folder.
        File.WriteAllBytes(unsupported, disc);
        Reject(() => {
            LaunchCore.PrepareDisc(unsupported,
                Path.Combine(output, "rejected-cache")); });
        Check(!Directory.Exists(Path.Combine(
            output, "rejected-cache")),
            "rejected disc wrote cache");
        // The launcher itself, started from a fresh folder with this image, must save its path
        // and exit non-zero with the revision message, leaving no cache.
        string start = Path.Combine(output, "launcher-start");
        // A full path is used because the child runs in another working directory, and the saved
        // settings must hold this exact string.
        string iso = Path.GetFullPath(unsupported);
        Directory.CreateDirectory(start);
        // The test assembly's own file is started as the launcher, with the quoted image path as
        // its only argument.
        ProcessStartInfo launch = new ProcessStartInfo(
            typeof(LauncherTests).Assembly.Location,
            LaunchCore.Quote(iso));
        launch.UseShellExecute = false;
        launch.RedirectStandardOutput = true;
        launch.RedirectStandardError = true;
        launch.WorkingDirectory = start;
        // The check expects RunProcess to leave the child's error output in stderr.txt inside
        // start, alongside settings.json.
        Check(LaunchCore.RunProcess(launch, start).Result != 0 &&
              File.ReadAllText(Path.Combine(start, "stderr.txt"))
                  .Contains("Unsupported game revision") &&
              LaunchCore.ReadSettings(Path.Combine(start,
                  "settings.json")).IsoPath == iso &&
              !Directory.Exists(Path.Combine(start, "cache")),
              "launcher start");
        // Removing the folder and files lets the next run start again from defaults and an empty
        // launcher folder.
        Directory.Delete(start, true);
        File.Delete(unsupported);
        File.Delete(path);
        // This is reached only when every check above has passed, so the file records a passing
        // run.
        File.WriteAllText(Path.Combine(
            output, "launcher-tests.txt"),
            "PASS: defaults; atomic settings roundtrip; invalid " +
            "options; Windows argument quoting; 40 option " +
            "combinations; inherited timing/diagnostic isolation; " +
            "test-profile confinement; synthetic XDVDFS read; " +
            "malformed header/bounds/cycle; unsupported revision " +
            "leaves no cache; launcher start saves the image " +
            "and refuses its revision.\r\n");
    }
}

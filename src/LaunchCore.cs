/*
 * Loads and checks launcher settings, pulls default.xbe out of an extracted Xbox game-partition
 * image, and starts a native executable with those settings. ReadSettings and SaveSettings
 * round-trip Settings as JSON, and both validate it. PrepareDisc opens the image and has
 * ReadExecutable walk the root directory to find default.xbe. It then compares the file's SHA-256
 * with XbeHash and caches the bytes. StartInfo builds the command line and GH_ environment from
 * Settings and the cached path, and RunProcess runs it while copying its output into log files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public sealed class Settings
{
 public string IsoPath = "";
 public int RenderScale = 3;
 public int FrameRate = 30;
 public int Anisotropy = 1;
 /// <summary>
 /// Throws on any value outside the allowed sets, and replaces a null IsoPath with an empty string
 /// instead of rejecting it.
 /// </summary>
 public void Validate()
 {
  if (RenderScale < 1 || RenderScale > 4 || (FrameRate != 30 && FrameRate != 60) || (Anisotropy != 1 && Anisotropy != 2 && Anisotropy != 4 && Anisotropy != 8 && Anisotropy != 16)) throw new InvalidDataException("Invalid graphics settings. Choose 1x-4x, 30/60 fps and Original/2x/4x/8x/16x filtering.");
  if (IsoPath == null) IsoPath = "";
 }
}
public static class LaunchCore
{
 public const string XbeHash = "a2a5bbe51ecc11392612bad30ee4238b796d4d0ed7262e7d23dc4120388294b1";
 /// <summary>
 /// Produces lower-case hex with no separators, the same form as XbeHash, so the two compare with
 /// plain string equality.
 /// </summary>
 public static string Hash(byte[] bytes) { using (SHA256 h = SHA256.Create()) { return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); } }
 public static Settings ReadSettings(string file)
 {
  // A missing file yields defaults, while an existing file that deserializes to null is rejected
  // below.
  Settings s = File.Exists(file) ? new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(file)) : new Settings();
  if (s == null) throw new InvalidDataException("The settings file is empty.");
  s.Validate(); return s;
 }
 public static void SaveSettings(string file, Settings s)
 {
  // Writing to a uniquely named temp file and then swapping it in leaves the old settings intact
  // if the write fails. The finally removes the temp file if the swap never happened.
  s.Validate(); string temp = file + ".tmp-" + Guid.NewGuid().ToString("N");
  try
  {
   File.WriteAllText(temp, new JavaScriptSerializer().Serialize(s), new UTF8Encoding(false));
   if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
  }
  finally { if (File.Exists(temp)) File.Delete(temp); }
 }
 static byte[] ReadAt(Stream f, long offset, int count)
 {
  // Comparing offset with Length minus count avoids overflow in offset plus count. With a length
  // of 10000 and a count of 2048, offsets up to 7952 pass.
  if (offset < 0 || count < 0 || offset > f.Length - count) throw new InvalidDataException("Disc entry extends beyond the image.");
  f.Position = offset; byte[] b = new byte[count]; int got = 0, read;
  while (got < count && (read = f.Read(b, got, count - got)) != 0) got += read;
  if (got != count) throw new EndOfStreamException("Short disc read.");
  return b;
 }
 public static byte[] ReadExecutable(Stream disc)
 {
  // Sector 32 at 2048 bytes per sector starts at 65536. Its magic string must appear at both byte
  // 0 and byte 2028.
  byte[] sector = ReadAt(disc, 65536, 2048);
  byte[] m = Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA");
  for (int i = 0; i < 20; i++) if (sector[i] != m[i] || sector[2028+i] != m[i]) throw new InvalidDataException("Use an extracted Xbox game-partition ISO (XDVDFS at sector 32). Full-disc and compressed images are not supported.");
  uint lba = BitConverter.ToUInt32(sector, 20), size = BitConverter.ToUInt32(sector, 24);
  if (size < 14 || size > 16*1024*1024) throw new InvalidDataException("Invalid disc root directory.");
  // Multiplying by 2048L keeps the byte offset in 64 bits, so large sector numbers do not wrap.
  byte[] root = ReadAt(disc, lba*2048L, (int)size);
  // Entries form a binary tree. Offsets are pushed as byte positions, and seen stops a looping
  // tree from spinning forever.
  Stack<int> stack = new Stack<int>(); HashSet<int> seen = new HashSet<int>(); stack.Push(0);
  while (stack.Count != 0)
  {
   int off = stack.Pop(); if (!seen.Add(off)) throw new InvalidDataException("Cyclic disc directory."); if (off < 0 || off > root.Length-14) throw new InvalidDataException("Invalid disc directory offset.");
   ushort left = BitConverter.ToUInt16(root, off), right = BitConverter.ToUInt16(root, off+2);
   // An entry whose left link is 0xffff is skipped.
   if (left == 0xffff) continue;
   int len = root[off+13]; if (off+14+len > root.Length) throw new InvalidDataException("Invalid disc filename length.");
   string name = Encoding.ASCII.GetString(root, off+14, len);
   if (string.Equals(name, "default.xbe", StringComparison.OrdinalIgnoreCase))
   {
    uint file = BitConverter.ToUInt32(root, off+4), n = BitConverter.ToUInt32(root, off+8);
    // Rejects an entry with attribute bit 16 set, or an entry whose size is zero or above 64 MiB.
    if ((root[off+12] & 16) != 0 || n == 0 || n > 64*1024*1024) throw new InvalidDataException("Invalid default.xbe entry.");
    return ReadAt(disc, file*2048L, (int)n);
   }
   // Child links count 4-byte units, so link 3 means byte 12. Only this root table is searched,
   // and pushing right first makes the left subtree pop first.
   if (right != 0) stack.Push(right*4);
   if (left != 0) stack.Push(left*4);
  }
  throw new InvalidDataException("This image has no default.xbe in its root directory.");
 }
 public static string PrepareDisc(string iso, string cache)
 {
  byte[] exe; using (FileStream disc = new FileStream(iso, FileMode.Open, FileAccess.Read, FileShare.Read)) exe = ReadExecutable(disc);
  // The hash is checked before anything is written to the cache.
  if (Hash(exe) != XbeHash) throw new InvalidDataException("Unsupported game revision. This preview requires the documented USA release. No game files were changed.");
  Directory.CreateDirectory(cache); string xbe = Path.Combine(cache, "default.xbe");
  // The cached copy is rewritten only when it is missing or its hash differs.
  if (!File.Exists(xbe) || Hash(File.ReadAllBytes(xbe)) != XbeHash) File.WriteAllBytes(xbe, exe);
  return xbe;
 }
 public static async Task<int> RunProcess(ProcessStartInfo info, string logs)
 {
  using(FileStream sout=new FileStream(Path.Combine(logs,"stdout.txt"),FileMode.Create,FileAccess.Write,FileShare.Read))
  using(FileStream serr=new FileStream(Path.Combine(logs,"stderr.txt"),FileMode.Create,FileAccess.Write,FileShare.Read))
  using(Process p=Process.Start(info))
  {
   // Drain both pipes while waiting. A synchronous ReadToEnd after WaitForExit can
   // deadlock if diagnostics exceed the pipe buffer.
   await Task.WhenAll(p.StandardOutput.BaseStream.CopyToAsync(sout),
                      p.StandardError.BaseStream.CopyToAsync(serr),
                      Task.Run(delegate { p.WaitForExit(); }));
   return p.ExitCode;
  }
 }
 public static string Quote(string arg)
 {
  if (arg.IndexOf('\0') >= 0) throw new ArgumentException("NUL in argument");
  var sb = new StringBuilder("\"");
  int slashes = 0;
  foreach (char c in arg)
  {
   if (c == '\\') { slashes++; continue; }
   // A quote gets twice the preceding backslashes plus one, so a\"b becomes "a\\\"b".
   if (c == '"') sb.Append('\\', slashes * 2 + 1); else sb.Append('\\', slashes);
   sb.Append(c); slashes = 0;
  }
  // Trailing backslashes are doubled so they do not escape the closing quote, so C:\dir\ becomes
  // "C:\dir\\".
  return sb.Append('\\', slashes * 2).Append('"').ToString();
 }
 public static ProcessStartInfo StartInfo(string root, Settings s, string xbe, string log, bool test)
 {
  s.Validate(); string exe = Path.Combine(root, "build", "native", "ghoulies-native.exe");
  ProcessStartInfo info = new ProcessStartInfo(exe);
  info.UseShellExecute = false; info.CreateNoWindow = true; info.RedirectStandardOutput = true; info.RedirectStandardError = true;
  info.WorkingDirectory = Path.GetDirectoryName(info.FileName);
  info.Arguments = Quote(xbe)+" "+Quote(log)+" 43200";
  // Keys are collected first because the dictionary cannot change while it is being enumerated.
  // Removing inherited GH_ variables leaves only the values set below.
  List<string> stale = new List<string>(); foreach(string k in info.EnvironmentVariables.Keys) if(k.StartsWith("GH_",StringComparison.OrdinalIgnoreCase)) stale.Add(k); foreach(string k in stale) info.EnvironmentVariables.Remove(k);
  // GetFullPath resolves against the launcher's current directory, because the child runs in the
  // executable's folder.
  info.EnvironmentVariables["GH_ISO_PATH"]=Path.GetFullPath(s.IsoPath); info.EnvironmentVariables["GH_RENDER_SCALE"]=s.RenderScale.ToString(); info.EnvironmentVariables["GH_ANISOTROPY"]=s.Anisotropy.ToString(); info.EnvironmentVariables["GH_FRAME_RATE"]=s.FrameRate.ToString(); info.EnvironmentVariables["GH_PRESENT"]="1"; info.EnvironmentVariables["GH_KEYBOARD"]="1"; info.EnvironmentVariables["GH_NO_FRAMES"]="1"; info.EnvironmentVariables["GH_NO_AUDIO_CAPTURE"]="1";
  if(test) info.EnvironmentVariables["GH_STORAGE_NAME"]="test-run"; return info;
 }
}

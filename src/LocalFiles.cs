/*
 * Keeps the ten most recent media paths as JSON in one folder, newest first, and refuses to write
 * over any of them. Save writes a whole file through a temporary file beside the target, so a
 * failed write never leaves a partial file. Test checks these rules for the self-test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

sealed class LocalFiles {
  private const int Kept = 10;
  private readonly string file;
  public LocalFiles(string folder) { file = Path.Combine(folder, "recent.json"); }
  /// <summary>
  /// The variable's value when it is set, else the product's folder under local application data.
  /// </summary>
  public static string DataFolder(string variable, string product) {
    return Environment.GetEnvironmentVariable(variable) ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), product);
  }
  public static string PathFor(string path) { return Path.GetFullPath(path); }
  public List<string> Recent() {
    return File.Exists(file) ? new JavaScriptSerializer().Deserialize<List<string>>(File.ReadAllText(file)) : new List<string>();
  }
  /// <summary>
  /// An earlier entry for the same path, in any case, is dropped; entries of missing files stay.
  /// </summary>
  public void Record(string path) {
    string local = PathFor(path);
    List<string> list = Recent();
    list.RemoveAll(entry => entry.Equals(local, StringComparison.OrdinalIgnoreCase));
    list.Insert(0, local);
    Keep(list.Take(Kept).ToList());
  }
  public void Clear() { Keep(new List<string>()); }
  private void Keep(List<string> list) {
    Directory.CreateDirectory(Path.GetDirectoryName(file));
    byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(list));
    Save(file, stream => stream.Write(data, 0, data.Length));
  }
  public void CheckOutput(string path) {
    string local = PathFor(path);
    if (Recent().Any(entry => entry.Equals(local, StringComparison.OrdinalIgnoreCase))) throw new IOException("Choose a new file to preserve the original.");
  }
  /// <summary>
  /// The target is created or replaced only after write returns; the temporary file is removed
  /// either way.
  /// </summary>
  public static void Save(string path, Action<Stream> write) {
    string target = PathFor(path), temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try {
      using (FileStream stream = new FileStream(temp, FileMode.CreateNew)) write(stream);
      if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
    } finally { if (File.Exists(temp)) File.Delete(temp); }
  }
  public static void Assert(bool condition, string check) { if (!condition) throw new InvalidOperationException("Self-test check failed: " + check); }
  public static void Test(string root) {
    string folder = Path.Combine(root, "history");
    LocalFiles store = new LocalFiles(folder);
    for (int i = 0; i < 55; ++i) store.Record(Path.Combine(root, "media-" + i + ".wav"));
    List<string> recent = store.Recent();
    Assert(recent.Count == Kept && recent[0] == PathFor(Path.Combine(root, "media-54.wav")) && recent[9] == PathFor(Path.Combine(root, "media-45.wav")), "history limit");
    string again = recent[4];
    store.Record(again); recent = store.Recent();
    Assert(recent.Count == Kept && recent[0] == again && recent.Count(entry => entry == again) == 1, "history order");
    Assert(new LocalFiles(folder).Recent().SequenceEqual(recent), "history reload");
    bool refused = false;
    try { store.CheckOutput(again); } catch (IOException) { refused = true; }
    store.CheckOutput(Path.Combine(root, "new.wav"));
    Assert(refused, "protected history");
    store.Clear();
    Assert(store.Recent().Count == 0, "clear history");
    string saved = Path.Combine(folder, "save.bin"), failed = Path.Combine(folder, "failed.bin");
    Save(saved, stream => stream.Write(new byte[] { 1, 2, 3 }, 0, 3));
    bool thrown = false;
    try { Save(failed, stream => { stream.WriteByte(1); throw new IOException("write failed"); }); } catch (IOException) { thrown = true; }
    Assert(File.ReadAllBytes(saved).SequenceEqual(new byte[] { 1, 2, 3 }) && thrown && !File.Exists(failed) && Directory.GetFiles(folder, "*.tmp").Length == 0, "whole-file save");
  }
}

/*
 * Parses a RIFF WAV header once in the constructor, keeping the format fields and where the sample
 * data lies. Two readers then use that data: Peaks scans every frame into a per-column amplitude
 * overview, and Export copies a frame-aligned byte range into a newly built WAV. Both open the
 * file through Source, which stops if the file's size or last-write time has changed since
 * construction. Test builds small files and checks these paths end to end.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

sealed class WaveAudio {
  public readonly string PathName;
  /// <summary>
  /// Byte position of the first data chunk's samples; it stays zero until one is found, which is
  /// also how later data chunks are ignored.
  /// </summary>
  private readonly long dataOffset;
  private readonly long frames;
  private readonly int bits;
  private readonly int rate;
  private readonly int channels;
  private readonly int frameBytes;
  private readonly ushort format;
  /// <summary>
  /// Raw bytes of the first fmt chunk, which Export writes back unchanged, including any bytes past
  /// the first 16.
  /// </summary>
  private readonly byte[] header;
  private readonly DateTime written;
  private readonly long fileSize;
  public double Seconds { get { return (double)frames / rate; } }
  private static string Id(BinaryReader r) { return Encoding.ASCII.GetString(r.ReadBytes(4)); }
  public WaveAudio(string path) {
    PathName = LocalFiles.PathFor(path);
    written = File.GetLastWriteTimeUtc(PathName);
    using (FileStream stream = File.OpenRead(PathName))
    using (BinaryReader r = new BinaryReader(stream)) {
      fileSize = stream.Length;
      if (Id(r) != "RIFF") throw new InvalidDataException("Select an uncompressed RIFF WAV file.");
      // The RIFF size excludes the 8-byte tag and size field, so adding 8 gives where the RIFF
      // content ends; that end must fit inside the file.
      long end = (long)r.ReadUInt32() + 8;
      if (end > fileSize || Id(r) != "WAVE") throw new InvalidDataException("Incomplete WAV file.");
      long size = 0;
      while (stream.Position + 8 <= end) {
        string id = Id(r); long n = r.ReadUInt32(); long next = stream.Position + n;
        if (next > end) throw new InvalidDataException("Incomplete WAV chunk.");
        if (id == "fmt " && header == null) {
          if (n < 16 || n > 65553) throw new InvalidDataException("Invalid WAVE format descriptor.");
          header = r.ReadBytes((int)n);
          format = BitConverter.ToUInt16(header, 0); channels = BitConverter.ToUInt16(header, 2);
          rate = BitConverter.ToInt32(header, 4); frameBytes = BitConverter.ToUInt16(header, 12); bits = BitConverter.ToUInt16(header, 14);
        } else if (id == "data" && dataOffset == 0) { dataOffset = stream.Position; size = n; }
        // An odd-length chunk is followed by one pad byte; unknown chunks are skipped the same
        // way.
        stream.Position = next + (n & 1);
      }
      // Block align must equal channels times bytes per sample, e.g. 2 channels of 16 bits need 4.
      if (!((format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32)) || (format == 3 && (bits == 32 || bits == 64))) ||
        channels < 1 || rate <= 0 || frameBytes != channels * (bits / 8)) throw new InvalidDataException("Waveform and trim support PCM and floating-point WAV files.");
      // A partial trailing frame is rejected, so frames times frameBytes always equals the data
      // length.
      if (size == 0 || size % frameBytes != 0) throw new InvalidDataException("Incomplete audio frames.");
      frames = size / frameBytes;
    }
  }
  private FileStream Source() {
    FileStream stream = File.OpenRead(PathName);
    if (fileSize != stream.Length || File.GetLastWriteTimeUtc(PathName) != written) { stream.Dispose(); throw new IOException("The file has changed. Reopen it before editing."); }
    stream.Position = dataOffset; return stream;
  }
  /// <summary>
  /// Maps one sample to about -1..1: 8-bit is unsigned around 128, so 64 gives -0.5; wider integers
  /// are signed and divided by 2 to the power of bits minus 1.
  /// </summary>
  private double Read(BinaryReader r) {
    if (format == 3) return bits == 32 ? r.ReadSingle() : r.ReadDouble();
    if (bits == 8) return (r.ReadByte() - 128) / 128.0;
    if (bits == 16) return r.ReadInt16() / 32768.0;
    // Little-endian 24-bit: the low two bytes are read unsigned and the signed top byte is shifted
    // by 16, so bytes 0, 0, 192 give -4194304, which is -0.5.
    if (bits == 24) return ((r.ReadUInt16() + (r.ReadSByte() << 16)) / 8388608.0);
    return r.ReadInt32() / 2147483648.0;
  }
  /// <summary>
  /// Each column holds the largest absolute sample of any channel among its frames, capped at 1;
  /// NaN samples are skipped.
  /// </summary>
  public double[] Peaks(int width, CancellationToken cancel) {
    if (width < 1) return new double[0];
    double[] peaks = new double[width];
    using (FileStream stream = Source()) {
      using (BinaryReader r = new BinaryReader(stream)) {
        for (long i = 0; i < frames; ++i) {
          if ((i & 4095) == 0) cancel.ThrowIfCancellationRequested();
          // Frame i lands in column i times width over frames, e.g. frame 6000 of 8000 with 8
          // columns goes to column 6.
          int slot = (int)(i * width / frames);
          for (int ch = 0; ch < channels; ++ch) { double v = Math.Abs(Read(r)); if (!double.IsNaN(v)) peaks[slot] = Math.Max(peaks[slot], Math.Min(1, v)); }
        }
      }
    }
    return peaks;
  }
  public void Export(string path, double start, double end) {
    if (!Path.GetExtension(path).Equals(".wav", StringComparison.OrdinalIgnoreCase)) throw new IOException("Use a WAV file name.");
    if (PathName.Equals(LocalFiles.PathFor(path), StringComparison.OrdinalIgnoreCase)) throw new IOException("Choose a new file to preserve the original.");
    if (!(start >= 0) || !(end > start) || !(start < Seconds) || !(end <= Seconds)) throw new IOException("Mark a start and an end within this recording.");
    // Rounding to frames: 0.25 s and 0.75 s at 8000 Hz give frames 2000 and 6000, which is 16000
    // bytes at 4 bytes per frame.
    long first = (long)Math.Round(start * rate), last = (long)Math.Round(end * rate), size = (last - first) * frameBytes;
    // Close times can round to the same frame, e.g. 0.0001 s and 0.00012 s at 8000 Hz both give
    // frame 1.
    if (size <= 0) throw new IOException("The selection needs at least one audio frame.");
    // The total is 4 for WAVE, then the fmt header, body and pad, a 12-byte fact chunk for
    // floating point, the data header, and the data and pad; a 16-byte fmt and 16000 data bytes
    // give 16036.
    long riffSize = 12L + header.Length + (header.Length & 1) + (format == 3 ? 12L : 0) + 8 + size + (size & 1);
    if (riffSize > uint.MaxValue) throw new IOException("This selection exceeds the RIFF format size.");
    // The source is checked before LocalFiles.Save is called, so a changed source throws first.
    using (FileStream input = Source())
    LocalFiles.Save(path, output => {
      using (BinaryWriter w = new BinaryWriter(output, Encoding.ASCII, true)) {
      Action<string> write = t => w.Write(Encoding.ASCII.GetBytes(t));
      write("RIFF"); w.Write((uint)riffSize); write("WAVE");
      write("fmt "); w.Write(header.Length); w.Write(header);
      if ((header.Length & 1) == 1) w.Write((byte)0);
      if (format == 3) { write("fact"); w.Write(4); w.Write((uint)(last - first)); }
      write("data"); w.Write((uint)size);
      input.Position = dataOffset + first * frameBytes;
      byte[] buffer = new byte[81920]; long left = size;
      // A read that returns no bytes before the selection is fully copied throws.
      while (left > 0) { int n = input.Read(buffer, 0, (int)Math.Min(left, buffer.Length)); if (n <= 0) throw new EndOfStreamException(); w.Write(buffer, 0, n); left -= n; }
      if ((size & 1) == 1) w.Write((byte)0);
      }
    });
  }
  public static void Test(string root) {
    LocalFiles.Test(root);
    string path = Path.Combine(root, "test.wav"), output = Path.Combine(root, "trim.wav");
    using (BinaryWriter w = new BinaryWriter(File.Create(path))) {
      Action<string> write = t => w.Write(Encoding.ASCII.GetBytes(t));
      write("RIFF"); w.Write(32036); write("WAVEfmt "); w.Write(16); w.Write((short)1); w.Write((short)2);
      w.Write(8000); w.Write(32000); w.Write((short)4); w.Write((short)16); write("data"); w.Write(32000);
      // The left channel ramps from -4000 to 3999 and the right is 0, then 24000, so column 0
      // peaks at 4000/32768, about 0.122, and column 6 at about 0.732.
      for (int i = 0; i < 8000; ++i) { w.Write((short)(i - 4000)); w.Write((short)(i < 4000 ? 0 : 24000)); }
    }
    WaveAudio wav = new WaveAudio(path);
    double[] peaks = wav.Peaks(8, CancellationToken.None);
    LocalFiles.Assert(peaks[0] > 0.1 && peaks[0] < 0.13 && peaks[6] > 0.7 && peaks[6] < 0.75, "channel peaks");
    LocalFiles.Assert(wav.Seconds == 1, "duration");
    wav.Export(output, 0.25, 0.75);
    LocalFiles.Assert(new WaveAudio(output).Seconds == 0.5, "trim length");
    using (BinaryReader r = new BinaryReader(File.OpenRead(output))) {
      // Byte 44 holds source frame 2000 (-2000, 0), and the last frame is source frame 5999 (1999,
      // 24000).
      r.BaseStream.Position = 44; LocalFiles.Assert(r.ReadInt16() == -2000 && r.ReadInt16() == 0, "first frame");
      r.BaseStream.Position = r.BaseStream.Length - 4; LocalFiles.Assert(r.ReadInt16() == 1999 && r.ReadInt16() == 24000, "last frame");
    }
    bool protectedEdit = false;
    try { wav.Export(path, 0, 0.5); } catch (IOException) { protectedEdit = true; }
    LocalFiles.Assert(protectedEdit && new WaveAudio(path).Seconds == 1, "protected source");
    bool invalidEdit = false;
    File.WriteAllText(Path.Combine(root, "invalid.wav"), "wrong");
    try { new WaveAudio(Path.Combine(root, "invalid.wav")); } catch (InvalidDataException) { invalidEdit = true; }
    LocalFiles.Assert(invalidEdit, "malformed media");
    // Each file holds three mono frames of -0.5 in one encoding; 32 and 64 bits are written as
    // floating point.
    foreach (int depth in new[] { 8, 16, 24, 32, 64 }) {
      int bytes = depth / 8; string sample = Path.Combine(root, "sample-" + depth + ".wav");
      using (BinaryWriter sw = new BinaryWriter(File.Create(sample))) {
        Action<string> write = t => sw.Write(Encoding.ASCII.GetBytes(t));
        write("RIFF"); sw.Write(36 + bytes * 3 + (bytes & 1)); write("WAVEfmt "); sw.Write(16);
        sw.Write((short)(depth >= 32 ? 3 : 1)); sw.Write((short)1); sw.Write(8000); sw.Write(8000 * bytes);
        sw.Write((short)bytes); sw.Write((short)depth); write("data"); sw.Write(bytes * 3);
        for (int i = 0; i < 3; ++i) {
          if (depth == 8) sw.Write((byte)64);
          if (depth == 16) sw.Write((short)-16384);
          if (depth == 24) sw.Write(new byte[] { 0, 0, 192 });
          if (depth == 32) sw.Write(-.5F);
          if (depth == 64) sw.Write(-.5);
        }
        if ((bytes & 1) == 1) sw.Write((byte)0);
      }
      WaveAudio audio = new WaveAudio(sample);
      // With 3 frames over 2 columns, only frame 2 lands in column 1.
      LocalFiles.Assert(audio.Peaks(2, CancellationToken.None)[1] == .5, "sample resolution " + depth);
      string copy = Path.Combine(root, "copy-" + depth + ".wav");
      audio.Export(copy, 0, audio.Seconds);
      LocalFiles.Assert(new WaveAudio(copy).Seconds == audio.Seconds, "sample export " + depth);
    }
  }
}

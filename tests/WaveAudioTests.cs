/*
 * Tests WaveAudio on silent WAV files written to fresh temporary folders.
 */
using System;
using System.IO;
using Xunit;

public class WaveAudioTests {
  static string NewFolder() { string folder = Path.Combine(Path.GetTempPath(), "flick-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); return folder; }
  /// <summary>
  /// A 16-bit PCM WAV at 8000 Hz with the given channels and data bytes of silence.
  /// </summary>
  static string Wave(string folder, string name, short channels, int dataBytes) {
    string path = Path.Combine(folder, name);
    using (BinaryWriter w = new BinaryWriter(File.Create(path))) {
      // The RIFF size 36 + dataBytes is the file length less 8, since the header is 44 bytes.
      w.Write("RIFF".ToCharArray()); w.Write(36 + dataBytes); w.Write("WAVEfmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write(channels);
      // Byte rate is 8000 × 2 bytes × channels; block align is one frame.
      w.Write(8000); w.Write(16000 * channels); w.Write((short)(2 * channels)); w.Write((short)16); w.Write("data".ToCharArray()); w.Write(dataBytes);
      w.Write(new byte[dataBytes]);
    }
    return path;
  }

  [Fact]
  public void SelfTestPasses() { WaveAudio.Test(NewFolder()); }

  [Fact]
  public void ExportRefusesChangedSourceAndSelectionOutsideRecording() {
    string folder = NewFolder(), output = Path.Combine(folder, "out.wav");
    WaveAudio wav = new WaveAudio(Wave(folder, "source.wav", 1, 16000));
    // 16000 mono bytes are 8000 frames, or one second, so 0.5 to 1.5 runs past the end and 0.5 to
    // 0.5 is empty.
    Assert.StartsWith("Mark a start and an end", Assert.Throws<IOException>(() => wav.Export(output, 0.5, 1.5)).Message);
    Assert.StartsWith("Mark a start and an end", Assert.Throws<IOException>(() => wav.Export(output, 0.5, 0.5)).Message);
    // The rewrite halves the source; 0 to 0.5 still fits, yet the export is refused as changed and
    // writes nothing.
    Wave(folder, "source.wav", 1, 8000);
    Assert.StartsWith("The file has changed", Assert.Throws<IOException>(() => wav.Export(output, 0, 0.5)).Message);
    Assert.False(File.Exists(output));
  }

  [Fact]
  public void PartialLastFrameIsRefused() {
    string folder = NewFolder();
    // Stereo frames are 4 bytes, so 6 data bytes leave 2 over.
    Assert.Equal("Incomplete audio frames.", Assert.Throws<InvalidDataException>(() => new WaveAudio(Wave(folder, "partial.wav", 2, 6))).Message);
  }
}

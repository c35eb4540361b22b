/*
 * Checks that recorded paths compare ignoring case, both in the history list and in the output
 * check.
 */
using System;
using System.IO;
using Xunit;

public class LocalFilesTests {
  [Fact]
  public void RecentPathsCompareIgnoringCase() {
    string folder = Path.Combine(Path.GetTempPath(), "flick-" + Guid.NewGuid().ToString("N"));
    LocalFiles store = new LocalFiles(folder);
    Assert.Empty(store.Recent());
    // Recording CLIP.wav drops the earlier clip.wav and puts the new spelling first.
    store.Record(Path.Combine(folder, "clip.wav")); store.Record(Path.Combine(folder, "other.wav")); store.Record(Path.Combine(folder, "CLIP.wav"));
    Assert.Equal(new[] { Path.Combine(folder, "CLIP.wav"), Path.Combine(folder, "other.wav") }, store.Recent());
    Assert.Throws<IOException>(() => store.CheckOutput(Path.Combine(folder, "Other.WAV")));
  }
}

/*
 * Exercises the feedback dialog through its controls, found by type and accessible name or label,
 * calling Application.DoEvents after each action so the window handles its messages before the
 * checks. Each test uses a fresh temporary data folder. The send test runs the FeedbackServer from
 * this program on a free loopback port and points SUITE_FEEDBACK_URL at it, clearing the variable
 * afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Productivity;
using Xunit;

// Drives the dialog as FeedbackWindow.Open builds it; needs a display, such as Xvfb's.
public class FeedbackWindowTests {
  static string NewFolder() { return Path.Combine(Path.GetTempPath(), "feedback-" + Guid.NewGuid().ToString("N")); }
  static FeedbackWindow Show(string root) { FeedbackWindow window = new FeedbackWindow("Flick", root); window.Show(); Application.DoEvents(); return window; }
  static T Find<T>(Control parent, Func<T, bool> match) where T : Control {
    foreach (Control child in parent.Controls) {
      // The search is depth-first in control order. A child is checked before its own children,
      // and a child of the right type that fails the match is still searched inside.
      T found = child as T != null && match((T)child) ? (T)child : Find(child, match);
      if (found != null) return found;
    }
    return null;
  }
  static TextBox Draft(Control window) { return Find<TextBox>(window, box => box.AccessibleName == "Feedback"); }
  static ComboBox Saved(Control window) { return Find<ComboBox>(window, box => box.AccessibleName == "Saved feedback"); }
  static void Click(Control window, string label) { Find<Button>(window, button => button.Text == label).PerformClick(); Application.DoEvents(); }
  static string Status(Control window, string start) { Label label = Find<Label>(window, found => found.Text.StartsWith(start)); return label == null ? null : label.Text; }
  /// <summary>
  /// Messages are pumped while waiting so that work the window queues to its message loop can
  /// finish; Wait then rethrows any failure of the send.
  /// </summary>
  static void Send(FeedbackWindow window) { Task sent = window.SendReport(); while (!sent.IsCompleted) Application.DoEvents(); sent.Wait(); }

  [Fact]
  public void SaveOnDeviceListsTheReport() {
    string root = NewFolder();
    using (FeedbackWindow window = Show(root)) {
      Click(window, "Save on device");
      Assert.NotNull(Status(window, "Write your feedback first."));
      Draft(window).Text = "An older report.";
      Click(window, "Save on device");
      Draft(window).Text = "The timeline skips at the end.";
      Click(window, "Save on device");
      Assert.Equal("", Draft(window).Text);
      // The first click had an empty draft and only showed a message, so two reports were saved;
      // the read-only box shows the newest.
      Assert.Equal(2, Saved(window).Items.Count);
      Assert.NotNull(Find<TextBox>(window, box => box.AccessibleName == "Saved report" && box.Text == "The timeline skips at the end."));
    }
    // A new window over the same folder reloads both reports from feedback.json.
    using (FeedbackWindow again = Show(root)) {
      Assert.Equal(2, Saved(again).Items.Count);
      Assert.NotNull(Find<TextBox>(again, box => box.AccessibleName == "Saved report" && box.Text == "The timeline skips at the end."));
    }
  }

  [Fact]
  public void SendFeedbackReachesTheServerOrKeepsTheDraft() {
    TcpListener probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
    // Port 0 lets the system pick a free port, which is released here and then given to the
    // server.
    int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
    string address = "http://127.0.0.1:" + port + "/", kept = NewFolder();
    try {
      using (HttpListener server = FeedbackServer.Start(address, kept))
      using (FeedbackWindow window = Show(NewFolder())) {
        Environment.SetEnvironmentVariable("SUITE_FEEDBACK_URL", address);
        Draft(window).Text = "Please add a loop button.";
        Send(window);
        Assert.NotNull(Status(window, "Feedback received. Thank you."));
        Assert.Equal("", Draft(window).Text);
        string[] reports = File.ReadAllLines(Path.Combine(kept, "reports.jsonl"));
        Assert.Single(reports);
        Assert.Contains("Please add a loop button.", reports[0]);
      }
      // The server's listener is closed by now while the variable still names its address, so the
      // send fails and the draft must stay.
      using (FeedbackWindow window = Show(NewFolder())) {
        Draft(window).Text = "Nobody is listening.";
        Send(window);
        Assert.NotNull(Status(window, "Delivery unconfirmed"));
        Assert.Equal("Nobody is listening.", Draft(window).Text);
      }
    } finally { Environment.SetEnvironmentVariable("SUITE_FEEDBACK_URL", null); }
  }

  [Fact]
  public void CopyToSharePutsTheReportOnTheClipboard() {
    using (FeedbackWindow window = Show(NewFolder())) {
      Find<TextBox>(window, box => box.AccessibleName == "Your name (optional)").Text = " Ana ";
      Draft(window).Text = "Crashes on open.";
      Click(window, "Copy to share");
      // The name is trimmed, the report is labelled Issue although no kind was chosen, and the
      // lines are joined with CRLF.
      Assert.Equal("Flick · Issue\r\nAna\r\nCrashes on open.", Clipboard.GetText());
    }
  }

  [Fact]
  public void UnreadableSavedFeedbackIsReported() {
    string root = NewFolder();
    Directory.CreateDirectory(root);
    // Text that is not JSON makes reading the saved list fail; the window must report it rather
    // than throw.
    File.WriteAllText(Path.Combine(root, "feedback.json"), "not json");
    using (FeedbackWindow window = Show(root)) Assert.NotNull(Status(window, "Could not read saved feedback"));
  }

  [Fact]
  public void PoppyPageOpensTheShippedPage() {
    System.Diagnostics.ProcessStartInfo page = FeedbackWindow.PoppyPage();
    Assert.True(page.UseShellExecute);
    string folder = AppDomain.CurrentDomain.BaseDirectory;
    Assert.True(File.Exists(Path.Combine(folder, "Flick.exe")));
    Assert.Equal(Path.Combine(folder, "Poppy Help.html"), page.FileName);
    Assert.Contains("<h1>Flick help</h1>", File.ReadAllText(page.FileName));
  }
}

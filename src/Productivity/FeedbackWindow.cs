/*
 * Builds a single-column feedback dialog where the user picks a type and writes a message and an
 * optional name. The report can then be sent through a submit delegate, saved through
 * SuiteFeedback, or copied to the clipboard. The sending flag blocks a second send, and closing by
 * the user, while a submission is awaited. pending keeps the same FeedbackSubmission across
 * retries while type, name and text stay unchanged. The saved list below the actions is reloaded
 * when the window is first shown and after each save.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Productivity {
  sealed class FeedbackWindow : Form {
    /// <summary>
    /// MaxLength 0 removes the Windows Forms length limit.
    /// </summary>
    private static TextBox TextArea(string label, bool readOnly) { return new TextBox { Multiline = true, AcceptsReturn = true, MaxLength = 0, ReadOnly = readOnly, ScrollBars = ScrollBars.Vertical, AccessibleName = label }; }
    private static Button ActionButton(string label, Action action) {
      Button button = new Button { Text = label, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(6, 3, 6, 3) };
      button.Click += delegate { action(); };
      return button;
    }
    private static void Row(TableLayoutPanel table, Control item, float weight) {
      // Rows are appended in call order, so the order of Row calls is the on-screen order; weight
      // 0 sizes a row to its content, and other rows share the remaining height by percent, 55 for
      // the draft and 45 for the preview.
      int row = table.RowCount++; table.RowStyles.Add(weight == 0 ? new RowStyle(SizeType.AutoSize) : new RowStyle(SizeType.Percent, weight));
      item.Dock = DockStyle.Fill; table.Controls.Add(item, 0, row);
    }

    private readonly SuiteFeedback store; private readonly string product; private readonly Func<FeedbackSubmission, Task<bool>> submit;
    private readonly FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true }; private readonly Button send;
    private FeedbackSubmission pending; private bool sending;
    private readonly ComboBox kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, saved = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Saved feedback" };
    private readonly TextBox author = new TextBox { MaxLength = 0, AccessibleName = "Your name (optional)" }, draft = TextArea("Feedback", false), preview = TextArea("Saved report", true);
    private readonly Label status = new Label { AutoSize = true };

    /// <summary>
    /// Defaults to each submission's own SendAsync; the other constructor takes any delegate that
    /// reports delivery as true or false.
    /// </summary>
    internal FeedbackWindow(string app, string root) : this(app, root, report => report.SendAsync()) { }
    internal FeedbackWindow(string app, string root, Func<FeedbackSubmission, Task<bool>> submit) {
      product = app; this.submit = submit; store = new SuiteFeedback(root, app);
      Text = app + " feedback"; Font = new Font("Segoe UI", 10f); StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi;
      MinimumSize = new Size(400, 440); ClientSize = new Size(565, 610);
      TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 0, AutoScroll = true };
      Controls.Add(layout);
      Row(layout, new Label { Text = "Send feedback shares the app name, feedback type, message, optional name and a random report ID with the suite's feedback server. No files are attached. Save on device keeps your report here only.", AutoSize = true, MaximumSize = new Size(510, 0) }, 0f);
      kind.Items.AddRange(new object[] { "Issue", "Recommendation" }); kind.SelectedIndex = 0; kind.AccessibleName = "Feedback type"; Row(layout, kind, 0f);
      Row(layout, new Label { Text = "What should we know?", AutoSize = true }, 0f);
      draft.MinimumSize = new Size(0, 78); Row(layout, draft, 55f);
      Row(layout, new Label { Text = "Your name (optional)", AutoSize = true }, 0f); Row(layout, author, 0f);
      send = ActionButton("Send feedback", async delegate { await SendReport(); });
      send.BackColor = SystemColors.Highlight; send.ForeColor = SystemColors.HighlightText;
      actions.Controls.Add(send);
      actions.Controls.Add(ActionButton("Save on device", delegate { SaveReport(); }));
      actions.Controls.Add(ActionButton("Copy to share", delegate { Share(kind.Text, author.Text, draft.Text); }));
      // Setting CancelButton lets Escape close the dialog.
      Button close = ActionButton("Close", delegate { Close(); }); actions.Controls.Add(close); CancelButton = close;
      // Only closes by the user are refused during a send; closes for other reasons go ahead.
      FormClosing += delegate(object sender, FormClosingEventArgs args) { if (sending && args.CloseReason == CloseReason.UserClosing) args.Cancel = true; };
      Row(layout, actions, 0f);
      Row(layout, status, 0f);
      Row(layout, new Label { Text = "Saved feedback", AutoSize = true }, 0f); Row(layout, saved, 0f);
      // With nothing selected the cast yields null, leaving the preview empty.
      saved.SelectedIndexChanged += delegate { SuiteFeedback.Report report = saved.SelectedItem as SuiteFeedback.Report; preview.Text = report == null ? "" : report.message; };
      preview.MinimumSize = new Size(0, 60); Row(layout, preview, 45f);
      // Stored kinds are lowercase; anything other than issue is shown as Recommendation.
      Row(layout, ActionButton("Copy saved report", delegate { SuiteFeedback.Report report = saved.SelectedItem as SuiteFeedback.Report; if (report != null) Share(report.kind == "issue" ? "Issue" : "Recommendation", report.name, report.message); }), 0f);
      Shown += delegate { Reload(); draft.Focus(); };
    }
    private void Reload() {
      try {
        // Read runs before the list is cleared, so a failed read leaves the previous list and
        // preview in place.
        List<SuiteFeedback.Report> reports = store.Read(); saved.Items.Clear(); preview.Clear();
        foreach (SuiteFeedback.Report report in reports) saved.Items.Add(report);
        // Selecting index 0 raises SelectedIndexChanged, which fills the preview.
        if (reports.Count > 0) saved.SelectedIndex = 0; else preview.Text = "No feedback saved yet.";
      } catch { status.Text = "Could not read saved feedback. Existing files are unchanged."; }
    }
    private void Share(string type, string name, string message) {
      if (string.IsNullOrWhiteSpace(message)) { status.Text = "Write your feedback first."; draft.Focus(); return; }
      // The copied text has the product and type on one line, the trimmed name on the next line
      // only if it is not blank, then the trimmed message.
      try { Clipboard.SetText(product + " · " + type + "\r\n" + (string.IsNullOrWhiteSpace(name) ? "" : name.Trim() + "\r\n") + message.Trim()); status.Text = "Copied. Paste it into a message to share."; }
      catch { status.Text = "Could not copy. Select the text to copy it manually."; }
    }
    internal async Task SendReport() {
      if (sending) return;
      // Index 0 is Issue, so the type is issue; any other index gives recommendation.
      string note = draft.Text.Trim(), who = author.Text.Trim(), type = kind.SelectedIndex == 0 ? "issue" : "recommendation";
      if (note.Length == 0) { status.Text = "Write your feedback first."; draft.Focus(); return; }
      // An unchanged retry reuses the pending submission; any change to type, name or text builds
      // a new one.
      if (pending == null || !pending.Matches(type, who, note)) pending = new FeedbackSubmission(product, type, who, note);
      sending = true; actions.Enabled = kind.Enabled = author.Enabled = draft.Enabled = false; status.Text = "Sending feedback...";
      bool received;
      // An exception from submit counts as not received, so the controls are re-enabled either
      // way.
      try { received = await submit(pending); } catch { received = false; }
      sending = false;
      // Because only closes by the user are blocked, the form may already be disposed when the
      // await returns; in that case the controls are left alone.
      if (IsDisposed || Disposing) return;
      actions.Enabled = kind.Enabled = author.Enabled = draft.Enabled = true;
      // Only confirmed delivery clears pending and the draft; the name is kept.
      if (received) { pending = null; draft.Clear(); status.Text = "Feedback received. Thank you."; }
      else { status.Text = "Delivery unconfirmed. Try sending again or save on this device."; send.Focus(); }
    }
    private void SaveReport() {
      if (string.IsNullOrWhiteSpace(draft.Text)) { status.Text = "Write your feedback first."; draft.Focus(); return; }
      // Stores the untrimmed name and text; pending is dropped because the draft it came from is
      // cleared.
      try { store.Save(kind.SelectedIndex == 0 ? "issue" : "recommendation", author.Text, draft.Text); pending = null; draft.Clear(); status.Text = "Saved on this device."; Reload(); }
      catch { status.Text = "Could not save. Copy your feedback or try again."; }
    }
    internal static void Open(string product) {
      try {
        // SUITE_FEEDBACK_DATA_DIR, when set, replaces the per-product folder under local
        // application data.
        string root = Environment.GetEnvironmentVariable("SUITE_FEEDBACK_DATA_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), product);
        using (FeedbackWindow window = new FeedbackWindow(product, root)) window.ShowDialog();
      } catch { MessageBox.Show("Feedback could not open.", product); }
    }
    internal static ProcessStartInfo PoppyPage() {
      string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Poppy Help.html");
      // GetAttributes throws if the page is missing, and UNC paths, directories and reparse points
      // are refused with IOException; all of these reach the catch in OpenPoppy.
      if (new Uri(path).IsUnc || (File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new IOException();
      return new ProcessStartInfo(path) { UseShellExecute = true };
    }
    internal static void OpenPoppy() {
      // The returned Process, which is null when none starts, is disposed at once; disposing it
      // does not end the started process.
      try { using (Process.Start(PoppyPage())) { } }
      catch { MessageBox.Show("Could not open Poppy Help. Keep Poppy Help.html next to the program and choose a default browser for HTML files.", "Poppy Help"); }
    }
  }
}

/*
 * Builds a single WPF window in code that plays one local audio or video file at a time through a
 * MediaElement in manual mode. Open checks the extension and file, closes any current media and
 * sets the new source; the MediaOpened handler then reads the duration, starts the timer that
 * keeps the clock, timeline and waveform in step, and loads peaks in the background for WAV files
 * so a selection can be trimmed. CloseMedia resets all per-file state and runs before every open
 * and when the window closes. Every menu, button, key and drop action goes through Safe, so a
 * thrown exception becomes a warning box instead of ending the program.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

internal sealed class FlickWindow : Window
{
    /// <summary>
    /// Serves both as the dialog filter and as the list of supported extensions: Open splits on
    /// '|', takes the second segment and splits it on ';', so entries there must stay in "*.ext"
    /// form.
    /// </summary>
    const string Filter = "Local media|*.mp4;*.m4v;*.mov;*.wmv;*.avi;*.mp3;*.m4a;*.aac;*.wav;*.wma;*.flac;*.aif;*.aiff;*.mpg;*.mpeg";
    readonly LocalFiles files;
    readonly MenuItem recent = new MenuItem { Header = "Open Recent" };
    /// <summary>
    /// Manual loaded behavior means nothing plays until Play is called explicitly, and scrubbing
    /// lets a seek while paused refresh the shown frame. The starting volume of .8 matches the
    /// volume slider's initial value.
    /// </summary>
    readonly MediaElement player = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, ScrubbingEnabled = true, Stretch = Stretch.Uniform, Volume = .8 };
    /// <summary>
    /// Drives UpdateClock ten times a second, only between MediaOpened and CloseMedia.
    /// </summary>
    readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// OpenedMedia resets Maximum to the duration in seconds, so the slider value is a position in
    /// seconds.
    /// </summary>
    readonly Slider timeline = new Slider { Minimum = 0, Maximum = 1, IsMoveToPointEnabled = true, Margin = new Thickness(0, 8, 0, 8) };
    readonly TextBlock clock = new TextBlock { FontFamily = new FontFamily("Consolas"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
    readonly TextBlock status = new TextBlock { Text = "Open a local file or drop one into the window", Foreground = Brushes.LightSteelBlue, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 6, 0, 0) };
    readonly TextBlock title = new TextBlock { Foreground = Brushes.White, FontSize = 18, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    readonly StackPanel intro = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
    readonly PeaksView peaks = new PeaksView { Height = 88, Cursor = Cursors.Hand, Visibility = Visibility.Collapsed };
    readonly WrapPanel trimBar = new WrapPanel { Visibility = Visibility.Collapsed };
    readonly TextBlock span = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
    readonly Button play = new Button();
    readonly string initial;
    /// <summary>
    /// Non-null only after a WAV file's peaks have loaded; SetRange and Trim rely on it.
    /// </summary>
    WaveAudio wave;
    /// <summary>
    /// Belongs to the pending LoadWave; CloseMedia cancels it so a late result from a previous file
    /// is thrown away.
    /// </summary>
    CancellationTokenSource cancel;
    /// <summary>
    /// start and end hold the trim selection in seconds; speed survives between files and is
    /// reapplied in OpenedMedia.
    /// </summary>
    double duration, start, end, speed = 1;
    int rotation;
    /// <summary>
    /// updating is raised around code-driven timeline changes so the ValueChanged handler does not
    /// seek back; ready is true only while media is open.
    /// </summary>
    bool playing, ready, updating, mirror, full;
    WindowState prior;
    string path;
    /// <summary>
    /// Clamps negatives to zero and uses whole TotalHours, so hours do not wrap at 24. Example:
    /// 3725.5 seconds gives "01:02:05.500".
    /// </summary>
    static string Time(double seconds)
    {
        TimeSpan value = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}.{3:000}",
            (long)value.TotalHours, value.Minutes, value.Seconds, value.Milliseconds);
    }
    /// <summary>
    /// The video grid is added to the DockPanel last, so it fills the space left by the top menu
    /// and bottom controls. Menu items, buttons and keys share the same actions, and initialPath
    /// opens only once the window has loaded.
    /// </summary>
    public FlickWindow(LocalFiles store, string initialPath)
    {
        files = store; initial = initialPath;
        Title = "Flick"; Width = 1070; Height = 725; MinHeight = 450; MinWidth = 670;
        WindowStartupLocation = WindowStartupLocation.CenterScreen; FontFamily = new FontFamily("Segoe UI");
        FontSize = 14; Background = new SolidColorBrush(Color.FromRgb(19, 23, 34)); Foreground = Brushes.White;
        var root = new DockPanel(); Content = root;
        var bar = new Menu { Background = Brushes.White }; DockPanel.SetDock(bar, Dock.Top); root.Children.Add(bar);
        var file = new MenuItem { Header = "_File" }; bar.Items.Add(file);
        Command(file, "Open…", "Ctrl+O", Choose);
        recent.Items.Add(new MenuItem { Header = "No recent files", IsEnabled = false }); file.Items.Add(recent);
        // Only rebuilds when the Recent menu itself is the source, not when the event bubbles up
        // from elsewhere.
        recent.SubmenuOpened += (s, e) => { if (e.OriginalSource == recent) Safe(FillRecent); };
        Command(file, "Save current frame…", "Ctrl+S", Snapshot);
        Command(file, "Save WAV selection…", "Ctrl+Shift+S", Trim);
        Command(file, "Close file", "Ctrl+W", CloseMedia);
        var view = new MenuItem { Header = "_View" }; bar.Items.Add(view);
        Command(view, "Fit video", "", () => player.Stretch = Stretch.Uniform);
        Command(view, "Fill and crop", "", () => player.Stretch = Stretch.UniformToFill);
        Command(view, "Stretch", "", () => player.Stretch = Stretch.Fill);
        // Cycles through 0, 90, 180 and 270 degrees, then back to 0.
        Command(view, "Rotate clockwise", "", () => { rotation = (rotation + 90) % 360; TransformVideo(); });
        Command(view, "Flip horizontally", "", () => { mirror = !mirror; TransformVideo(); });
        Command(view, "Full screen", "F11", ToggleFull);
        var playMenu = new MenuItem { Header = "_Playback" }; bar.Items.Add(playMenu);
        var helpMenu = new MenuItem { Header = "_Help" }; bar.Items.Add(helpMenu);
        Command(helpMenu, "Poppy Help…", "", Productivity.FeedbackWindow.OpenPoppy);
        Command(helpMenu, "Feedback…", "", () => Productivity.FeedbackWindow.Open("Flick"));
        Command(playMenu, "Play or pause", "Space", Toggle);
        Command(playMenu, "Stop", "", Stop);
        Command(playMenu, "Back 5 seconds", "←", () => Seek(Position() - 5));
        Command(playMenu, "Forward 5 seconds", "→", () => Seek(Position() + 5));
        Command(playMenu, "Mute or unmute", "M", () => player.IsMuted = !player.IsMuted);
        var bottom = new StackPanel { Margin = new Thickness(22, 14, 22, 14) };
        DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        bottom.Children.Add(title); bottom.Children.Add(status); bottom.Children.Add(peaks);
        // The click's x position over the control's width gives a fraction of the duration; for
        // example, 300 px in a 600 px control on a 120 s file seeks to 60 s.
        peaks.MouseLeftButtonDown += (s, e) => Safe(() => Seek(duration * e.GetPosition(peaks).X / peaks.ActualWidth));
        bottom.Children.Add(timeline);
        // Skipped while code is moving the slider or before media has opened, so only user changes
        // seek.
        timeline.ValueChanged += (s, e) => { if (!updating && ready) Safe(() => Seek(timeline.Value)); };
        var controls = new WrapPanel(); bottom.Children.Add(controls);
        AddButton(controls, "Open…", Choose);
        AddButton(controls, "−5 s", () => Seek(Position() - 5));
        play.Content = "Play"; StyleButton(play); play.Background = Brushes.Turquoise; play.Click += (s, e) => Safe(Toggle); controls.Children.Add(play);
        AddButton(controls, "+5 s", () => Seek(Position() + 5));
        AddButton(controls, "Stop", Stop);
        controls.Children.Add(clock);
        var rate = new ComboBox { Width = 86, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(4), ToolTip = "Playback speed" };
        foreach (double value in new[] { .25, .5, .75, 1, 1.25, 1.5, 1.75, 2 })
            rate.Items.Add(new ComboBoxItem { Content = value + "×", Tag = value });
        // Index 3 is the 1× item, matching the default speed of 1.
        rate.SelectedIndex = 3;
        // The Tag holds the double, so the label text never has to be parsed back.
        rate.SelectionChanged += (s, e) => Safe(() => { speed = (double)((ComboBoxItem)rate.SelectedItem).Tag; player.SpeedRatio = speed; });
        controls.Children.Add(rate);
        var volume = new Slider { Minimum = 0, Maximum = 1, Value = .8, Width = 105, IsMoveToPointEnabled = true, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Volume", Margin = new Thickness(8, 0, 4, 0) };
        // Moving the volume slider also clears mute.
        volume.ValueChanged += (s, e) => { player.IsMuted = false; player.Volume = volume.Value; };
        controls.Children.Add(volume);
        AddButton(controls, "Full screen", ToggleFull);
        bottom.Children.Add(trimBar);
        // Marking keeps the other end of the range as it is; SetRange throws if the start would
        // not fall before the end, and Safe shows that message.
        AddButton(trimBar, "Mark start", () => SetRange(Position(), end));
        AddButton(trimBar, "Mark end", () => SetRange(start, Position()));
        AddButton(trimBar, "All", () => SetRange(0, wave.Seconds));
        trimBar.Children.Add(span);
        AddButton(trimBar, "Save selection…", Trim);
        var content = new Grid { Background = Brushes.Black, ClipToBounds = true };
        content.Children.Add(player); content.Children.Add(intro);
        root.Children.Add(content);
        content.MouseLeftButtonDown += (s, e) => Safe(() => { if (e.ClickCount == 2) ToggleFull(); });
        intro.Children.Add(new TextBlock { Text = "Flick", FontSize = 44, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brushes.Turquoise });
        intro.Children.Add(new TextBlock { Text = "Audio and video on this computer", Foreground = Brushes.LightSteelBlue, Margin = new Thickness(0, 4, 0, 18) });
        AddButton(intro, "Open a file", Choose);
        player.MediaOpened += (s, e) => Safe(OpenedMedia);
        player.MediaEnded += (s, e) => Safe(Stop);
        player.MediaFailed += (s, e) => { if (path != null) { CloseMedia(); status.Text = "Windows could not play this file. Check the media format and installed codecs."; } };
        timer.Tick += (s, e) => UpdateClock();
        PreviewKeyDown += Shortcut;
        AllowDrop = true;
        DragOver += (s, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
        // Only the first of several dropped files is opened.
        Drop += (s, e) => { string[] names = e.Data.GetData(DataFormats.FileDrop) as string[]; if (names != null && names.Length > 0) Safe(() => Open(names[0])); };
        // UpdateClock runs first so the clock shows zero times before anything opens.
        Loaded += (s, e) => { UpdateClock(); if (!string.IsNullOrEmpty(initial)) Safe(() => Open(initial)); };
        Closed += (s, e) => CloseMedia();
    }
    /// <summary>
    /// Reports any exception from a user action as a warning box owned by this window and lets the
    /// window carry on.
    /// </summary>
    void Safe(Action work)
    {
        try { work(); }
        catch (Exception error) { MessageBox.Show(this, error.Message, "Flick", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
    static void StyleButton(Button b)
    {
        b.Padding = new Thickness(12, 6, 12, 6);
        b.Margin = new Thickness(3);
        b.MinWidth = 60;
        b.BorderThickness = new Thickness(0);
        b.Background = Brushes.AliceBlue;
        b.Foreground = Brushes.Black;
    }
    void AddButton(Panel parent, string name, Action action)
    {
        var b = new Button { Content = name };
        StyleButton(b);
        b.Click += (s, e) => Safe(action);
        parent.Children.Add(b);
    }
    void Command(MenuItem parent, string name, string key, Action action)
    {
        var item = new MenuItem { Header = name, InputGestureText = key };
        item.Click += (s, e) => Safe(action);
        parent.Items.Add(item);
    }
    /// <summary>
    /// Records test.wav, then trim.wav, then test.wav again. It expects four entries afterwards
    /// (two files, the separator and Clear Menu) with test.wav first. The first check relies on the
    /// placeholder item added in the constructor.
    /// </summary>
    internal static void TestMenu(string root)
    {
        LocalFiles store = new LocalFiles(Path.Combine(root, "menu"));
        string first = Path.Combine(root, "test.wav");
        store.Record(first); store.Record(Path.Combine(root, "trim.wav")); store.Record(first);
        FlickWindow window = new FlickWindow(store, null);
        LocalFiles.Assert(window.recent.HasItems, "menu can open");
        window.FillRecent();
        LocalFiles.Assert(window.recent.Items.Count == 4 && (string)((MenuItem)window.recent.Items[0]).ToolTip == first, "recent files menu");
        window.Close();
    }
    /// <summary>
    /// Rebuilt each time the submenu opens. Underscores are doubled so WPF shows them literally
    /// instead of as access-key markers. The full path goes in the tooltip. The separator and Clear
    /// Menu are always appended, even after the placeholder.
    /// </summary>
    void FillRecent()
    {
        recent.Items.Clear();
        foreach (string file in files.Recent()) {
            var item = new MenuItem { Header = System.IO.Path.GetFileName(file).Replace("_", "__"), ToolTip = file };
            item.Click += (s, e) => Safe(() => Open(file));
            recent.Items.Add(item);
        }
        if (recent.Items.Count == 0) recent.Items.Add(new MenuItem { Header = "No recent files", IsEnabled = false });
        recent.Items.Add(new Separator()); Command(recent, "Clear Menu", "", files.Clear);
    }
    void Choose()
    {
        OpenFileDialog dialog = new OpenFileDialog { Filter = Filter, CheckFileExists = true };
        if (dialog.ShowDialog(this) == true) Open(dialog.FileName);
    }
    /// <summary>
    /// The extension and existence checks run before CloseMedia, so a rejected file leaves current
    /// playback untouched. The extension is compared with "*" added in front and ignoring case, so
    /// "clip.MP4" matches "*.mp4".
    /// </summary>
    void Open(string name)
    {
        string local = LocalFiles.PathFor(name);
        string[] supported = Filter.Split('|')[1].Split(';');
        if (!supported.Contains("*" + System.IO.Path.GetExtension(local), StringComparer.OrdinalIgnoreCase)) throw new IOException("Choose a supported audio or video file.");
        if (!File.Exists(local)) throw new IOException("The file is missing. You can reconnect its drive and try Open Recent again.");
        CloseMedia(); path = local;
        intro.Visibility = Visibility.Collapsed;
        title.Text = Path.GetFileName(local); Title = title.Text + " — Flick";
        status.Text = "Opening…";
        // Play only starts loading; the duration, status and WAV handling wait for MediaOpened.
        player.Source = new Uri(local, UriKind.Absolute); player.Play();
    }
    void OpenedMedia()
    {
        // Ignores an opened event for a source that is no longer the current path, for example
        // after a quick close or a second open.
        if (path == null || player.Source == null || !path.Equals(player.Source.LocalPath, StringComparison.OrdinalIgnoreCase)) return;
        // A missing duration leaves 0, which makes Seek do nothing.
        duration = player.NaturalDuration.HasTimeSpan ? player.NaturalDuration.TimeSpan.TotalSeconds : 0;
        updating = true; timeline.Maximum = Math.Max(0, duration); timeline.Value = 0; updating = false;
        ready = true; playing = true; play.Content = "Pause"; player.SpeedRatio = speed; timer.Start();
        status.Text = player.NaturalVideoWidth > 0 ? player.NaturalVideoWidth + " × " + player.NaturalVideoHeight + "   ·   Double-click for full screen" : "Audio   ·   Space to pause, arrows to seek";
        if (System.IO.Path.GetExtension(path).Equals(".wav", StringComparison.OrdinalIgnoreCase)) LoadWave(path);
        // A file is added to recent files only after it has opened successfully.
        files.Record(path);
    }
    /// <summary>
    /// Reads the WAV and computes peaks on a worker thread, passing the window width (at least 1)
    /// and the token. After the await, execution is back on the UI thread. The token check discards
    /// the result if CloseMedia cancelled in the meantime. Other errors go to the status line
    /// unless the load was cancelled.
    /// </summary>
    async void LoadWave(string local)
    {
        cancel = new CancellationTokenSource();
        CancellationToken token = cancel.Token;
        try {
            int width = Math.Max(1, (int)ActualWidth);
            Tuple<WaveAudio, double[]> data = await Task.Run(() => { var result = new WaveAudio(local); return Tuple.Create(result, result.Peaks(width, token)); }, token);
            if (token.IsCancellationRequested) return;
            wave = data.Item1; peaks.Peaks = data.Item2; trimBar.Visibility = peaks.Visibility = Visibility.Visible;
            // Starts with the whole recording selected.
            SetRange(0, wave.Seconds);
        } catch (OperationCanceledException) {} catch (Exception error) { if (!token.IsCancellationRequested) status.Text = error.Message; }
    }
    /// <summary>
    /// Cancels any pending wave load first, then clears playback, view transforms, selection and
    /// captions back to the start screen. The updating guard resets the timeline without starting a
    /// seek.
    /// </summary>
    void CloseMedia()
    {
        if (cancel != null) { cancel.Cancel(); cancel.Dispose(); cancel = null; }
        ready = false; playing = false; path = null; duration = 0; rotation = 0; mirror = false;
        player.Close(); player.Source = null; TransformVideo(); timer.Stop();
        updating = true; timeline.Value = 0; updating = false; play.Content = "Play";
        title.Text = ""; Title = "Flick"; status.Text = "Open a local file or drop one into the window";
        wave = null; peaks.Peaks = null; trimBar.Visibility = peaks.Visibility = Visibility.Collapsed; intro.Visibility = Visibility.Visible;
        UpdateClock();
    }
    /// <summary>
    /// A LayoutTransform is used, so layout makes room for the rotated size. Children apply in
    /// order, so the horizontal flip acts on the already rotated picture.
    /// </summary>
    void TransformVideo()
    {
        TransformGroup group = new TransformGroup();
        group.Children.Add(new RotateTransform(rotation));
        group.Children.Add(new ScaleTransform(mirror ? -1 : 1, 1));
        player.LayoutTransform = group;
    }
    void ToggleFull()
    {
        // Leaving full screen restores the border and the window state saved on entry. Entering
        // passes through Normal so that maximizing happens after the border is removed, even when
        // the window was already maximized.
        if (full) { WindowStyle = WindowStyle.SingleBorderWindow; WindowState = prior; full = false; }
        else { prior = WindowState; WindowState = WindowState.Normal; WindowStyle = WindowStyle.None; WindowState = WindowState.Maximized; full = true; }
    }
    /// <summary>
    /// Returns 0 when nothing is open, so seek arithmetic and the clock stay valid.
    /// </summary>
    double Position() { return ready ? player.Position.TotalSeconds : 0; }
    void UpdateClock()
    {
        double position = Position(); clock.Text = Time(position) + " / " + Time(duration);
        // The value is clamped to the slider range, because the position can run slightly past the
        // reported duration.
        updating = true; timeline.Value = Math.Max(0, Math.Min(position, timeline.Maximum)); updating = false;
        // The fraction played is capped at 1 for the waveform cursor.
        if (wave != null) { peaks.Progress = Math.Min(1, position / wave.Seconds); peaks.InvalidateVisual(); }
    }
    void Seek(double seconds)
    {
        // Clamps to 0 through the duration; for example, going back 5 s from 3 s lands at 0.
        if (!ready || duration == 0) return; player.Position = TimeSpan.FromSeconds(Math.Max(0, Math.Min(duration, seconds))); UpdateClock();
    }
    void Toggle()
    {
        // With nothing open, play opens the file chooser instead.
        if (!ready) { Choose(); return; }
        if (playing) player.Pause(); else player.Play(); playing = !playing; play.Content = playing ? "Pause" : "Play";
    }
    void Stop()
    {
        // Also runs on MediaEnded, so finished media rewinds to the start and shows Play.
        if (!ready) return; player.Stop(); player.Position = TimeSpan.Zero; playing = false; play.Content = "Play"; UpdateClock();
    }
    void SetRange(double a, double b)
    {
        if (wave == null) return;
        // Clamps to the recording; for example, marking the end at 130 s in a 120 s file stores
        // 120. Equal or reversed points throw.
        a = Math.Max(0, a); b = Math.Min(b, wave.Seconds);
        if (a >= b) throw new IOException("The start needs to be before the end.");
        start = a; end = b; span.Text = Time(start) + " – " + Time(end);
        // The peaks view receives the selection as fractions of the total length.
        peaks.Start = start / wave.Seconds; peaks.End = end / wave.Seconds; peaks.InvalidateVisual();
    }
    void Trim()
    {
        if (wave == null) throw new IOException("Open a PCM or floating-point WAV file and mark a selection first.");
        SaveFileDialog dialog = new SaveFileDialog { Filter = "WAV audio|*.wav", FileName = System.IO.Path.GetFileNameWithoutExtension(path) + " - selection.wav", OverwritePrompt = true };
        // wave is checked again after the modal dialog, because the media may have been closed
        // while it was open.
        if (dialog.ShowDialog(this) != true || wave == null) return;
        // The output path is checked before the export, and the new file joins recent files.
        files.CheckOutput(dialog.FileName); wave.Export(dialog.FileName, start, end); files.Record(dialog.FileName); status.Text = "Saved " + dialog.FileName;
    }
    void Snapshot()
    {
        // Requires an open video whose element has a nonzero rendered size.
        if (!ready || player.NaturalVideoWidth == 0 || player.ActualWidth <= 0 || player.ActualHeight <= 0) throw new IOException("Open a video to save a frame.");
        SaveFileDialog dialog = new SaveFileDialog { Filter = "PNG picture|*.png", FileName = System.IO.Path.GetFileNameWithoutExtension(path) + " - frame.png", OverwritePrompt = true };
        if (dialog.ShowDialog(this) != true || !ready) return;
        if (!System.IO.Path.GetExtension(dialog.FileName).Equals(".png", StringComparison.OrdinalIgnoreCase)) throw new IOException("Use a PNG name.");
        files.CheckOutput(dialog.FileName);
        // The bitmap matches the element's current size rounded up, at 96 DPI.
        RenderTargetBitmap bitmap = new RenderTargetBitmap((int)Math.Ceiling(player.ActualWidth), (int)Math.Ceiling(player.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(player);
        PngBitmapEncoder encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
        LocalFiles.Save(dialog.FileName, encoder.Save); status.Text = "Saved " + dialog.FileName;
    }
    /// <summary>
    /// Hooked to PreviewKeyDown, so shortcuts run before focused controls see the key; marking the
    /// event handled stops Space, for example, from also pressing a focused button. Keys from a
    /// ComboBox are left alone so the speed list keeps its own keys. Escape acts only in full
    /// screen, and Shift turns Ctrl+S into Trim.
    /// </summary>
    void Shortcut(object sender, KeyEventArgs e)
    {
        if (e.OriginalSource is ComboBox) return;
        bool control = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        Action command = null;
        if (control && e.Key == Key.O) command = Choose;
        else if (control && e.Key == Key.S) command = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift ? (Action)Trim : Snapshot;
        else if (control && e.Key == Key.W) command = CloseMedia;
        else if (e.Key == Key.Space) command = Toggle;
        else if (e.Key == Key.F11 || (e.Key == Key.Escape && full)) command = ToggleFull;
        else if (e.Key == Key.Left) command = () => Seek(Position() - 5);
        else if (e.Key == Key.Right) command = () => Seek(Position() + 5);
        else if (e.Key == Key.M) command = () => player.IsMuted = !player.IsMuted;
        if (command != null) { e.Handled = true; Safe(command); }
    }
}

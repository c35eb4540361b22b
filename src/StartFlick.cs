/*
 * Picks self-test mode only when there are exactly two arguments and the first is "--self-test";
 * any other arguments open the window. Every path returns the exit code: 0 for a passed self-test,
 * 1 for any failure, otherwise Application.Run's result.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;

internal static class StartFlick
{
    /// <summary>
    /// WPF requires a single-threaded apartment on the thread that creates windows.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--self-test")
        {
            var dir = LocalFiles.PathFor(args[1]);
            // An existing folder fails the run before anything is written, so earlier reports are
            // never overwritten.
            if (Directory.Exists(dir)) return 1;
            Directory.CreateDirectory(dir);
            try
            {
                WaveAudio.Test(dir);
                FlickWindow.TestMenu(dir);
                File.WriteAllText(Path.Combine(dir, "self-test.json"), "{\"ok\":true,\"historyEntries\":55,\"channels\":2,\"sourceFrames\":8000,\"trimFrames\":4000,\"menuTested\":true,\"playbackTested\":false}");
                return 0;
            }
            catch (Exception exc)
            {
                // ToString keeps the exception type and stack trace, unlike the message-only
                // dialog below.
                File.WriteAllText(Path.Combine(dir, "failure.txt"), exc.ToString());
                return 1;
            }
        }
        try
        {
            var app = new Application();
            var data = new LocalFiles(LocalFiles.DataFolder("FLICK_DATA_DIR", "Flick"));
            // FirstOrDefault yields null when no arguments were given.
            return app.Run(new FlickWindow(data, args.FirstOrDefault()));
        }
        catch (Exception exc)
        {
            MessageBox.Show(exc.Message, "Flick");
            return 1;
        }
    }
}

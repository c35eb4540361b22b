/*
 * Stand-in for the suite's feedback server, which can't be had here; it is not the real server.
 * It listens on the loopback address it is given (default http://127.0.0.1:8765/), takes a posted
 * JSON report, keeps each report ID once as a line of reports.jsonl in the folder it is given
 * (default feedback-server), and answers {"received": ID} once the report is kept. A retry of a
 * kept ID is confirmed again without a second line; a body without an ID or a message is refused
 * with 400. Start it with: FeedbackServer.exe [address] [folder]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public static class FeedbackServer {
  static void Main(string[] args) {
    string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8765/", folder = args.Length > 1 ? args[1] : "feedback-server";
    Start(prefix, folder);
    Console.WriteLine("Feedback server stand-in on " + prefix + ", keeping reports in " + Path.GetFullPath(folder));
    Thread.Sleep(Timeout.Infinite);
  }
  /// <summary>
  /// Answers requests one at a time on a background thread until the returned listener is closed.
  /// </summary>
  public static HttpListener Start(string prefix, string folder) {
    Directory.CreateDirectory(folder);
    string file = Path.Combine(folder, "reports.jsonl");
    HttpListener listener = new HttpListener();
    listener.Prefixes.Add(prefix); listener.Start();
    new Thread(() => {
      while (true) {
        HttpListenerContext context;
        try { context = listener.GetContext(); } catch (Exception) { return; }
        Answer(context, file);
      }
    }) { IsBackground = true }.Start();
    return listener;
  }
  static void Answer(HttpListenerContext context, string file) {
    JavaScriptSerializer json = new JavaScriptSerializer();
    int status = 400; string reply = "{\"error\":\"Post a JSON report with an id and a message.\"}";
    Dictionary<string, object> report = null;
    using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
      try { report = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()); } catch (Exception) { }
    object id = null, message = null;
    if (context.Request.HttpMethod == "POST" && report != null && report.TryGetValue("id", out id) && report.TryGetValue("message", out message) &&
      id is string && message is string && ((string)id).Trim().Length > 0 && ((string)message).Trim().Length > 0) {
      try {
        bool kept = File.Exists(file) && File.ReadLines(file).Any(line => id.Equals(json.Deserialize<Dictionary<string, object>>(line)["id"]));
        if (!kept) File.AppendAllText(file, json.Serialize(report) + "\n");
        status = 200; reply = json.Serialize(new Dictionary<string, object> { { "received", id } });
      } catch (Exception error) { status = 500; reply = json.Serialize(new Dictionary<string, object> { { "error", error.Message } }); }
    }
    byte[] data = Encoding.UTF8.GetBytes(reply);
    context.Response.StatusCode = status; context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.OutputStream.Write(data, 0, data.Length); context.Response.Close();
  }
}

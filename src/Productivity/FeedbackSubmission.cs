/*
 * One report for the suite's feedback server, with a random ID that stays the same when the
 * window sends it again. SendAsync posts the app name, type, message, name and ID as JSON to the
 * address in SUITE_FEEDBACK_URL and counts the report as received only when the server answers
 * with its ID.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Productivity {
  sealed class FeedbackSubmission {
    private readonly string product, type, name, message, id = Guid.NewGuid().ToString("N");
    internal FeedbackSubmission(string product, string type, string name, string message) { this.product = product; this.type = type; this.name = name; this.message = message; }
    internal bool Matches(string type, string name, string message) { return this.type == type && this.name == name && this.message == message; }
    /// <summary>
    /// False when no server address is set; the server confirms receipt with {"received": ID}.
    /// </summary>
    internal async Task<bool> SendAsync() {
      string address = Environment.GetEnvironmentVariable("SUITE_FEEDBACK_URL");
      if (string.IsNullOrEmpty(address)) return false;
      JavaScriptSerializer json = new JavaScriptSerializer();
      using (WebClient client = new WebClient { Encoding = Encoding.UTF8 }) {
        client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
        string body = json.Serialize(new Dictionary<string, string> { { "app", product }, { "type", type }, { "message", message }, { "name", name }, { "id", id } });
        Dictionary<string, object> answer = json.Deserialize<Dictionary<string, object>>(await client.UploadStringTaskAsync(address, body));
        object received;
        return answer != null && answer.TryGetValue("received", out received) && id.Equals(received);
      }
    }
  }
}

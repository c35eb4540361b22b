/*
 * Keeps feedback reports on this device as one JSON list in the suite's data folder. Each report
 * carries its product, so several products can share a folder; Read returns only this product's
 * reports, newest first. Save reads the list before writing, so saved data that can't be read is
 * never written over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Productivity {
  sealed class SuiteFeedback {
    public sealed class Report {
      public string product, kind, name, message; public DateTime saved;
      /// <summary>
      /// The saved list shows each item by this text, for example "18/12/2026 14:05 · Issue".
      /// </summary>
      public override string ToString() { return saved.ToLocalTime().ToString("g") + " · " + (kind == "issue" ? "Issue" : "Recommendation"); }
    }
    private readonly string file, product;
    internal SuiteFeedback(string root, string product) { file = Path.Combine(root, "feedback.json"); this.product = product; }
    private List<Report> All() {
      return File.Exists(file) ? new JavaScriptSerializer().Deserialize<List<Report>>(File.ReadAllText(file)) : new List<Report>();
    }
    internal void Save(string kind, string name, string message) {
      List<Report> reports = All();
      reports.Add(new Report { product = product, kind = kind, name = name, message = message, saved = DateTime.UtcNow });
      Directory.CreateDirectory(Path.GetDirectoryName(file));
      File.WriteAllText(file, new JavaScriptSerializer().Serialize(reports));
    }
    /// <summary>
    /// Reports are appended as they are saved, so the reversed list is newest first.
    /// </summary>
    internal List<Report> Read() { return All().Where(report => report.product == product).Reverse().ToList(); }
  }
}

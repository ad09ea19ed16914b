using System;
using System.Collections.Generic;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ObjectModule;

namespace Jalvivik.ManagementConsole.VM.VPN
{
    /// <summary>
    /// One line of the Wi-Fi protection report: the event text with the network name highlighted,
    /// when it happened, and the links (tokens) the text carries.
    /// </summary>
    public class WifiReportRecord
    {
        public HighlightedMessage Message { get; set; }
        public string Severity { get; set; }
        public DateTime Time { get; set; }
        public string TimeDesc { get; set; }
        public List<Tuple<string, string, string>> TokensProperties { get; set; }

        public static WifiReportRecord From(ReportLineEx2 line)
        {
            var highlights = new List<string>();
            // An empty network name adds no highlight.
            if (!string.IsNullOrEmpty(line.HighlightedText))
            {
                highlights.Add(line.HighlightedText);
            }
            // A token stands in the text as its key ("{...}"); it is highlighted so the view can
            // turn it into a link.
            var tokens = line.TokensProperties ?? new List<Tuple<string, string, string>>();
            foreach (var token in tokens)
            {
                // Highlights hold the network name first and then each token key, in report order.
                highlights.Add(token.Item1);
            }

            return new WifiReportRecord()
            {
                Message = new HighlightedMessage(line.Text, highlights, line.Severity == ReportSeverity.High),
                Severity = line.Severity.ToString(),
                Time = line.Time,
                TimeDesc = line.TimeDesc,
                TokensProperties = tokens
            };
        }
    }
}

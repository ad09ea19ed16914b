using System.Collections.Generic;

namespace Jalvivik.ManagementConsole.VM.Shared
{
    /// <summary>
    /// Splits a message into runs, marking the parts that match any highlight string (the
    /// console's copy of the messenger's HighlightedMessage, which lives in another program).
    /// </summary>
    public class HighlightedMessage
    {
        public struct Run
        {
            public string Text { get; set; }
            public bool IsHighlighted { get; set; }
            public bool IsSevere { get; set; }
        }

        public List<Run> Runs { get; set; }

        /// <summary>
        /// A null message gives an empty Runs list; highlights itself must not be null, because the
        /// foreach would throw.
        /// </summary>
        public HighlightedMessage(string message, List<string> highlights, bool isSevere = false)
        {
            var ret = new List<Run>();
            var midStep = message ?? string.Empty;

            // Each highlight is wrapped in $$ markers, then the text is cut at the markers; the
            // segments alternate plain and highlighted.
            foreach (var h in highlights)
            {
                if (!string.IsNullOrEmpty(h))
                {
                    midStep = midStep.Replace(h, "$$" + h + "$$");
                }
            }

            int start = 0;
            bool highlighted = false;
            // For example, "disk full" with highlight "full" becomes "disk $$full$$", which gives
            // a plain "disk " run and a highlighted "full" run.
            while (midStep.Length > start)
            {
                var end = midStep.IndexOf("$$", start);
                if (end == -1)
                {
                    end = midStep.Length;
                }

                // An empty segment adds no run but still flips the flag, so text that begins with
                // a highlight still comes out highlighted.
                if (start != end)
                {
                    ret.Add(new Run
                    {
                        Text = midStep.Substring(start, end - start),
                        IsHighlighted = highlighted,
                        IsSevere = isSevere
                    });
                }

                highlighted = !highlighted;
                start = end + 2;
            }

            Runs = ret;
        }
    }
}

using System;
using System.Collections.Generic;

namespace Jalvivik.MessangerTng.VM
{
    /// <summary>
    /// Splits a message into runs, marking the parts that match any highlight string.
    /// </summary>
    public class HighlightedMessage
    {
        public struct Run
        {
            public string Text { get; set; }
            public bool IsHighlighted { get; set; }
            public bool IsSevere {  get; set; }
        }
        public List<Run> Runs { get; set; }

        //constructor to parse a trivial markdown-style markup in a messages.
        //corresponds to inline runs elements in FlowDocuments
        //wraps the highlights in bold inline run
        public HighlightedMessage(string message, List<string> highlights, bool isSevere = false)
        {
            var ret = new List<Run>();

            //quick and dirty prep-processing before the real parsing,
            //simplifying the parsing loop below
            var midStep = message;
            // Each highlight is wrapped in $$ markers; a highlight that occurs inside another
            // already wrapped is wrapped again and can shift the pairing.
            foreach (var h in highlights)
                midStep = midStep.Replace(h, $"{"$$"}{h}{"$$"}");

            //the actual parsing
            int start = 0;
            bool highlighted = false;
            do
            {
                var end = midStep.IndexOf("$$", start);

                //if there are no more occurences, use to the string end
                if (end == -1)
                    end = midStep.Length;

                // The flag flips at every marker: the first segment is plain, the next
                // highlighted, and so on; it is read inverted because it flips before the run is
                // added.
                highlighted = !highlighted;

                // Empty segments, such as between adjacent markers, add no run.
                if (start != end)
                    ret.Add(new Run
                    {
                        Text = midStep.Substring(start, end - start),
                        IsHighlighted = !highlighted,
                        IsSevere = isSevere
                    });

                // Skips past the two-character marker; for "a $$b$$" the runs are "a " plain and
                // "b" highlighted.
                start = end + 2;
                //parsing ends if there's no more to consume
            } while (midStep.Length > start);

            this.Runs = ret;
        }
    }
}

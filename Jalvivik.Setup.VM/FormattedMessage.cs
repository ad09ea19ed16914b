/*
 * One error-page entry: header, description and separator texts, two visibility flags, and its
 * bullet lines.
 */
using System.Collections.Generic;


namespace Jalvivik.Setup.VM
{
    public class FormattedMessage
    {
        public string lblHeader_Text { get; set; }

        public string lblDescription_Text { get; set; }

        public string lblSeperator_Text { get; set; }

        public bool lblHeaderDescription_Visible { get; set; }

        public bool lblEmptyLine_Visible { get; set; }

        public List<string> Messages { get; set; }

    }
}

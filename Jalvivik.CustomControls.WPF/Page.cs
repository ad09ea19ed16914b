/*
 * Holds one pager entry whose IsChecked setter raises Checked each time it is set to true.
 */
using System;

namespace Jalvivik.CustomControls.WPF
{
    public class Page
    {
        public int Index
        { get; set; }

        public string Name
        { get; set; }

        private bool _isChecked;

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                // Setting false, or setting true while already true, still stores the value; only
                // true raises the event, with null arguments.
                if (value) { Checked?.Invoke(this, null); }
            }
        }

        public event EventHandler Checked;
    }
}

/*
 * Holds a ScanMode value together with a free-form description string, both settable.
 */
using System;
using static Jalvivik.ObjectModule.AVUtils;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class ScanModeModel
    {
        public ScanMode ScanMode { get; set; }
        public String Description { get; set; }
    }
}

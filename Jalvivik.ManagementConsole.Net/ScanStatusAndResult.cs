using System;
using System.Collections.Generic;

namespace Jalvivik.ManagementConsole.Net
{
    public delegate void ScanEventDelegate(ScanEvent scanEvent);

    /// <summary>
    /// Unknown comes first in both enums, so an unset status or result reads as Unknown.
    /// </summary>
    public enum ScanStatus { Unknown, Pending, Running, Paused, Aborting, Completed }

    /// <summary>
    /// ScanTerminated: the engine ended the scan (AVScanClient), told apart from other failures.
    /// </summary>
    public enum ScanResult { Unknown, Success, Failure, Aborted, ScanTerminated }
}

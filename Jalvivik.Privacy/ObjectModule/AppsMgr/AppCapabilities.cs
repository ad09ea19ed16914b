/*
 * Bit flags for the capabilities an app declares, combinable with |, plus the kind of app an entry
 * describes.
 */
using System;

namespace Jalvivik.ObjectModule.AppsMgr
{
    [Flags]
    public enum AppCapability : short
    {
        None = 0,
        Camera = 0x0001,
        Mic = 0x0002,
        FullTrust = 0x0004,
    }

    public enum AppType
    {
        None,
        SystemApp,       // Microsoft store app
        DesktopApp,      // Desktop app
    }
}

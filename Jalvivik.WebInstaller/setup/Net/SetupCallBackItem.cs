namespace Jalvivik.WebInstaller.setup.Net
{
    /// <summary>
    /// The web installer's progress report: the setup engine's SetupCallBackItem under the name
    /// the web installer uses (Progress is the percentage as text, DisTitle and DisMsg the texts
    /// the window shows with it).
    /// </summary>
    public class SetupCallBackItem : Jalvivik.ObjectModule.Setup.SetupCallBackItem
    {
    }
}

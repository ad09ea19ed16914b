namespace Jalvivik.WebInstaller.setup.Net
{
    /// <summary>
    /// The web installer's progress report: the setup engine's SetupCallBackItem under the name
    /// the web installer uses.
    /// </summary>
    public class SetupCallBackItem : Jalvivik.ObjectModule.Setup.SetupCallBackItem
    {
    }
}

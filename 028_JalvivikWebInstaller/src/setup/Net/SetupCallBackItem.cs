namespace Jalvivik.WebInstaller.setup.Net
{
    /// <summary>
    /// One progress report of BaseWebInstSetup.OnPerformAction: Progress is the percentage as text
    /// ("0".."100"), DisTitle and DisMsg the texts the window shows with it.
    /// </summary>
    public class SetupCallBackItem
    {
        public string Progress { get; set; } = "0";
        public string DisTitle { get; set; } = string.Empty;
        public string DisMsg { get; set; } = string.Empty;
    }
}

namespace Jalvivik.ObjectModule.Setup
{
    /// <summary>
    /// Progress report that the setup engine hands to the setup UI while it works. Status and
    /// Result take the Protocol.Status and Protocol.Result texts.
    /// </summary>
    public class SetupCallBackItem
    {
        /// <summary>
        /// Progress is text, not a number, and starts at "0". The other fields start empty rather
        /// than null.
        /// </summary>
        public string Progress = "0";
        public string Status = string.Empty;
        public string Result = string.Empty;
        public string ErrMsg = string.Empty;
        public string DisTitle = string.Empty;
        public string DisMsg = string.Empty;
        public string ExtraParam = string.Empty;
    }
}

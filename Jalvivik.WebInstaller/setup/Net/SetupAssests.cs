using Newtonsoft.Json;
using Jalvivik.Common;

namespace Jalvivik.WebInstaller.setup.Net
{
    /// <summary>
    /// Branding and abort texts from OnStart; any value may be null, and the view model checks for
    /// that before use.
    /// </summary>
    public class SetupAssests
    {

        /// <summary>
        /// The properties only pass values through to these fields without any check, so null or
        /// empty text is stored exactly as given.
        /// </summary>
        private string _companyLogoPath;
        private string _companyName;
        private string _abortMessage;
        private string _title;

        public string CompanyLogoPath { get => _companyLogoPath; set => _companyLogoPath = value; }
        public string Title { get => _title; set => _title = value; }
        public string CompanyName { get => _companyName; set => _companyName = value; }
        public string AbortMessage { get => _abortMessage; set => _abortMessage = value; }
    }

}

namespace Jalvivik.Common
{
    /// <summary>Addresses of the support articles, under the cloud base (see URLs).</summary>
    public static class SupportArticles
    {
        public static string v13tov14(string lang)
        {
            // A null language falls back to the default; e.g. "de" gives
            // <base>support/de/v13tov14.
            return URLs.CloudBaseUrl + $"support/{lang ?? LangHelper.DefaultLang}/v13tov14";
        }

        public static string AVScanTypes()
        {
            return URLs.CloudBaseUrl + $"support/{LangHelper.GetInstalledLanguge()}/avscantypes";
        }
    }
}

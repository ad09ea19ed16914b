/*
 * An AppItem extended with camera and microphone selections and an expiration; the second
 * constructor copies every AppItem field from an existing item, then sets the three extra fields.
 */
namespace Jalvivik.ObjectModule.AppsMgr
{
    public class AppExcludeItem : AppItem
    {
        public bool CamSelected;
        public bool MicSelected;
        /// <summary>
        /// Set from the constructor's expirationMinutes argument, so the value is in minutes.
        /// </summary>
        public int ExpirationTime;


        public AppExcludeItem()
        {
            Hidden = false;
        }

        public AppExcludeItem(AppItem appItem, bool camSelected, bool micSelected, int expirationMinutes)
        {
            this.Type = appItem.Type;
            this.PublisherdName = appItem.PublisherdName;
            this.PublisherdID = appItem.PublisherdID;
            this.DisplayName = appItem.DisplayName;
            this.IDFamilyName = appItem.IDFamilyName;
            this.Path = appItem.Path;
            this.LogoPath = appItem.LogoPath;
            this.Capabilities = appItem.Capabilities;
            this.CamSelected = camSelected;
            this.MicSelected = micSelected;
            this.ExpirationTime = expirationMinutes;
            this.Hidden = appItem.Hidden;
        }
    }
}

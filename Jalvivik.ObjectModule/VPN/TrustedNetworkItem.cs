using System;

namespace Jalvivik.ObjectModule.VPN
{

    /// <summary>
    /// Defaults: unknown profile, Public category, undetermined password strength, not connected,
    /// stored now in local time.
    /// </summary>
    public class TrustedNetworkItem                   // each network item of trust table
    {
        public string ID;                         // networkid column value in table
        public string DisplayName;                // Display name of network.
        public string ssid;                       // ssid value of network
        public string bssid;                      // does not support currently. Use always empty string.
        public NetworkProfileType profileType;    // NetworkType object can be used for this member
        public NetworkCategoryType networkCategory;    // network category Public, Private/Office or Home
        public PasswordStrength passwordStrength;           // StrongPassword == if password is present; EmptyPassword == if password is not present; CannotBeDetermined == if password could not be determined
        public bool curentllyConnected;                                    

        public DateTime storeTime; // when it was saved for the first time

        public TrustedNetworkItem()
        {
            profileType = NetworkProfileType.UnknownNetType;
            // Strings start empty, never null.
            ID = ssid = bssid = DisplayName = "";
            networkCategory = NetworkCategoryType.NetworkCategoryPublic;
            passwordStrength = PasswordStrength.CannotBeDetermined;
            curentllyConnected = false;
            storeTime = DateTime.Now.ToLocalTime();
        }
    }
}

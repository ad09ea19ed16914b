/*
 * Defines camelCase classes shaped like an entitlement server response and builds one sample
 * response in memory. CreateServerResponse fills a single Feature template and adds it to the
 * features list four times through OMCommon.Clone, changing the name before each addition. It then
 * serializes the result with NewtonsoftHelper. Any exception is logged.
 */
using System;
using System.Collections.Generic;

using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Common;

namespace Jalvivik.ObjectModule.EntitlementCDLP
{
    public class EntitlementCDLP
    {
        /// <summary>
        /// Field names match the CDLP_ keys in EntitlementDef; dates are strings, which the sample
        /// produces with CommonHelper.GetRoundtripUTCTime.
        /// </summary>
        public class Feature
        {
            public string name;
            public string activationCode;
            public string expirationDateUtc;
            public string typeCode;
            public int warningPeriodDays;
            public int gracePeriodDays;
            public bool willAutoRenew;
            public string sdkDownloadUrl;
        }
        public class Entitlement
        {
            public bool isSuccess;
            public bool isActivated;
            public string addNewActivationCodeUrl;
            public string serverTimeUtc;
            public string serverAction;
            public string serverActionUrl;

            public List<Feature> features = new List<Feature>();
        }

        public static bool CreateServerResponse() {


            bool ret = false;
            try {
                Entitlement ent = new Entitlement() { isSuccess = true, serverTimeUtc = CommonHelper.GetRoundtripUTCTime(DateTime.UtcNow), isActivated = true, addNewActivationCodeUrl = "https://entitlement.example/Entitlement/AddNewActivationCode.htm", serverAction = ServerAction.Activate.ToString(), serverActionUrl = "https://entitlement.example/Entitlement/Activate.htm" };
                
                // The expiration, warning, grace and auto-renew values set here stay the same for
                // all four additions, since only the name and, at the end, sdkDownloadUrl change
                // between clones.
                Feature f = new Feature();

                f.name = Name.AntiVirus.ToString();
                f.expirationDateUtc = CommonHelper.GetRoundtripUTCTime(DateTime.UtcNow);
                f.activationCode = "XXXX-XXXX-XXXX-XXXX-XXXX";
                f.typeCode = TypeCode.Full.ToString();
                f.warningPeriodDays = 30;
                f.gracePeriodDays = 60;
                f.willAutoRenew = false;
                ent.features.Add(OMCommon.Clone<Feature>(f));

                f.name = Name.Tuneup.ToString();
                ent.features.Add(OMCommon.Clone<Feature>(f));

                f.name = Name.ParentalControls.ToString();
                ent.features.Add(OMCommon.Clone<Feature>(f));

                // sdkDownloadUrl is set on the template only after the first three additions.
                f.name = Name.Backup.ToString();
                f.sdkDownloadUrl = "https://sdk.example/SDKs/latestSDK.exe";
                ent.features.Add(OMCommon.Clone<Feature>(f));

                NewtonsoftHelper.SerializesObject(ent);

            } catch (Exception ex) {

                Logger.Instance.Error("EntitlementCDLP Error - " + ex.Message, true);
            }

            return ret; ;
        }
    }
}

/*
 * Keeps a process-wide record of which product packages are installed and answers licensing and
 * feature questions from it. The single instance reads a comma-separated list of short codes from
 * the SuiteTypes registry value, maps each code to a SuiteTypeTag, and keeps the distinct valid
 * tags in order. Refresh repeats that read. The Has* properties test that tag list under
 * lock(this). The feature properties either combine those results or, when DynamicFeatures is set,
 * pass the question to DynamicFeatures.ProductMgr. The other methods translate between tags,
 * registry codes, long display names and short labels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Jalvivik.Common
{
    public class SuiteTypeMgr
	{
		public static SuiteTypeMgr Instance
		{
			get
			{
				return instance;
			}
		}

		/// <summary>
		/// When true, each Has...Feature property returns ProductMgr's answer instead of the
		/// tag-based rule; plain tag properties such as HasISS are not affected.
		/// </summary>
		private bool _dynamicFeatures = false;
		public bool DynamicFeatures {
            get
            {
				return _dynamicFeatures;
            }
			set
			{
				_dynamicFeatures = value;
			}
        }

		/// <summary>
		/// Registry codes for each tag. SuiteTextToSuiteTag matches them exactly and
		/// case-sensitively, and SuiteTagToSuiteText returns them, so changing one changes what the
		/// registry value must contain.
		/// </summary>
		private readonly string _amSuiteType = "am";
        private readonly string _issSuiteType = "iss";
        private readonly string _premiumSuiteType = "issps";
        private readonly string _unlimitedSuiteType = "tdus";
        private readonly string _ultimateSuiteType = "tdults";
        private readonly string _ispSuiteType = "isp";
        private readonly string _premiumNoTuneupSuiteType = "isspsnt";
        private readonly string _tuneupSAProduct = "tuneup";
        private readonly string _backupSAProduct = "backup";

        /// <summary>
        /// Display names are built once, when the single instance is constructed, from
        /// GlobalVar.BRAND_NAME, so a later change to BRAND_NAME is not reflected. AntiVirus and
        /// Ultimate share one name, as do Premium and PremiumNoTuneup.
        /// </summary>
        private readonly string _antiVirusSuiteTypeDesc = GlobalVar.BRAND_NAME + " Total Protection";
        private readonly string _issSuiteTypeDesc = GlobalVar.BRAND_NAME + " Internet Security";
        private readonly string _premiumSuiteTypeDesc = GlobalVar.BRAND_NAME + " Premium Internet Security";
        private readonly string _unlimitedSuiteTypeDesc = GlobalVar.BRAND_NAME + " Unlimited Internet Security";
        private readonly string _ultimateSuiteTypeDesc = GlobalVar.BRAND_NAME + " Total Protection";
		/// <summary>
		/// The suffix depends on the brand: when BRAND_NAME equals HardCodedNordeVikCompanyName,
		/// ignoring case, the name ends in Internet Security; otherwise it ends in Endpoint
		/// Protection.
		/// </summary>
		private readonly string _ispSuiteTypeDesc = GlobalVar.BRAND_NAME + ((GlobalVar.BRAND_NAME.Equals(GlobalVar.HardCodedNordeVikCompanyName, StringComparison.InvariantCultureIgnoreCase)) ? " Internet Security" :" Endpoint Protection");
		private readonly string _premiumNoTuneupSuiteTypeDesc = GlobalVar.BRAND_NAME + " Premium Internet Security";

        private readonly string _tuneupSuiteTypeDesc = GlobalVar.BRAND_NAME + " PC Tune-Up";
        private readonly string _bBackupSuiteTypeDesc = GlobalVar.BRAND_NAME + " Online Backup";
		
		/// <summary>
		/// Installed tags in registry order, with duplicates and unknown codes removed; every read
		/// and write of this list happens under lock(this).
		/// </summary>
		private List<SuiteTypeTag> _suiteTags = new List<SuiteTypeTag>();

        /// <summary>
        /// Private so that the static instance is the only one. Field initializers have already
        /// created _suiteTags and the descriptions before Get runs.
        /// </summary>
        private SuiteTypeMgr()
        {            
            Get();
        }

        /// <summary>
        /// Loads the tag list from the SuiteTypes value under ProductRootKey. An empty result
        /// leaves the current list untouched, so Refresh never clears tags that were already
        /// loaded; any other result rebuilds the list. Exceptions are logged and swallowed, so the
        /// first read during static initialization does not throw out of the constructor.
        /// </summary>
        private void Get()
        {
            try
            {
                lock (this)
                {
                    string s = RegHelper.GetValue(GlobalVar.ProductRootKey, "SuiteTypes", "");

                    if (!string.IsNullOrEmpty(s))
                    {
                        _suiteTags.Clear();

                        // Each item is trimmed and mapped, and unknown codes become Invalid and
                        // are skipped. Distinct after every add keeps the first occurrence, so
                        // "iss, am,iss,xyz" yields [ISS, AntiVirus].
                        string[] list = s.Split(',');
                        var st = SuiteTypeTag.Invalid;
                        foreach (var item in list)
                        {
							st = SuiteTextToSuiteTag(item.Trim());
                            if(st != SuiteTypeTag.Invalid)
                            {
                                _suiteTags.Add(st);
                                _suiteTags = _suiteTags.Distinct().ToList();
							}
						}
                    }

					// string.Join on the enum list logs tag names such as ISS,AntiVirus, not the
					// registry codes.
					Jalvivik.Common.Logger.Instance.Trace("SuiteTypes: " + string.Join(",", _suiteTags));
				}
            }
            catch (Exception e)
            {
                Jalvivik.Common.Logger.Instance.Error("SuiteTypeMgr Get Error - " + e.Message, false);
            }
        }

        /// <summary>
        /// Rereads the registry; as in Get, an empty value keeps the previous tags.
        /// </summary>
        public void Refresh()
        {
            Get();
        }

        /// <summary>
        /// Each tag property is a Contains check on _suiteTags taken under the lock.
        /// </summary>
        public bool HasAntivirus
        {
            get
            {
                lock (this)
                {
                    return _suiteTags.Contains(SuiteTypeTag.AntiVirus);
                }
            }
        }

        public bool HasISS
        {
            get
            {
                lock (this)
                {
					return _suiteTags.Contains(SuiteTypeTag.ISS);
                }
            }
        }

        public bool HasPremium
        {
            get
            {
                lock (this)
                {
					return _suiteTags.Contains(SuiteTypeTag.Premium);
                }
            }
        }

        public bool HasUnlimited
        {
            get
            {
                lock (this)
                {
					return _suiteTags.Contains(SuiteTypeTag.Unlimited);
                }
            }
        }

        public bool HasUltimate
        {
            get
            {
                lock (this)
                {
					return _suiteTags.Contains(SuiteTypeTag.Ultimate);
                }
            }
        }


        public bool HasISP
        {
            get
            {
                lock (this)
                {
					return _suiteTags.Contains(SuiteTypeTag.ISP);
                }
            }
        }

		public bool HasPremiumNoTuneup
        {
            get
            {
                lock (this)
                {
					return _suiteTags.Contains(SuiteTypeTag.PremiumNoTuneup);
                }
            }
        }

        public bool HasStandAloneTuneup
        {
            get
            {
                lock (this)
                {
					return _suiteTags.Contains(SuiteTypeTag.TuneupSA);
                }
            }
        }

        public bool HasStandAloneBackup
        {
            get
            {
                lock (this)
                {
					return _suiteTags.Contains(SuiteTypeTag.BackupSA);
                }
            }
        }

        /// <summary>
        /// Counts only the six full-suite tags, so AntiVirus and the stand-alone tuneup and backup
        /// tags do not make this true. The nested Has* calls take the same lock again, which
        /// Monitor allows because it is reentrant.
        /// </summary>
        public bool HasSuite
        {
            get
            {
                lock (this)
                {
                    return HasISS || HasISP || HasPremium || HasPremiumNoTuneup || HasUnlimited || HasUltimate;
                }
            }
        }

        public bool HasAntivirusOrSuite
        {
            get
            {
                lock (this)
                {
					return HasAntivirus || HasSuite;
                }
            }
        }


		/// <summary>
		/// True for any loaded tag, stand-alone ones included.
		/// </summary>
		public bool HasAny
        {
            get
            {
                lock (this)
                {
					return _suiteTags.Count() > 0;
                }
            }
        }

		public bool HasNone
        {
            get
            {
                lock (this)
                {
					return !(HasAny);
                }
            }
        }

        public bool HasStandAloneProduct
        {
            get
            {
                lock (this)
                {
					return HasStandAloneTuneup || HasStandAloneBackup;
                }
            }
        }

        /// <summary>
        /// With DynamicFeatures off, backup comes with every paid suite tier, PremiumNoTuneup
        /// included, but not with ISS or ISP.
        /// </summary>
        public bool HasSuiteBackupFeature {
            get
            {
                if (DynamicFeatures)
                    return Jalvivik.ObjectModule.DynamicFeatures.ProductMgr.Instance.HasSuiteBackupFeature;
                else
                {
                    return HasPremium || HasPremiumNoTuneup || HasUnlimited || HasUltimate;
                }
            }
        }

        public bool HasBackupFeature
        {
            get
            {
                if (DynamicFeatures)
                    return Jalvivik.ObjectModule.DynamicFeatures.ProductMgr.Instance.HasBackupFeature;
                else
                {
                    return HasSuiteBackupFeature || HasStandAloneBackup;
                }
            }
        }

        /// <summary>
        /// Unlike the backup rule, this one leaves out PremiumNoTuneup, so tags [PremiumNoTuneup]
        /// give backup but no tuneup.
        /// </summary>
        public bool HasSuiteTuneupFeature {
            get
            {
                if (DynamicFeatures)
                    return Jalvivik.ObjectModule.DynamicFeatures.ProductMgr.Instance.HasSuiteTuneupFeature;
                else
                {
                    return HasPremium || HasUnlimited || HasUltimate;
                }
            }
        }

        /// <summary>
        /// Only the Unlimited and Ultimate tiers include cleaning when DynamicFeatures is off.
        /// </summary>
        public bool HasSuiteTuneupCleanFeature {
            get
            {
                if (DynamicFeatures)
                    return Jalvivik.ObjectModule.DynamicFeatures.ProductMgr.Instance.HasSuiteTuneupCleanFeature;
                else
                {
                    return HasUnlimited || HasUltimate;
                }
            }
        }

        public bool HasTuneupFeature
        {
            get
            {
                if (DynamicFeatures)
                    return Jalvivik.ObjectModule.DynamicFeatures.ProductMgr.Instance.HasTuneupFeature;
                else
                {
                    return HasSuiteTuneupFeature || HasStandAloneTuneup;
                }
            }
        }

        /// <summary>
        /// The stand-alone tuneup counts here even though it is not a suite.
        /// </summary>
        public bool HasVulnerabilityFeature
        {
            get
            {
                if (DynamicFeatures)
                    return Jalvivik.ObjectModule.DynamicFeatures.ProductMgr.Instance.HasVulnerabilityFeature;
                else
                {
                    return HasUnlimited || HasUltimate || HasStandAloneTuneup;
                }
            }
        }

        public bool HasParentalControlFeature
        {
            get
            {
                if (DynamicFeatures)
                    return Jalvivik.ObjectModule.DynamicFeatures.ProductMgr.Instance.HasParentalControlFeature;
                else
                {
                    return HasSuite;
                }
            }
        }

        public bool HasAntiVirusFeature
        {
            get
            {
                if (DynamicFeatures)
                    return Jalvivik.ObjectModule.DynamicFeatures.ProductMgr.Instance.HasAntiVirusFeature;
                else
                {
                    return HasAntivirusOrSuite;
                }
            }
        }

        public bool HasFullWebFilteringFeature
        {
            get
            {
                if (DynamicFeatures)
                    return Jalvivik.ObjectModule.DynamicFeatures.ProductMgr.Instance.HasFullWebFilteringFeature;
                else
                {
                    return HasSuite;
                }
            }
        }

        /// <summary>
        /// With DynamicFeatures off, HasAntiVirusFeature reduces to HasAntivirus || HasSuite, so
        /// this is true only for an AntiVirus tag with no suite tag. For example, [AntiVirus] gives
        /// true, while [AntiVirus, ISS] gives false because the suite gets full filtering instead.
        /// </summary>
        public bool HasPartialWebFilteringFeature
        {
            get
            {
                if (DynamicFeatures)
                    return Jalvivik.ObjectModule.DynamicFeatures.ProductMgr.Instance.HasPartialWebFilteringFeature;
                else
                {
                    return HasAntiVirusFeature && !HasSuite;
                }
            }
        }

        public bool HasVPNFeature
        {
            get
            {
                if (DynamicFeatures)
                    return Jalvivik.ObjectModule.DynamicFeatures.ProductMgr.Instance.HasVPNFeature;
                else
                {
                    return HasUltimate || HasUnlimited;
                }
            }
        }

        public bool HasPasswordManagerFeature
        {
            get
            {
                if (DynamicFeatures)
                    return Jalvivik.ObjectModule.DynamicFeatures.ProductMgr.Instance.HasPasswordManagerFeature;
                else
                {
                    return HasSuite;
                }
            }
        }

        public bool HasIdentityManagerFeature
        {
            get
            {
                if (DynamicFeatures)
                    return Jalvivik.ObjectModule.DynamicFeatures.ProductMgr.Instance.HasIdentityManagerFeature;
                else
                {
                    return HasSuite;
                }
            }
        }

        /// <summary>
        /// Number of distinct valid tags, stand-alone ones included.
        /// </summary>
        public int SuitesCount
        {
            get
            {
                lock (this)
                {
					return _suiteTags.Count();
                }
            }
        }

		/// <summary>
		/// Comma-joined enum names such as "Premium,TuneupSA", which is the format
		/// GetProductsShortDescriptionByTagString reads with Enum.Parse.
		/// </summary>
		public string GetAllSuiteTags()
        {
            lock (this)
            {
				return string.Join(",", _suiteTags);
            }
        }

		/// <summary>
		/// Picks one tag by fixed priority, not by registry order: AntiVirus, ISS, Premium,
		/// Unlimited, Ultimate, ISP, then PremiumNoTuneup. Tags [Ultimate, AntiVirus] give
		/// AntiVirus, and an empty or stand-alone-only list gives Invalid.
		/// </summary>
		public SuiteTypeTag GetSuiteTag
        {
            get
            {
                lock (this)
                {
                    if (HasAntivirus)
						return SuiteTypeTag.AntiVirus;

                    if (HasISS)
						return SuiteTypeTag.ISS;

					if (HasPremium)
						return SuiteTypeTag.Premium;

					if (HasUnlimited)
						return SuiteTypeTag.Unlimited;

					if (HasUltimate)
						return SuiteTypeTag.Ultimate;

					if (HasISP)
						return SuiteTypeTag.ISP;

					if (HasPremiumNoTuneup)
						return SuiteTypeTag.PremiumNoTuneup;

					return SuiteTypeTag.Invalid;
                }
            }
        }

		/// <summary>
		/// Goes through GetSuiteTypeDescriptionByTag, so a non-empty PRODUCT_NAME wins, and an
		/// Invalid tag yields the text "Invalid".
		/// </summary>
		public string GetInstalledSuiteDescription
        {
            get
            {
                lock (this)
                {
					return GetSuiteTypeDescriptionByTag(GetSuiteTag);
                }
            }
        }

		/// <summary>
		/// Backup is listed before tuneup, joined by ", ", and the result is empty when neither is
		/// installed. Each name goes through GetSuiteTypeDescriptionByTag, so a non-empty
		/// PRODUCT_NAME appears once for each installed stand-alone product.
		/// </summary>
		public string GetInstalledStandAloneProductDescription
        {
            get
            {
                lock (this)
                {
                    string sDesc = string.Empty;
	
                    if (HasStandAloneBackup)
                        sDesc = GetSuiteTypeDescriptionByTag(SuiteTypeTag.BackupSA);

                    if (HasStandAloneTuneup)
                    {
                        if (!string.IsNullOrEmpty(sDesc))
                            sDesc += ", ";

                        sDesc += GetSuiteTypeDescriptionByTag(SuiteTypeTag.TuneupSA);
                    }

                    return sDesc;
                }
            }
        }

        /// <summary>
        /// Only the two stand-alone tags are excluded, so Invalid and any other enum value count as
        /// suite products.
        /// </summary>
        public bool IsSuiteProduct(SuiteTypeTag tag)
        {
            if (tag == SuiteTypeTag.BackupSA)
                return false;

            if (tag == SuiteTypeTag.TuneupSA)
                return false;

            return true;
        }

        public bool IsSABackupProduct(SuiteTypeTag tag)
        {
            return tag == SuiteTypeTag.BackupSA;
        }

        public bool IsSATuneupProduct(SuiteTypeTag tag)
        {
            return tag == SuiteTypeTag.TuneupSA;
        }

        public bool IsStandAloneProduct(SuiteTypeTag tag)
        {
            return IsSATuneupProduct(tag) || IsSABackupProduct(tag);
        }

        /// <summary>
        /// Inverse of SuiteTextToSuiteTag for the nine known tags. Invalid maps to "Invalid", and
        /// any value not listed maps to "Unknown" instead of throwing.
        /// </summary>
        public string SuiteTagToSuiteText(SuiteTypeTag tag)
        {
            if (tag == SuiteTypeTag.AntiVirus)
                return _amSuiteType;

            if (tag == SuiteTypeTag.ISS)
                return _issSuiteType;

			if (tag == SuiteTypeTag.Premium)
                return _premiumSuiteType;

			if (tag == SuiteTypeTag.Unlimited)
                return _unlimitedSuiteType;

			if (tag == SuiteTypeTag.Ultimate)
                return _ultimateSuiteType;

			if (tag == SuiteTypeTag.ISP)
                return _ispSuiteType;

			if (tag == SuiteTypeTag.PremiumNoTuneup)
                return _premiumNoTuneupSuiteType;

            if (tag == SuiteTypeTag.TuneupSA)
                return _tuneupSAProduct;

            if (tag == SuiteTypeTag.BackupSA)
                return _backupSAProduct;

			if (tag == SuiteTypeTag.Invalid)
				return "Invalid";

			return "Unknown";
		}

		/// <summary>
		/// Uses exact ordinal comparison, so "ISS" or " iss" give Invalid, which is why Get trims
		/// first. A null argument also falls through to Invalid, because == on strings does not
		/// throw.
		/// </summary>
		public SuiteTypeTag SuiteTextToSuiteTag(string SuiteType)
        {
			try
			{
				if (SuiteType == _amSuiteType)
					return SuiteTypeTag.AntiVirus;

				if (SuiteType == _issSuiteType)
					return SuiteTypeTag.ISS;

				if (SuiteType == _premiumSuiteType)
					return SuiteTypeTag.Premium;

				if (SuiteType == _unlimitedSuiteType)
					return SuiteTypeTag.Unlimited;

				if (SuiteType == _ultimateSuiteType)
					return SuiteTypeTag.Ultimate;

				if (SuiteType == _ispSuiteType)
					return SuiteTypeTag.ISP;

				if (SuiteType == _premiumNoTuneupSuiteType)
					return SuiteTypeTag.PremiumNoTuneup;

                if (SuiteType == _tuneupSAProduct)
                    return SuiteTypeTag.TuneupSA;

                if (SuiteType == _backupSAProduct)
                    return SuiteTypeTag.BackupSA;

				return SuiteTypeTag.Invalid;
			}
			catch(Exception e)
			{
				Jalvivik.Common.Logger.Instance.Error("Error - " + e.Message, false);
			}
			return SuiteTypeTag.Invalid;
		}

		/// <summary>
		/// A non-empty GlobalVar.PRODUCT_NAME overrides every tag, Invalid included. Otherwise this
		/// returns the brand-prefixed name built at construction, or "Invalid" for a tag that has
		/// no name.
		/// </summary>
		public string GetSuiteTypeDescriptionByTag(SuiteTypeTag tag)
		{
			if(!string.IsNullOrEmpty(GlobalVar.PRODUCT_NAME))
				return GlobalVar.PRODUCT_NAME;

			try
			{
				if (tag == SuiteTypeTag.AntiVirus)
					return _antiVirusSuiteTypeDesc;

				if (tag == SuiteTypeTag.ISS)
					return _issSuiteTypeDesc;
				
				if (tag == SuiteTypeTag.Premium)
					return _premiumSuiteTypeDesc;
				
				if (tag == SuiteTypeTag.Unlimited)
					return _unlimitedSuiteTypeDesc;
				
				if (tag == SuiteTypeTag.Ultimate)
					return _ultimateSuiteTypeDesc;
				
				if (tag == SuiteTypeTag.ISP)
					return _ispSuiteTypeDesc;
				
				if (tag == SuiteTypeTag.PremiumNoTuneup)
					return _premiumNoTuneupSuiteTypeDesc;

				if (tag == SuiteTypeTag.TuneupSA)
					return _tuneupSuiteTypeDesc;

                if (tag == SuiteTypeTag.BackupSA)
                    return _bBackupSuiteTypeDesc;

				return "Invalid";
			}
			catch (Exception e)
			{
				Jalvivik.Common.Logger.Instance.Error("Error - " + e.Message, false);
			}
			return string.Empty;
		}

		/// <summary>
		/// PremiumNoTuneup shares the label Premium, and a value not listed gives "Invalid
		/// '&lt;value&gt;'" using the enum's own formatting. With wrapped true, ISS becomes
		/// "[ISS]".
		/// </summary>
		public string GetProductShortDescriptionByTag(SuiteTypeTag tag, bool wrapped = true)
		{
            string sDesc = string.Empty;
            try
			{
				if (tag == SuiteTypeTag.AntiVirus)
					sDesc += "AntiVirus";
				else
				if (tag == SuiteTypeTag.ISS)
					sDesc += "ISS";
				else
				if (tag == SuiteTypeTag.Premium)
					sDesc += "Premium";
				else
				if (tag == SuiteTypeTag.Unlimited)
					sDesc += "Unlimited";
				else
				if (tag == SuiteTypeTag.Ultimate)
					sDesc += "Ultimate";
				else
				if (tag == SuiteTypeTag.ISP)
					sDesc += "ISP";
				else
				if (tag == SuiteTypeTag.PremiumNoTuneup)
					sDesc += "Premium";
				else
				if (tag == SuiteTypeTag.TuneupSA)
					sDesc += "Tuneup";
				else
				if (tag == SuiteTypeTag.BackupSA)
					sDesc += "Backup";
				else
					sDesc += string.Format("Invalid '{0}'", tag);

				if (wrapped)
					sDesc = "[" + sDesc + "]";
			}
			catch (Exception e)
			{
				Jalvivik.Common.Logger.Instance.Error(string.Format("GetProductShortDescriptionByTag Error {0} - ", tag) + e.Message, false);
				sDesc = "Invalid";
			}

			return sDesc;
		}

		/// <summary>
		/// Expects enum names, not registry codes, because each item is read with Enum.Parse, which
		/// is case-sensitive in this overload.
		/// </summary>
		public string GetProductsShortDescriptionByTagString(string tags, bool wrapped = true, string version = "")
		{
            string sDesc = string.Empty;
            try
            {
                // Empty input returns "" at once. The finally block still runs, but it adds no
                // version or brackets to an empty result.
                if(string.IsNullOrEmpty(tags))
                {
					Jalvivik.Common.Logger.Instance.Warn("GetProductsShortDescriptionByTagString : Empty device tags.", false);
					return sDesc;
                }
				List<string> lstDescs = tags.Split(',').ToList();				
				// Empty items from doubled or trailing commas are dropped, so "ISS,,Premium" is
				// accepted. If nothing is left, as with ",", the thrown ArgumentException is
				// caught below.
				lstDescs.RemoveAll(x => x.Length == 0);
				if (lstDescs == null || lstDescs.Count() == 0)
                {
					throw new ArgumentException("Invalid tags format");
                }
					
					
				var tag = SuiteTypeTag.Invalid;
				foreach(var desc in lstDescs)
                {
					// A name that does not parse throws and discards the labels built so far, so
					// the whole result becomes "Invalid".
					tag = (SuiteTypeTag)Enum.Parse(typeof(SuiteTypeTag), desc);
					if (!string.IsNullOrEmpty(sDesc))
						sDesc += ", ";
					sDesc += GetProductShortDescriptionByTag(tag, false);
                }
				lstDescs.Clear();
				lstDescs = null;
			}
			catch (Exception e)
			{
				Jalvivik.Common.Logger.Instance.Error(string.Format("GetProductsShortDescriptionByTagString Error ") + tags + " - " + e.Message, false);
				sDesc = "Invalid";
			}
			finally
			{
				// The version and the brackets are added to every non-empty result, "Invalid"
				// included. For example, "ISS,TuneupSA" with version "2" gives "[ISS, Tuneup -
				// v2]", and a bad name gives "[Invalid - v2]".
				try
				{
					sDesc = sDesc.Trim() ?? "";
				}
				catch (Exception) { }

				if (!string.IsNullOrEmpty(version) && !string.IsNullOrEmpty(sDesc))
				{
					sDesc += " - v" + version;
				}
				if (wrapped && !string.IsNullOrEmpty(sDesc))
					sDesc = "[" + sDesc + "]";
			}

			return sDesc;
		}


		/// <summary>
		/// Uses the same priority as GetSuiteTag, then falls back to the stand-alone tuneup before
		/// backup, the reverse of GetInstalledStandAloneProductDescription. Returns "Invalid" when
		/// nothing is installed and PRODUCT_NAME is empty.
		/// </summary>
		public string GetSuiteTypeDescription()
        {
			if (!string.IsNullOrEmpty(GlobalVar.PRODUCT_NAME))
				return GlobalVar.PRODUCT_NAME;

			try
            {
                if (HasAntivirus)
                    return _antiVirusSuiteTypeDesc;

                if (HasISS)
                    return _issSuiteTypeDesc;

                if (HasPremium)
                    return _premiumSuiteTypeDesc;

                if (HasUnlimited)
                    return _unlimitedSuiteTypeDesc;

                if (HasUltimate)
                    return _ultimateSuiteTypeDesc;

                if (HasISP)
                    return _ispSuiteTypeDesc;

                if (HasPremiumNoTuneup)
                    return _premiumNoTuneupSuiteTypeDesc;

                if (HasStandAloneTuneup)
                    return _tuneupSuiteTypeDesc;

                if (HasStandAloneBackup)
                    return _bBackupSuiteTypeDesc;

                return "Invalid";
            }
            catch (Exception e)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + e.Message, false);
            }
            return string.Empty;
        }

        /// <summary>
        /// The static initializer builds the single instance, and with it runs the first registry
        /// read, when the class is first used.
        /// </summary>
        private static readonly SuiteTypeMgr instance = new SuiteTypeMgr();
    }
}

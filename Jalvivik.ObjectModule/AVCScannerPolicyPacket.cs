/*
 * Holds the AVC part of the scanner policy as named values in the packet, with typed properties
 * that read each value with a fixed default and write it back. Changing ProtectionSliderMode
 * stores the new mode and then calls GetDefaults. For Low, Recommended or High, GetDefaults
 * rewrites the AVC settings from hard-coded presets, then from the matching section of the feature
 * config file when one is read. Off and Customize leave the current settings untouched, so a
 * customized policy keeps its values.
 */
using System;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule
{
    public class AVCScannerPolicyPacket : AVScannerPolicyPacket
    {
        /// <summary>
        /// Applies the preset for SliderMode in two layers: the switch sets fixed values and loads
        /// the config store, then the store's section for the same mode overrides them. Any
        /// exception, such as a key missing from that section, is logged and ends the method.
        /// Settings already overwritten from the file then keep their new values, and the rest keep
        /// the hard-coded ones.
        /// </summary>
        protected override void GetDefaults(AVScannerPolicyPacket.SliderVal SliderMode)
        {
            // reset to default to cover cases when the slidermode is changed and property needs to be set back to default
            AVScannerPolicyStore _policystore = null;

            try
            {
                switch (SliderMode)
                {
                    case SliderVal.Low:
                        // For example, with Low the threshold becomes Low, quarantine is on, all
                        // three trace cleanups are off, cloud is off and performance mode is on,
                        // unless the file says otherwise below.
                        _policystore = ReadAVFeatureConfigFile();
                        AVCThreshold = AVScannerPolicyPacket.AVCThresholdLevel.Low;
                        AVCEnableQuarantine = true;
                        AVCCleanModifiedTraces = false;
                        AVCCleanCreatedTraces = false;
                        AVCCleanPreExistingTraces = false;
                        AVCEnableCloud = false;
                        AVCPerformanceMode = true;
                        break;
                    case SliderVal.Recommended:
                        _policystore = ReadAVFeatureConfigFile();
                        AVCThreshold = AVScannerPolicyPacket.AVCThresholdLevel.Recommended;
                        AVCEnableQuarantine = true;
                        AVCCleanModifiedTraces = true;
                        AVCCleanCreatedTraces = true;
                        AVCCleanPreExistingTraces = false;
                        AVCEnableCloud = true;
                        AVCPerformanceMode = false;
                        break;
                    case SliderVal.High:
                        _policystore = ReadAVFeatureConfigFile();
                        AVCThreshold = AVScannerPolicyPacket.AVCThresholdLevel.High;
                        AVCEnableQuarantine = true;
                        AVCCleanModifiedTraces = true;
                        AVCCleanCreatedTraces = true;
                        AVCCleanPreExistingTraces = false;
                        AVCEnableCloud = true;
                        AVCPerformanceMode = false;
                        break;
                    case SliderVal.Off:
                        break;
                    case SliderVal.Customize:
                        break;
                }

                // The store is only loaded in the three preset cases, so Off and Customize never
                // reach this block.
                if (_policystore != null)
                {
                    Dictionary<string, object> _settings = null;

                    // set the params for the selected sliderval using values from xml
                    if (SliderMode == SliderVal.Low)
                    {
                        _settings = _policystore.low;
                    }
                    else if (SliderMode == SliderVal.Recommended)
                    {
                        _settings = _policystore.recommended;
                    }
                    else if (SliderMode == SliderVal.High)
                    {
                        _settings = _policystore.high;
                    }
                    else
                    {
                        _settings = _policystore.recommended;
                    }

                    if (_settings != null)
                    {
                        // Each value goes through Convert, so the file may hold it as a number or
                        // as a string, and the threshold integer is cast directly to the enum.
                        AVCThreshold = (AVScannerPolicyPacket.AVCThresholdLevel)Convert.ToInt32(_settings["AVCThreshold"]);
                        AVCEnableQuarantine = Convert.ToBoolean(_settings["AVCEnableQuarantine"]);
                        AVCCleanModifiedTraces = Convert.ToBoolean(_settings["AVCCleanModifiedTraces"]);
                        AVCCleanCreatedTraces = Convert.ToBoolean(_settings["AVCCleanCreatedTraces"]);
                        AVCCleanPreExistingTraces = Convert.ToBoolean(_settings["AVCCleanPreExistingTraces"]);
                        AVCEnableCloud = Convert.ToBoolean(_settings["AVCEnableCloud"]);
                        AVCPerformanceMode = Convert.ToBoolean(_settings["AVCPerformanceMode"]);
                    }

                    // The preset sections are cleared after use, so the store object returned by
                    // ReadAVFeatureConfigFile holds no data afterwards.
                    _policystore.low?.Clear();
                    _policystore.recommended?.Clear();
                    _policystore.high?.Clear();
                    _policystore.defaults?.Clear();
                }
            }
            catch (Exception _error)
            {
                Jalvivik.Common.Logger.Instance.Error("GetDefault Error - " + _error.Message, false);
            }
        }

        public AVCScannerPolicyPacket() : base()
        {
            // Tags the packet with the AVC policy subtype, on the same type and channel as the
            // applications packet.
            this.Set(Protocol.AVScanner.PGAType, Protocol.AVScanner.SubTypeAVCPolicy, Protocol.AVScanner.AVPoliciesChannelID);
        }

        // Public API properties
        public AVScannerPolicyPacket.SliderVal ProtectionSliderMode
        {
            get
            {
                // The mode is kept as its integer value, since GetHashCode on an int-backed enum
                // returns that value. An absent entry reads as Recommended.
                return (AVScannerPolicyPacket.SliderVal)this.GetIntValue("SliderMode", AVScannerPolicyPacket.SliderVal.Recommended.GetHashCode());
            }
            set
            {
                this.AddIntValue("SliderMode", value.GetHashCode());
                // Reads the mode back from storage and reapplies the presets. Assigning Low,
                // Recommended or High overwrites all seven AVC settings other than AVCEnable, and
                // assigning the same mode again still resets any edits.
                GetDefaults(this.ProtectionSliderMode);
            }
        }

        // API
        public ProtectionStatus AVCEnable
        {
            get
            {
                // A missing value defaults to On, and GetDefaults never changes this property.
                return (ProtectionStatus)this.GetIntValue("AVCEnable", ProtectionStatus.On.GetHashCode());
            }
            set
            {
                this.AddIntValue("AVCEnable", value.GetHashCode());
            }
        }

        public bool AVCCleanModifiedTraces
        {
            get
            {
                return this.GetBooleanValue("AVCCleanModifiedTraces", false);
            }
            set
            {
                this.AddBooleanValue("AVCCleanModifiedTraces", value);
            }
        }

        public bool AVCCleanCreatedTraces
        {
            get
            {
                return this.GetBooleanValue("AVCCleanCreatedTraces", false);
            }
            set
            {
                this.AddBooleanValue("AVCCleanCreatedTraces", value);
            }
        }

        public bool AVCCleanPreExistingTraces
        {
            get
            {
                return this.GetBooleanValue("AVCCleanPreExistingTraces", false);
            }
            set
            {
                this.AddBooleanValue("AVCCleanPreExistingTraces", value);
            }
        }

        public bool AVCEnableCloud
        {
            get
            {
                return this.GetBooleanValue("AVCEnableCloud", false);
            }
            set
            {
                this.AddBooleanValue("AVCEnableCloud", value);
            }
        }

        public bool AVCPerformanceMode
        {
            get
            {
                return this.GetBooleanValue("AVCPerformanceMode", false);
            }
            set
            {
                this.AddBooleanValue("AVCPerformanceMode", value);
            }
        }

        public bool AVCEnableQuarantine
        {
            get
            {
                // Quarantine is the only boolean here that defaults to true when unset.
                return this.GetBooleanValue("AVCEnableQuarantine", true);
            }
            set
            {
                this.AddBooleanValue("AVCEnableQuarantine", value);
            }
        }

        // Real-time threshold
        public AVScannerPolicyPacket.AVCThresholdLevel AVCThreshold
        {
            get
            {
                // An unset threshold reads as Recommended, matching the default slider mode.
                return (AVScannerPolicyPacket.AVCThresholdLevel)this.GetIntValue("AVCThreshold", AVScannerPolicyPacket.AVCThresholdLevel.Recommended.GetHashCode());
            }
            set
            {
                this.AddIntValue("AVCThreshold", value.GetHashCode());
            }
        }
    }
}

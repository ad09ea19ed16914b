/*
 * Writes preset policy values into the registry for two sliders, the scanner one and the AVC one.
 * Export reads each slider's mode from its own registry key and picks the matching preset
 * dictionary (low, recommended or high). It writes scanner values to the scanner key and AVC
 * values to the AVC key, skipping a key whose slider is Customize or Default. All dictionaries are
 * cleared afterwards, so the store's preset data is gone after one Export.
 */
using Newtonsoft.Json.Linq;
using Jalvivik.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Jalvivik.ObjectModule
{
    public class AVScannerPolicyStore
    {
        public List<KeyValuePair<string, string>> keyvallist = new List<KeyValuePair<string, string>>();
        public Dictionary<string, object> defaults = new Dictionary<string, object>();
        public Dictionary<string, object> low = new Dictionary<string, object>();
        public Dictionary<string, object> recommended = new Dictionary<string, object>();
        public Dictionary<string, object> high = new Dictionary<string, object>();

        /// <summary>
        /// Returns true once both write decisions are made and false if anything throws. The
        /// finally block clears the presets on either path, so the dictionaries must be filled
        /// again before another call.
        /// </summary>
        public bool Export()
        {
            Dictionary<string, string> _AVCPolicyDict = null;
            Dictionary<string, string> _AVCPolicyDict1 = null;
            try
            {
                // A missing SliderMode value reads as Default, which selects no preset and later
                // skips the write for that key.
                int sliderval = RegHelper.GetIntValue(GlobalVar.AntiVirusScannerRootKey, "SliderMode", AVScannerPolicyPacket.SliderVal.Default.GetHashCode());                
                int sliderval1 = RegHelper.GetIntValue(GlobalVar.AntiVirusAVCRootKey, "SliderMode", AVScannerPolicyPacket.SliderVal.Default.GetHashCode());

                Dictionary<string, object> settings = null;
                // For Customize, Default or Off, settings stays null and no scanner values are
                // collected.
                if (sliderval == AVScannerPolicyPacket.SliderVal.Low.GetHashCode())
                {
                    settings = low;
                }
                else if (sliderval == AVScannerPolicyPacket.SliderVal.Recommended.GetHashCode())
                {
                    settings = recommended;
                }
                else if (sliderval == AVScannerPolicyPacket.SliderVal.High.GetHashCode())
                {
                    settings = high;
                }
                // Uses the same selection as above for the AVC slider, in ternary form, so
                // Customize, Default and Off give null.
                Dictionary<string, object> settings1 = sliderval1 == AVScannerPolicyPacket.SliderVal.Low.GetHashCode() ? low : sliderval1 == AVScannerPolicyPacket.SliderVal.Recommended.GetHashCode() ? recommended : sliderval1 == AVScannerPolicyPacket.SliderVal.High.GetHashCode() ? high : null;

                string regkey = GlobalVar.AntiVirusScannerRootKey;
                _AVCPolicyDict = new Dictionary<string, string>();

                string regkey1 = GlobalVar.AntiVirusAVCRootKey;
                _AVCPolicyDict1 = new Dictionary<string, string>();

                // The scanner slider's preset supplies the scanner values and the AVC slider's preset supplies the AVC values.
                foreach (KeyValuePair<string, object> kvp in (settings ?? new Dictionary<string, object>()).Where(p => !p.Key.ToString().ToLower().StartsWith("avc")).Concat((settings1 ?? new Dictionary<string, object>()).Where(p => p.Key.ToString().ToLower().StartsWith("avc"))))
                {
                    // The merged sequence takes keys not starting with "avc" (in any case) from
                    // the scanner preset and keys starting with it from the AVC preset. For
                    // example, scanner slider High and AVC slider Low give high's scanner values
                    // and low's AVC values. Each source has unique keys and the two filters don't
                    // overlap, so Add cannot hit a duplicate. EnableQuarantine and MaxNestedLevel,
                    // matched case-sensitively, are never exported.
                    if (kvp.Key.ToString() != "EnableQuarantine" && kvp.Key.ToString() != "MaxNestedLevel")
                    {
                        if (!kvp.Key.ToString().ToLower().StartsWith("avc"))
                        {
                            // Values are stored as their ToString text, and a null value throws
                            // and makes Export return false.
                            _AVCPolicyDict.Add(kvp.Key, kvp.Value.ToString());
                        }
                        else
                        {
                            _AVCPolicyDict1.Add(kvp.Key, kvp.Value.ToString());
                        }
                    }
                }
                // Off is not excluded here: its null preset leaves the dictionary empty, so it
                // reaches the write with no values.
                if (sliderval != AVScannerPolicyPacket.SliderVal.Customize.GetHashCode() && sliderval != AVScannerPolicyPacket.SliderVal.Default.GetHashCode())
                {
                    string currentValues = string.Join(Environment.NewLine, _AVCPolicyDict.Select(kvp => kvp.Key + ": " + kvp.Value.ToString()));
                    Logger.Instance.Warn("AVScannerPolicyStore AV Export: " + Environment.NewLine + currentValues, false);
                    RegHelper.SetKeyIntValues(_AVCPolicyDict, regkey);
                }
                else
                {
                    Logger.Instance.Warn("AVScannerPolicyStore Export: Update ignored since AV settings are customized by user.", false);
                }
                if (sliderval1 != AVScannerPolicyPacket.SliderVal.Customize.GetHashCode() && sliderval1 != AVScannerPolicyPacket.SliderVal.Default.GetHashCode())
                {
                    string currentValues = string.Join(Environment.NewLine, _AVCPolicyDict1.Select(kvp => kvp.Key + ": " + kvp.Value.ToString()));
                    Logger.Instance.Warn("AVScannerPolicyStore AVC Export: " + Environment.NewLine + currentValues, false);
                    RegHelper.SetKeyIntValues(_AVCPolicyDict1, regkey1);                    
                }
                else
                {
                    Logger.Instance.Warn("AVScannerPolicyStore Export: Update ignored since AVC settings are customized by user.", false);
                }
                return true;
            }
            catch (Exception _error)
            {
                Logger.Instance.Error("AVScannerPolicyStore Export Error - " + _error.Message, false);
            }
            finally
            {
                _AVCPolicyDict?.Clear();
                _AVCPolicyDict1?.Clear();
                low?.Clear();
                recommended?.Clear();
                high?.Clear();
                defaults?.Clear();
            }
            return false;
        }
    }
}

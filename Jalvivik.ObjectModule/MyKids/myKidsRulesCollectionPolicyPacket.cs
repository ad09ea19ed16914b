/*
 * Keeps the kid rule set as a dictionary of MyKidsRule keyed by integer id. It loads from, and
 * writes back to, a stored list of per-rule JSON strings. The constructor parses each string
 * through myKidsUserRulePolicyPacket; UpdateRules, UpdateRule, DeleteRule and Purge change the
 * dictionary in memory; ToJson then rebuilds the packet from it. In JSON-DB mode ToJson refreshes
 * _myKidsRuleList. In the other mode it fills the XML rule template, converted to JSON, once for
 * each rule and stores the resulting string list in _data before the base class serializes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalvivik.Common;

namespace Jalvivik.ObjectModule.MyKids
{
    public class myKidsRulesCollectionPolicyPacket : xmlBaseCommon
    {
        /// <summary>
        /// A fresh packet is built from the template text for every rule, so no field from one rule
        /// carries into the next. A fill failure is logged and rethrown, so ToJson stops and
        /// returns an empty string instead of storing a partial list.
        /// </summary>
        private string _getRawUserInfoFromTemplate(MyKidsRule userRule)
        {
            try
            {
                myKidsUserRulePolicyPacket kid = new myKidsUserRulePolicyPacket(_rawUserTemplate);
                if (!kid.SetUserRule(userRule))
                {
                    throw new Exception("Failed to fill the rule template");
                }
                return kid.GetRawData();
            }
            catch (Exception er)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + er.Message);
                throw;
            }
        }

        private Dictionary<int, MyKidsRule> _rules = new Dictionary<int, MyKidsRule>();

        /// <summary>
        /// Template location under the config folder. It is read only when JSON-DB mode is off.
        /// </summary>
        private string _templateFilePath = System.IO.Path.Combine(Directories.GetConfigFolder(), @"Plugins\MyKids\Templates", "RuleTemplate.xml");

        private string _rawUserTemplate = string.Empty;
        public myKidsRulesCollectionPolicyPacket(string data)
        {
            try
            {
                if (!LocalConfig.MyKidsJsonDB)
                {
                    // Loaded before the stored data and the early return below. This way the
                    // template is ready for ToJson even when the packet starts with no rules.
                    _rawUserTemplate = SerializationHelper.XmlFileJoJsonString(_templateFilePath);
                }
                GetPacket(data);
                _data = GetStored(subtype);
                // No stored rules: the dictionary stays empty and nothing further is parsed.
                if (string.IsNullOrEmpty(_data))
                {
                    return;
                }

                // let build the Dictionary
                if (LocalConfig.MyKidsJsonDB)
                {
                    myKidsUserRulePolicyPacket kid = null;
                    List<string> userRules = NewtonsoftHelper.DeserializeObject<List<string>>(_data);
                    if (userRules == null)
                    {
                        userRules = new List<string>();
                    }
                    foreach (var str in userRules)
                    {
                        try
                        {
                            kid = new myKidsUserRulePolicyPacket(str);
                            // Adding a duplicate rule id throws, which skips that rule only.
                            _rules.Add(kid.GetRuleID(), kid.GetUserRule());
                        }
                        catch (Exception er)
                        {
                            Jalvivik.Common.Logger.Instance.Error("Error - " + er.Message);
                        }
                    }
                }
                else
                {
                    myKidsUserRulePolicyPacket kid = null;
                    // Here a null list makes the foreach throw into the outer catch, which logs
                    // the error and leaves the dictionary empty. Per-rule failures, including a
                    // duplicate id, skip only that rule.
                    List<string> userRules = NewtonsoftHelper.DeserializeObject<List<string>>(_data);
                    foreach (var str in userRules)
                    {
                        try
                        {
                            kid = new myKidsUserRulePolicyPacket(str);
                            _rules.Add(kid.GetRuleID(), kid.GetUserRule());
                        }
                        catch (Exception er)
                        {
                            Jalvivik.Common.Logger.Instance.Error("Error - " + er.Message);
                        }
                    }
                }
            }
            catch (Exception er)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + er.Message);
            }
        }

        public string ToJson()
        {
            string result = string.Empty;
            try
            {
                List<string> rules = new List<string>();

                // Turns each rule into a string: plain JSON in JSON-DB mode, or the filled
                // template otherwise.
                foreach (var kvp in _rules)
                {
                    if (LocalConfig.MyKidsJsonDB)
                    {
                        rules.Add(SerializationHelper.ToJsonDocument<MyKidsRule>(kvp.Value));
                    }
                    else
                    {
                        rules.Add(this._getRawUserInfoFromTemplate(kvp.Value));
                    }
                }

                if (rules.Count() > 0)
                {
                    // The strings are parsed back into new MyKidsRule objects. _myKidsRuleList
                    // therefore holds copies separate from the dictionary, and _data is not
                    // touched in this branch.
                    if (LocalConfig.MyKidsJsonDB)
                    {                        
                        this._myKidsRuleList = new List<MyKidsRule>();
                        foreach (var ur in rules)
                        {
                            this._myKidsRuleList.Add(NewtonsoftHelper.DeserializeObject<MyKidsRule>(ur));
                        }
                    }
                    else
                    {
                        _data = NewtonsoftHelper.SerializesObject(rules);
                    }
                    rules.Clear();
                }
                else
                {
                    // With no rules, both forms are cleared, so neither stale text nor a stale
                    // list reaches the base serialization.
                    _data = string.Empty;
                    this._myKidsRuleList = null;
                }
                result = base.ToJson();
            }
            catch (Exception er)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + er.Message);
            }
            return result;
        }

        /// <summary>
        /// Returns the live dictionary. Changes made through it show up in the next ToJson.
        /// </summary>
        public Dictionary<int, MyKidsRule> GetRulesCollection()
        {
            return _rules;
        }
        public List<MyKidsRule> GetRulesListCollection()
        {
            // A new list over the current values. Adding or removing items in it leaves the
            // dictionary as it is.
            return new List<MyKidsRule>(this._rules.Values);
        }

        /// <summary>
        /// Replaces the whole set, keyed by UserID. The dictionary is cleared first, so a duplicate
        /// UserID throws partway. The method then returns false, and only the rules added before
        /// the duplicate remain.
        /// </summary>
        public bool UpdateRules(List<MyKidsRule> rules)
        {
            try
            {
                this._rules.Clear();

                foreach (var rule in rules)
                {
                    this._rules.Add(rule.UserID, rule);
                }
                return true;
            }
            catch (Exception er)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + er.Message);
            }
            return false;
        }
        /// <summary>
        /// Insert-or-replace keyed by UserID. Remove returns false without throwing when the id is
        /// absent, so the Add that follows always finds the slot free.
        /// </summary>
        public bool UpdateRule(MyKidsRule rule)
        {
            try
            {
                try
                {
                    _rules.Remove(rule.UserID);
                }
                catch (Exception)
                {
                }
                _rules.Add(rule.UserID, rule);
                return true;
            }
            catch(Exception er)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + er.Message);
            }
            return false;
        }
        /// <summary>
        /// Returns false when no rule has that id.
        /// </summary>
        public bool DeleteRule(int ruleID)
        {
            try
            {
                return _rules.Remove(ruleID);
            }
            catch (Exception er)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + er.Message);
            }
            return false;
        }
        /// <summary>
        /// Clears the rules, resets the base state and reports success without any check.
        /// </summary>
        public bool Purge()
        {
            _rules?.Clear();
            Reset();
            return true;
        }
    }
}

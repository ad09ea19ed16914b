/*
 * Holds visibility settings for named UI elements for one product type, keyed by element name.
 */
using Newtonsoft.Json.Linq;
using Jalvivik.Common;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.UIPolicy
{
    public class UIElementPolicy
    {
        public ProductType _productType;
        public Dictionary<string, VisibilityType> _dicElements = new Dictionary<string, VisibilityType>();


        /// <summary>
        /// Replaces any existing entry for the name, so the last Add wins. Any exception, such as a
        /// null name rejected by the dictionary, is logged and reported as false.
        /// </summary>
        public bool Add(string elementName, VisibilityType visibilityType)
        {
            try
            {
                if (_dicElements.ContainsKey(elementName))
                {
                    _dicElements.Remove(elementName);
                }

                _dicElements.Add(elementName, visibilityType);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("UIElementPolicy Add Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// An unlisted name yields VisibilityType.Unknown, the same value as an entry stored as
        /// Unknown.
        /// </summary>
        public VisibilityType Get(string objectName)
        {
            VisibilityType type = VisibilityType.Unknown;
            if (!_dicElements.TryGetValue(objectName, out type))
            {
                return VisibilityType.Unknown;
            }

            return type;
        }
    }
}

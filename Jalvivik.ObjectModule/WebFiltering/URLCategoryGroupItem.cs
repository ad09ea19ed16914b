/*
 * Serializable description of a named category group: enabled and visible flags, description,
 * color and member category names.
 */
using System;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.WebFiltering
{
    [Serializable]
    public class URLCategoryGroupItem
    {
        public string name;

        public bool enabled;

        public bool visible;

        public string description;

        public string color;

        /// <summary>
        /// Starts empty so callers can add names without a null check.
        /// </summary>
        public List<string> categories = new List<string>();
    }
}

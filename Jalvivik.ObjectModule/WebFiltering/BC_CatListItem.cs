/*
 * Serializable record pairing a category name and numeric ID with its group.
 */
using System;

namespace Jalvivik.ObjectModule.WebFiltering
{
    [Serializable]
    public class BC_CatListItem
    {
        public string catGroup;

        public string catName;

        public int catID;
    }
}

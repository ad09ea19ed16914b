/*
 * Serializable result holder with an integer code and a text, which start as 0 and an empty
 * string.
 */
using System;

namespace Jalvivik.ObjectModule.Net
{

    [Serializable]
    public class MessageResult
    {
        public MessageResult()
        {
            this.result = 0;
            this.resultStr = string.Empty;
        }

        public int result { get; set; }

        public string resultStr { get; set; }
    }

}

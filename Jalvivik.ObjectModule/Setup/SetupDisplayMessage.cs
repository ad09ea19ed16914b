using System.Collections.Generic;

namespace Jalvivik.ObjectModule.Setup
{
    /// <summary>
    /// One block of a setup result message: a title, a description and optional bullet lines.
    /// </summary>
    public class SetupDisplayMessage
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public List<string> Bullets { get; set; }

        public SetupDisplayMessage()
        {
        }

        /// <summary>
        /// The list is stored as given, not copied, and may be null; AddTitle and AddEmptyLine pass
        /// null.
        /// </summary>
        public SetupDisplayMessage(string title, string description, List<string> bullets)
        {
            Title = title;
            Description = description;
            Bullets = bullets;
        }
    }
}

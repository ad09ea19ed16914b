namespace Jalvivik.ObjectModule.Tuneup
{
    /// <summary>
    /// One setting of the tune-up policy as the settings page lists it: Value is whether it is on,
    /// SDKValue whether it is a scan category handed to the engine. Equality is by Name, so the
    /// page can join its visible and hidden lists without repeating a setting.
    /// </summary>
    public class TuneupCategoryObject
    {
        public string Name { get; set; }
        public ScanCategory Category { get; set; }
        public bool Value { get; set; }
        public bool SDKValue { get; set; }
        public bool Visible { get; set; }

        /// <summary>
        /// The name comparison is ordinal and case-sensitive. Two null names are equal, so all
        /// unnamed objects match each other.
        /// </summary>
        public override bool Equals(object obj)
        {
            TuneupCategoryObject other = obj as TuneupCategoryObject;
            return other != null && string.Equals(Name, other.Name);
        }

        public override int GetHashCode()
        {
            // This must stay consistent with Equals: equal names give equal hashes, and a null
            // name hashes to 0.
            return Name == null ? 0 : Name.GetHashCode();
        }
    }
}

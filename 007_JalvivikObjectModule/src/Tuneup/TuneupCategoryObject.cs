namespace Jalvivik.ObjectModule.Tuneup
{
    /// <summary>
    /// One category of the tune-up policy as the settings page lists it. Equality is by Name, so
    /// the page can join its visible and hidden lists without repeating a category.
    /// </summary>
    public class TuneupCategoryObject
    {
        public string Name { get; set; }
        public ScanCategory Category { get; set; }
        public bool Enabled { get; set; }
        public bool Visible { get; set; }

        public override bool Equals(object obj)
        {
            TuneupCategoryObject other = obj as TuneupCategoryObject;
            return other != null && string.Equals(Name, other.Name);
        }

        public override int GetHashCode()
        {
            return Name == null ? 0 : Name.GetHashCode();
        }
    }
}

namespace Jalvivik.ObjectModule.UIPolicy
{
    /// <summary>
    /// How a named UI element is shown under the product's policy (UIElementPolicy).
    /// </summary>
    public enum VisibilityType
    {
        /// <summary>
        /// Unknown is the zero default, so an unset value reads as Unknown.
        /// </summary>
        Unknown,
        Visible,
        NotVisible,
        BlackGrayed,
        ReadOnly,
        AuthorizationRequired
    }
}

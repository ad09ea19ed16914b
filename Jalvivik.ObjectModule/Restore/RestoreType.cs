namespace Jalvivik.ObjectModule.Restore
{
    /// <summary>
    /// What a restore run restores: the items the user picked, or what an infection damaged.
    /// Sent as an integer ("RestoreType") in the restore request.
    /// </summary>
    public enum RestoreType
    {
        /// <summary>
        /// Values travel as integers, so renumbering breaks existing requests.
        /// </summary>
        Invalid = -1,
        Custom = 0,
        PostInfection = 1
    }
}

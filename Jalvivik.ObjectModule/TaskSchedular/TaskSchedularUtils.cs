namespace Jalvivik.ObjectModule.TaskSchedular
{
    /// <summary>
    /// Imported with "using static" by the anti-virus feature; it holds no members that any
    /// caller uses.
    /// </summary>
    public static class TaskSchedularUtils
    {
    }
}

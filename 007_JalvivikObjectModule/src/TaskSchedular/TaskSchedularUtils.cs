namespace Jalvivik.ObjectModule.TaskSchedular
{
    public static class TaskSchedularUtils
    {
    }
}

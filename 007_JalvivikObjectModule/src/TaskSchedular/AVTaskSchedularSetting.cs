namespace Jalvivik.ObjectModule.TaskSchedular
{
    public class AVTaskSchedularSetting : TaskSchedularSetting
    {
    }
}

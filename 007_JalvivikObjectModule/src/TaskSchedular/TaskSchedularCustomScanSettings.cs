namespace Jalvivik.ObjectModule.TaskSchedular
{
    public class TaskSchedularCustomScanSettings<T> : GenericPacket where T : TaskSchedularSetting, new()
    {
    }
}

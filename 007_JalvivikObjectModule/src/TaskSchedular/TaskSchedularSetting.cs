namespace Jalvivik.ObjectModule.TaskSchedular
{
    public class TaskSchedularSetting : GenericPacket
    {
    }
}

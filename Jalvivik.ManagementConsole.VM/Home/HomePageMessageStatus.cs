/*
 * Four home page message states, with Neutral as the zero default.
 */
namespace Jalvivik.ManagementConsole.VM.Home
{
    public enum HomePageMessageStatus { Neutral, Safe, Unsafe, Alerted  };
}

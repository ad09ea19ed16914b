/*
 * Eight home page notification states, with Circle as the zero default.
 */
namespace Jalvivik.ManagementConsole.VM.Home
{
    public enum HomePageNotificationStatus { Circle, Check, Warning, Error, Close, Info,Lightbulb,Question};
}

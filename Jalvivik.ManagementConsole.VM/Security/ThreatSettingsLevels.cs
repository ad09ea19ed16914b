/*
 * Four threat settings levels, with Custom after the three fixed ones.
 */
namespace Jalvivik.ManagementConsole.VM.Security
{
    public enum ThreatSettingsLevels {Low,Recommended,High,Custom};
}

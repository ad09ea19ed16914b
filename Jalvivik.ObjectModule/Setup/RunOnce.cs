using System;
using System.IO;
using Jalvivik.Common;

namespace Jalvivik.ObjectModule.Setup
{
    /// <summary>
    /// Plants a command in the machine's RunOnce key, so Windows runs it once at the next logon.
    /// </summary>
    public static class RunOnce
    {
        public static bool Plant(string command, string args)
        {
            try
            {
                // A null or empty command returns false before any registry write.
                if (string.IsNullOrEmpty(command))
                {
                    return false;
                }
                // The command is wrapped in GlobalVar._slash on both ends. Args follow after one
                // space and are not wrapped.
                string commandLine = GlobalVar._slash + command + GlobalVar._slash;
                if (!string.IsNullOrEmpty(args))
                {
                    commandLine += " " + args;
                }
                // One value per planted command, so several plants of one run don't overwrite each other.
                string valueName = GlobalVar.BRAND_NAME_NO_SPACES + "_" + Path.GetFileNameWithoutExtension(command) + "_" + DateTime.Now.Ticks;
                bool result = RegHelper.SetValue(GlobalVar.RunOnceRootKey, valueName, commandLine);
                Logger.Instance.Trace($"RunOnce - Plant: {valueName} = {commandLine}, result:{result}");
                return result;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the registry write, is logged and ends in
                // false, so callers only ever see the bool.
                Logger.Instance.Error("Error - " + ex.Message);
            }
            return false;
        }
    }
}

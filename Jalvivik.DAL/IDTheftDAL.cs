/*
 * Reads the IDProtectionStatus variable from IDTheft.db in the ID-theft plugin folder through
 * CommonDAL, and hands a new value to CommonDAL's variable writer.
 */
namespace Jalvivik.DAL
{
    using System;
    using System.IO;

    public class IDTheftDAL
    {
        public static string GetProtectionStatus()
        {
            string str = string.Empty;
            try
            {
                // The success flag is ignored; every failure path in GetVariable leaves str empty,
                // so callers get an empty string instead of an error.
                CommonDAL.GetVariable(Path.Combine(Common.Directories.GetIDTheftPluginFolder(), "Databases\\IDTheft.db"), "IDProtectionStatus", out str);
            }
            catch (Exception)
            {
            }
            return str;
        }

        public static bool SetProtectionStatus(string value)
        {
            try
            {
                return CommonDAL.SetVariable(Path.Combine(Common.Directories.GetIDTheftPluginFolder(), "Databases\\IDTheft.db"), "IDProtectionStatus", value);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

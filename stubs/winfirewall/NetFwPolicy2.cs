// Stands in for the Windows Firewall COM API (NetFwTypeLib: HNetCfg.FwPolicy2 / INetFwPolicy2), which
// exists only on Windows. Only the members Jalvivik.Features.WindowsFirewall calls are here. The
// per-profile on/off state is real: it is kept for the whole process and saved to a small file, so a
// profile switched off stays off until switched on again (also across runs).
using System;
using System.Collections.Generic;
using System.IO;

namespace NetFwTypeLib
{
    public enum NET_FW_PROFILE_TYPE2_
    {
        NET_FW_PROFILE2_DOMAIN = 1,
        NET_FW_PROFILE2_PRIVATE = 2,
        NET_FW_PROFILE2_PUBLIC = 4,
        NET_FW_PROFILE2_ALL = 2147483647
    }

    public interface INetFwPolicy2
    {
        bool get_FirewallEnabled(NET_FW_PROFILE_TYPE2_ profileType);
        void put_FirewallEnabled(NET_FW_PROFILE_TYPE2_ profileType, bool enabled);
    }

    /// <summary>
    /// The state lives in a temporary file shared by any process using the same path, not in
    /// Windows' firewall configuration. Writes also need no administrator rights here, unlike the
    /// real policy, which refuses changes from an unelevated process.
    /// </summary>
    public class NetFwPolicy2 : INetFwPolicy2
    {
        private static readonly object _locker = new object();
        private static Dictionary<NET_FW_PROFILE_TYPE2_, bool> _state;

        /// <summary>
        /// File that keeps the profile states; FIREWALL_STATE_FILE points it elsewhere (e.g. for a run).
        /// </summary>
        public static string StateFilePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("FIREWALL_STATE_FILE");
                return string.IsNullOrEmpty(path) ? Path.Combine(Path.GetTempPath(), "winfirewall-profiles.txt") : path;
            }
        }

        private static readonly NET_FW_PROFILE_TYPE2_[] _profiles =
        {
            NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_DOMAIN,
            NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE,
            NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC
        };

        private static Dictionary<NET_FW_PROFILE_TYPE2_, bool> _load()
        {
            // Windows starts with every profile on.
            var state = new Dictionary<NET_FW_PROFILE_TYPE2_, bool>();
            foreach (var p in _profiles)
                state[p] = true;

            try
            {
                if (File.Exists(StateFilePath))
                {
                    foreach (var line in File.ReadAllLines(StateFilePath))
                    {
                        var parts = line.Split('=');
                        NET_FW_PROFILE_TYPE2_ profile;
                        bool enabled;
                        if (parts.Length == 2 && Enum.TryParse(parts[0], out profile) && bool.TryParse(parts[1], out enabled))
                            state[profile] = enabled;
                    }
                }
            }
            catch (Exception)
            {
            }

            return state;
        }

        private static void _save()
        {
            try
            {
                var lines = new List<string>();
                foreach (var pair in _state)
                    lines.Add(pair.Key + "=" + pair.Value);
                File.WriteAllLines(StateFilePath, lines);
            }
            catch (Exception)
            {
            }
        }

        public NetFwPolicy2()
        {
            lock (_locker)
            {
                if (_state == null)
                    _state = _load();
            }
        }

        public bool get_FirewallEnabled(NET_FW_PROFILE_TYPE2_ profileType)
        {
            lock (_locker)
            {
                if (profileType == NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_ALL)
                {
                    foreach (var p in _profiles)
                        if (!_state[p])
                            return false;
                    return true;
                }

                bool enabled;
                if (!_state.TryGetValue(profileType, out enabled))
                    throw new ArgumentException("Invalid profile type: " + profileType);
                return enabled;
            }
        }

        public void put_FirewallEnabled(NET_FW_PROFILE_TYPE2_ profileType, bool enabled)
        {
            lock (_locker)
            {
                if (profileType == NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_ALL)
                {
                    foreach (var p in _profiles)
                        _state[p] = enabled;
                }
                else if (_state.ContainsKey(profileType))
                {
                    _state[profileType] = enabled;
                }
                else
                {
                    throw new ArgumentException("Invalid profile type: " + profileType);
                }

                _save();
            }
        }
    }
}

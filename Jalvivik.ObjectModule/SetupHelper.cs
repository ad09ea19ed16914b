using Jalvivik.Common.Net35;
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace Jalvivik.ObjectModule;

/// <summary>
/// The one setup helper shared by the pre-setup (Jalvivik.PreSetup.App), the setup engine (BaseSetup),
/// the setup UI (Jalvivik.Setup), the service and the console: setup settings keys, package names,
/// the continued install service and the pending-reboot flag. It rests on Jalvivik.Common.Net35
/// only, so the pre-setup can use it as well.
/// </summary>
public class SetupHelper
{
	#region Setup settings keys
	public const string TargetInstallDirectory = "TargetInstallDirectory";
	public const string CreateDesktopShurtcut = "CreateDesktopShurtcut";
	public const string RestoreProductData = "RestoreProductData";
	public const string BackupProductData = "BackupProductData";
	public const string ActivationCode = "ActivationCode";
	public const string ProxySettings = "ProxySettings";
	public const string ProductID = "ProductID";
	#endregion

	/// <summary>
	/// Packages a setup installs or removes. The signature members are also setup arguments
	/// ("/" + name) that select the stand-alone setup.
	/// </summary>
	public enum PkgName
	{
		Root,
		Common,
		AntiVirus,
		WebFlt,
		Watcher,
		WSA,
		VPN,
		Tuneup,
		TuneupSA,
		TuneupSignature,
		Backup,
		BackupSA,
		BackupSignature,
		BackupAppSignature
	}

	public enum PkgDisplayName
	{
		Setup
	}

	/// <summary>
	/// A setup that is to run later (after a reboot or once the user agrees): what to run and
	/// whether it was planned.
	/// </summary>
	public class LaterInstall
	{
		/// <summary>
		/// _result is false until set; the two strings start empty.
		/// </summary>
		public bool _result;
		public string _laterInstallCmd = string.Empty;
		public string _laterInstallArgs = string.Empty;
	}

	/// <summary>
	/// The flag a setup leaves when it needs a reboot to finish. It holds the time it was set, so
	/// a later reboot can be told apart from the reboot still due.
	/// </summary>
	public class PendingRebootFlag
	{
		public const string PendingRebootRegVal = "PendingReboot";
		/// <summary>
		/// All reads and deletes below open this key under HKLM.
		/// </summary>
		public static string RootKey = @"SOFTWARE\" + GlobalVar.BRAND_NAME_NO_SPACES + @"\Setup";

		/// <summary>
		/// Only the presence of these keys is checked; their values are never read.
		/// </summary>
		private static readonly string[] _systemRebootKeys = new string[]
		{
			@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending",
			@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"
		};

		public static bool Set(string by)
		{
			Logger.Instance.Trace($"PendingRebootFlag Set by:{by}");
			// The value is UTC ticks as text; Delete parses it back to compare it with the boot
			// time.
			return Exports.SetValue(RootKey, PendingRebootRegVal, DateTime.UtcNow.Ticks.ToString());
		}

		/// <summary>
		/// True while our flag is set, or, with checkSystem, while Windows itself waits for a reboot.
		/// </summary>
		public static bool IsPending(bool checkSystem = true)
		{
			try
			{
				// Our flag is checked first, and any non-empty value counts, even one that is not
				// a number.
				if (!string.IsNullOrEmpty(_getFlag()))
				{
					return true;
				}
				if (checkSystem)
				{
					foreach (string key in _systemRebootKeys)
					{
						using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key))
						{
							if (regKey != null)
							{
								return true;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Error("Error - " + ex.Message);
			}
			return false;
		}

		/// <summary>
		/// Removes the flag. With onlyIfRebooted the flag stays until the machine has started after
		/// it was set.
		/// </summary>
		public static bool Delete(bool onlyIfRebooted = false, string by = "")
		{
			try
			{
				string flag = _getFlag();
				// An absent flag counts as deleted, so the result is true.
				if (string.IsNullOrEmpty(flag))
				{
					return true;
				}
				if (onlyIfRebooted)
				{
					long setTicks;
					// TickCount is milliseconds since start. The uint cast keeps it positive past
					// int.MaxValue, about 24.9 days, and up to about 49.7 days.
					DateTime bootTime = DateTime.UtcNow.AddMilliseconds(-(uint)Environment.TickCount);
					// The flag is kept only when it parses and is newer than the boot time; a flag
					// that does not parse is deleted.
					if (long.TryParse(flag, out setTicks) && new DateTime(setTicks, DateTimeKind.Utc) > bootTime)
					{
						Logger.Instance.Trace($"PendingRebootFlag Delete by:{by} - no reboot since the flag was set, kept.");
						return false;
					}
				}
				using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RootKey, true))
				{
					// The false argument means a missing value does not throw, and a missing key
					// gives null here.
					regKey?.DeleteValue(PendingRebootRegVal, false);
				}
				Logger.Instance.Trace($"PendingRebootFlag Deleted by:{by}");
				return true;
			}
			catch (Exception ex)
			{
				Logger.Instance.Error("Error - " + ex.Message);
			}
			return false;
		}

		private static string _getFlag()
		{
			using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RootKey))
			{
				// The result is empty when the key or the value is missing, so callers only test
				// for empty.
				return regKey?.GetValue(PendingRebootRegVal)?.ToString() ?? string.Empty;
			}
		}
	}

	/// <summary>
	/// Prefix of a command that ContinuesInstall.Create plants under CompanyRunRootKey; the install
	/// service (Jalvivik.InstallSrv.Executer) runs the commands named Setup and Setup_Norestart.
	/// </summary>
	public enum RunSetupType
	{
		RunOnce,
		Run,
		Invalid,
		Setup,
		Setup_Norestart
	}

	public class ContinuesInstall
	{
		/// <summary>
		/// Copies the installer binary and the assemblies it loads into a new folder under the
		/// install service folder and runs the copy with /I. It then stores an optional command under
		/// CompanyRunRootKey. Any exception gives false.
		/// </summary>
		public static bool Create(string command, string args = "", RunSetupType runType = RunSetupType.RunOnce)
		{
			try
			{
				string directoryName = Path.GetDirectoryName(Exports.GetSelfName());
				Logger.Instance.Trace($"ContinuousInstall - Create: Folder:{directoryName ?? "null"}, command:{command ?? "null"}, args:{args ?? "null"}");
				// Delete runs first so an earlier service and its folder are removed before the
				// new copy is installed. Its result is ignored, so a failed cleanup does not stop
				// Create.
				Delete();
				// Ticks make both names unique per run: the folder becomes BRAND_NAME_NO_SPACES +
				// "_" + ticks, and the registry value becomes "RunOnce_" + the same ticks.
				string ticks = DateTime.Now.Ticks.ToString();
				string sourceFileName = Path.Combine(directoryName, GlobalVar.INSTALLER_BIN_NAME);
				string serviceFolder = Path.Combine(Exports.GetInstallServiceFolder(), GlobalVar.BRAND_NAME_NO_SPACES + "_" + ticks);
				string path = Path.Combine(serviceFolder, GlobalVar.INSTALLER_BIN_NAME);
				if (!File.Exists(sourceFileName))
				{
					// A missing installer binary aborts before any folder is created, and Create
					// returns false.
					throw new InvalidOperationException("ContinuousInstall -Source file is missing: " + directoryName);
				}
				Directory.CreateDirectory(serviceFolder);
				// The copied service starts from its folder: the assemblies it loads go along.
				if (!Exports.CopyProgram(sourceFileName, path))
				{
					throw new InvalidOperationException("ContinuousInstall -Copy failed: " + serviceFolder);
				}
				Logger.Instance.Trace("ContinuousInstall -Creating install service now...command: " + Path.Combine(serviceFolder, GlobalVar.INSTALLER_BIN_NAME));
				// This waits up to 600000 ms. Only IsInstalled is logged; the exit code is not
				// checked.
				Exports.ExecuteProcess(Path.Combine(serviceFolder, GlobalVar.INSTALLER_BIN_NAME), "/I", 600000, ProcessWindowStyle.Hidden);
				Logger.Instance.Trace("ContinuousInstall -Completed, Is Service Installed: " + Exports.IsInstalled(GlobalVar.INSTALLER_SRV_NAME));
				if (!string.IsNullOrEmpty(command))
				{
					// The command is wrapped in GlobalVar._slash on both ends; with args the value
					// becomes _slash + command + _slash + " " + args.
					string commandLine = GlobalVar._slash + command + GlobalVar._slash;
					if (!string.IsNullOrEmpty(args))
					{
						commandLine = commandLine + " " + args;
					}
					bool regResult = Exports.SetValue(GlobalVar.CompanyRunRootKey, runType.ToString() + "_" + ticks, commandLine);
					Logger.Instance.Trace($"ContinuousInstall - RegRes = {regResult}, Installed at {path} , command to execute: {commandLine}");
				}
				else
				{
					Logger.Instance.Trace($"ContinuousInstall - No Command, Installed at {path}");
				}
				// The result is true once the install step has run, even if IsInstalled or
				// SetValue reported false.
				return true;
			}
			catch (Exception ex)
			{
				Logger.Instance.Error("ContinuousInstall Error - " + ex.Message);
			}
			return false;
		}

		/// <summary>
		/// Writes setup arguments to a file for a setup that starts later (see argsFilePath) and
		/// returns its path, or an empty string on failure.
		/// </summary>
		public static string SaveArgsFile(string args)
		{
			try
			{
				string folder = Path.Combine(Path.GetTempPath(), GlobalVar.BRAND_NAME_NO_SPACES);
				Directory.CreateDirectory(folder);
				// Ticks in the name make each call's file name differ by time; the files are not
				// removed here.
				string path = Path.Combine(folder, "SetupArgs_" + DateTime.Now.Ticks + ".txt");
				// A null args writes an empty file, which GetFileArgs reads back as an empty
				// array.
				File.WriteAllText(path, args ?? string.Empty);
				return path;
			}
			catch (Exception ex)
			{
				Logger.Instance.Error("Error - " + ex.Message);
			}
			return string.Empty;
		}

		/// <summary>
		/// The arguments saved by SaveArgsFile, split as a command line splits them (quotes group).
		/// When the file cannot be read the given arguments are returned unchanged.
		/// </summary>
		public static string[] GetFileArgs(string argsFilePath, string[] args)
		{
			try
			{
				string fileText = File.ReadAllText(argsFilePath);
				System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
				System.Text.StringBuilder current = new System.Text.StringBuilder();
				bool quoted = false;
				// Quotes only toggle grouping and are dropped; there is no escape. For example, /a
				// "C:\My Dir" /b gives /a, C:\My Dir and /b.
				foreach (char c in fileText)
				{
					if (c == '"')
					{
						quoted = !quoted;
					}
					else if (char.IsWhiteSpace(c) && !quoted)
					{
						if (current.Length > 0)
						{
							list.Add(current.ToString());
							current.Clear();
						}
					}
					else
					{
						current.Append(c);
					}
				}
				if (current.Length > 0)
				{
					list.Add(current.ToString());
				}
				// An empty or all-space file gives an empty array, not the given args.
				return list.ToArray();
			}
			catch (Exception ex)
			{
				Logger.Instance.Error("Error - " + ex.Message);
			}
			return args;
		}

		/// <summary>
		/// Stops and uninstalls the install service found by its registered binary path, then
		/// deletes its folder and a run key. The result is also true when no service is installed.
		/// </summary>
		public static bool Delete()
		{
			try
			{
				Logger.Instance.Trace("ContinuousInstall Delete - Started.");
				string binaryPath = Exports.GetBinaryPath(GlobalVar.INSTALLER_SRV_NAME);
				if (string.IsNullOrEmpty(binaryPath))
				{
					Logger.Instance.Warn($"Service '{GlobalVar.INSTALLER_SRV_NAME}' is not installed, nothing to do.");
					return true;
				}
				Exports.StopService(GlobalVar.INSTALLER_SRV_NAME, 5);
				// The /U run uses the binary in the service folder, so it must finish before that
				// folder is deleted below.
				Exports.ExecuteProcess(binaryPath, "/U", 600000, ProcessWindowStyle.Hidden);
				// GetBinaryPath may return the path wrapped in GlobalVar._slash. Both ends are
				// stripped so that GetDirectoryName receives a bare path.
				if (binaryPath.StartsWith(GlobalVar._slash))
				{
					binaryPath = binaryPath.Substring(GlobalVar._slash.Length);
				}
				if (binaryPath.EndsWith(GlobalVar._slash))
				{
					binaryPath = binaryPath.Remove(binaryPath.Length - GlobalVar._slash.Length, GlobalVar._slash.Length);
				}
				Exports.DeleteAll(Path.GetDirectoryName(binaryPath), true);
				Exports.DeleteSubKey(GlobalVar.CurrVersionRootKey, GlobalVar.CompanyRunRegVal);
				Logger.Instance.Trace($"ContinuousInstall Deleted from {binaryPath}");
				return true;
			}
			catch (Exception ex)
			{
				Logger.Instance.Error("Error - " + ex.Message);
			}
			finally
			{
				// This runs on every exit, including the early return and thrown errors, so the
				// services subkey is always removed.
				Exports.DeleteSubKey(GlobalVar.ServicesRootKey, GlobalVar.INSTALLER_SRV_NAME);
				Logger.Instance.Trace("ContinuousInstall Delete - Completed.");
			}
			return false;
		}
	}
}

using Jalvivik.Common.Net35;
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace Jalvivik.PreSetup.WPF.Net;

public class SetupHelper
{
	public enum RunSetupType
	{
		RunOnce,
		Run,
		Invalid
	}

	public class ContinuesInstall
	{
		/// <summary>
		/// Copies the installer binary and Jalvivik.Common.dll into a new folder under the install
		/// service folder and runs the copy with /I. It then stores an optional command under
		/// CompanyRunRootKey. Any exception gives false.
		/// </summary>
		public static bool Create(string command, string args = "", RunSetupType runType = RunSetupType.RunOnce)
		{
			bool result = false;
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
				long num = DateTime.Now.Ticks;
				string text = num.ToString();
				string sourceFileName = Path.Combine(directoryName, GlobalVar.INSTALLER_BIN_NAME);
				string text2 = Path.Combine(Exports.GetInstallServiceFolder(), GlobalVar.BRAND_NAME_NO_SPACES + "_" + text);
				string path = Path.Combine(text2, GlobalVar.INSTALLER_BIN_NAME);
				if (!File.Exists(sourceFileName))
				{
					throw new InvalidOperationException("ContinuousInstall -Source file is missing: " + directoryName);
				}
				Directory.CreateDirectory(text2);
				File.Copy(sourceFileName, path, overwrite: true);
				string sourceFileName2 = Path.Combine(directoryName, "Jalvivik.Common.dll");
				path = Path.Combine(text2, "Jalvivik.Common.dll");
				File.Copy(sourceFileName2, path, overwrite: true);
				Logger.Instance.Trace("ContinuousInstall -Creating install service now...command: " + Path.Combine(text2, GlobalVar.INSTALLER_BIN_NAME));
				// This waits up to 600000 ms. Only IsInstalled is logged; the exit code is not
				// checked.
				Exports.ExecuteProcess(Path.Combine(text2, GlobalVar.INSTALLER_BIN_NAME), "/I", 600000, ProcessWindowStyle.Hidden);
				Logger instance = Logger.Instance;
				string[] obj = new string[2] { "ContinuousInstall -Completed, Is Service Installed: ", null };
				bool flag = Exports.IsInstalled(GlobalVar.INSTALLER_SRV_NAME);
				obj[1] = flag.ToString();
				instance.Trace(string.Concat(obj));
				if (!string.IsNullOrEmpty(command))
				{
					string text3 = GlobalVar._slash + command + GlobalVar._slash;
					if (!string.IsNullOrEmpty(args))
					{
						text3 = text3 + " " + args;
					}
					bool flag2 = Exports.SetValue(GlobalVar.CompanyRunRootKey, runType.ToString() + "_" + text, text3);
					Logger.Instance.Trace($"ContinuousInstall - RegRes = {flag2.ToString()}, Installed at {path} , command to execute: {text3}");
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
			return result;
		}

		public static bool Delete()
		{
			try
			{
				Logger.Instance.Trace("ContinuousInstall Delete - Started.");
				string text = Exports.GetBinaryPath(GlobalVar.INSTALLER_SRV_NAME);
				if (string.IsNullOrEmpty(text))
				{
					Logger.Instance.Warn($"Service '{GlobalVar.INSTALLER_SRV_NAME}' is not installed, nothing to do.");
					return true;
				}
				Exports.StopService(GlobalVar.INSTALLER_SRV_NAME, 5);
				Exports.ExecuteProcess(text, "/U", 600000, ProcessWindowStyle.Hidden);
				// GetBinaryPath may return the path wrapped in GlobalVar._slash. Both ends are
				// stripped so that GetDirectoryName receives a bare path.
				if (text.StartsWith(GlobalVar._slash))
				{
					text = text.Substring(GlobalVar._slash.Length);
				}
				if (text.EndsWith(GlobalVar._slash))
				{
					text = text.Remove(text.Length - GlobalVar._slash.Length, GlobalVar._slash.Length);
				}
				Exports.DeleteAll(Path.GetDirectoryName(text), true);
				Exports.DeleteSubKey(GlobalVar.CurrVersionRootKey, GlobalVar.CompanyRunRegVal);
				Logger.Instance.Trace($"ContinuousInstall Deleted from {text}");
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

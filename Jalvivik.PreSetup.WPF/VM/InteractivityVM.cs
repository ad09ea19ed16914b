/*
 * Loads its settings from app config, runs one configured program while the window shows progress,
 * then reports the result and sets the process exit code. FirstLoad stores the arguments and the
 * window-creation callback, fills the fields through ParseArgs and GetAppSetting, creates the
 * MainWindowVM and starts Run on a new thread. Run shows the window and, if an AskUser message is
 * set, blocks until UserAnswer is called from the UI. It then runs PathToExecute, waits for it to
 * exit, and picks a reboot, success or error screen by exit code. Finish turns the user's last
 * choice into an exit code and may reboot the machine.
 */
using Jalvivik.Common.Net35;
using SetupHelper = Jalvivik.ObjectModule.SetupHelper;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace Jalvivik.PreSetup.WPF.VM;

public sealed class InteractivityVM
{
	/// <summary>
	/// Volatile so the double-checked lock in Instance never sees a half-built object.
	/// </summary>
	private static volatile InteractivityVM instance;

	private static readonly object syncRoot = new object();

	private const string TOKEN_CURRENT_LOCATION = "{CurrentLocation}";

	private const string TOKEN_PLATFORM = "{Platform}";

	public string _pathExcecute;

	public string _pathExecuteArgs;

	public string _askUserMessage;

	public string _title;

	public string _subtitle;

	public string _msgSuccess;

	public string _msgError;

	public string _counterLable;

	public string _msgReboot;

	public string _msgRebootNoInstallPath;

	public string _pathInstall;

	public int _messageDelay;

	public string _header;

	private Action<object> _mainWindowLoad;

	private bool _userAccepts;

	private bool bRebootOnFinish;

	private string[] _args;

	/// <summary>
	/// Starts unsignaled; Run blocks on it until UserAnswer sets it, and it resets itself after
	/// releasing that one waiter.
	/// </summary>
	private readonly AutoResetEvent _waitForUserAnswer = new AutoResetEvent(initialState: false);

	public static InteractivityVM Instance
	{
		get
		{
			if (instance == null)
			{
				lock (syncRoot)
				{
					if (instance == null)
					{
						instance = new InteractivityVM();
					}
				}
			}
			return instance;
		}
	}

	public MainWindowVM vmMainWindow { get; set; }

	public InteractivityVM()
	{
	}

	/// <summary>
	/// Returns false when any setting fails to load, so no window or worker thread is created. The
	/// callback must be stored before Run starts, because Run calls it first.
	/// </summary>
	public bool FirstLoad(string[] args, Action<object> mainWindowLoad)
	{
		_args = args;
		_mainWindowLoad = mainWindowLoad;
		if (!ParseArgs())
		{
			return false;
		}
		vmMainWindow = new MainWindowVM(_header);
		new Thread(Run).Start();
		return true;
	}

	/// <summary>
	/// An install-failed code is kept as is. Otherwise accept plus reboot gives the reboot code,
	/// decline gives aborted, and accept with no PathToExecuteOnSuccess asks the caller to run the
	/// installer. Any other case keeps the code already set.
	/// </summary>
	public void Finish(bool bAccepted)
	{
		if (Environment.ExitCode != GlobalVar.ErrorCodes._error_ERROR_INSTALL_FAILED)
		{
			if (bRebootOnFinish & bAccepted)
			{
				Environment.ExitCode = GlobalVar.ErrorCodes._error_ERROR_FAIL_NOACTION_REBOOT;
			}
			else if (!bAccepted)
			{
				Environment.ExitCode = GlobalVar.ErrorCodes._error_ERROR_OPERATION_ABORTED;
			}
			else if (string.IsNullOrEmpty(_pathInstall))
			{
				Environment.ExitCode = GlobalVar.ErrorCodes.RequestExecuteInstallerByCaller;
			}
		}
		vmMainWindow.CloseNow();
		if (bRebootOnFinish & bAccepted)
		{
			Logger.Instance.Trace("Rebooting...");
			// A wait of 0 starts the reboot command without waiting for it.
			ExecuteProcess(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/C shutdown -f -r -t 0", out var _, 0);
		}
	}

	public void UserAnswer(bool bAccepted)
	{
		_userAccepts = bAccepted;
		_waitForUserAnswer.Set();
	}

	private void Run()
	{
		try
		{
			// Arguments with spaces are quoted again, and a trailing backslash is doubled so it
			// does not escape the closing quote; for example C:\My Dir\ becomes "C:\My Dir\\".
			string joinedArgs = ((_args == null || _args.Length == 0) ? string.Empty : string.Join(" ", _args.Select((string a) => a.Contains(" ") ? ("\"" + a + (a.EndsWith("\\") ? "\\" : string.Empty) + "\"") : a).ToArray()));
			Logger.Instance.Trace("Invoked with args:" + joinedArgs);
			// Substring checks on the lowercased string, so any argument containing these words
			// sets the flag.
			bool executedByMSI = joinedArgs.ToLower().Contains("bymsi");
			bool executedByWSA = joinedArgs.ToLower().Contains("installedbywsa");
			Logger.Instance.Trace($"executedByMSI:{executedByMSI}, executedByWSA:{executedByWSA}");
			// App runs this callback through Dispatcher.Invoke, so the window exists before
			// ShowAskUser runs.
			_mainWindowLoad(vmMainWindow);
			if (!string.IsNullOrEmpty(_askUserMessage))
			{
				vmMainWindow.ShowAskUser();
				WaitHandle.WaitAny(new WaitHandle[1] { _waitForUserAnswer });
				if (!_userAccepts)
				{
					Environment.ExitCode = GlobalVar.ErrorCodes._error_ERROR_INSTALL_PACKAGE_REJECTED;
					vmMainWindow.CloseNow();
					return;
				}
			}
			vmMainWindow.ShowProgress(_title, _subtitle);
			Thread.Sleep(2000);
			Logger.Instance.Trace("executing " + _pathExcecute + " with " + _pathExecuteArgs + "...");
			// A wait of -1 means waiting with no practical limit, so the real exit code is read
			// once the program ends.
			bool executed = ExecuteProcess(_pathExcecute, _pathExecuteArgs, out var processExitCode, -1);
			Environment.ExitCode = processExitCode;
			Logger.Instance.Trace("Process " + _pathExcecute + ", exited with code: " + processExitCode);
			Logger.Instance.Trace($"execution completed, bExecuted:{executed}, exitCode:{processExitCode}");
			if (executed && processExitCode == GlobalVar.ErrorCodes._errorSuccessRebootRequired)
			{
				Logger.Instance.Warn("Reboot is required.");
				bRebootOnFinish = true;
				// This check is case-sensitive and needs the trailing space, unlike the MSI and
				// WSA checks.
				if (joinedArgs.Contains("upgrade ") && Exports.IsInstalled(GlobalVar.TDSupportSrvName))
				{
					Logger.Instance.Warn("This is upgrade mode and " + GlobalVar.TDSupportSrvName + " service is installed. will not install C# launch service.");
				}
				else if (!executedByMSI && !executedByWSA && !string.IsNullOrEmpty(_pathInstall))
				{
					// Registers PathToExecuteOnSuccess with the same arguments to run once after
					// the reboot.
					SetupHelper.ContinuesInstall.Create(_pathInstall, joinedArgs, SetupHelper.RunSetupType.RunOnce);
				}
				// Under MSI or WSA no continuation is registered, so the reboot text switches to
				// the message without an install path.
				if (executedByMSI | executedByWSA)
				{
					_msgReboot = _msgRebootNoInstallPath;
				}
				vmMainWindow.ShowRebootRequired();
			}
			else if (executed && processExitCode == GlobalVar.ErrorCodes._errorSuccess)
			{
				Logger.Instance.Trace("Process execution succeeded.");
				vmMainWindow.ShowSuccess(false);
				Thread.Sleep(_messageDelay);
				if (!string.IsNullOrEmpty(_pathInstall))
				{
					Environment.ExitCode = GlobalVar.ErrorCodes._errorSuccess;
					// The follow-up installer starts in a visible window and is not waited for;
					// its exit code is ignored.
					ExecuteProcess(_pathInstall, joinedArgs, out var _, 0, ProcessWindowStyle.Normal);
				}
				else
				{
					Environment.ExitCode = GlobalVar.ErrorCodes.RequestExecuteInstallerByCaller;
				}
				vmMainWindow.CloseNow();
			}
			else
			{
				// Also reached when the process could not start, because ExecuteProcess then
				// returns false.
				Logger.Instance.Error("Process execution failed.");
				Environment.ExitCode = GlobalVar.ErrorCodes._error_ERROR_INSTALL_FAILED;
				vmMainWindow.ShowError();
			}
		}
		catch (Exception ex)
		{
			// Any exception sets install-failed. A failure while closing is swallowed so the
			// worker thread ends quietly.
			Logger.Instance.Error("Error – " + ex);
			Environment.ExitCode = GlobalVar.ErrorCodes._error_ERROR_INSTALL_FAILED;
			try
			{
				vmMainWindow.CloseNow();
			}
			catch
			{
			}
		}
	}

	private bool ParseArgs()
	{
		try
		{
			_pathExcecute = GetAppSetting("PathToExecute");
			_pathExecuteArgs = GetAppSetting("PathToExecuteArgs");
			_askUserMessage = GetAppSetting("AskUser", bUnescape: true);
			_title = GetAppSetting("Title", bUnescape: true);
			_subtitle = GetAppSetting("Subtitle", bUnescape: true);
			_msgSuccess = GetAppSetting("SuccessMessage", bUnescape: true);
			_msgError = GetAppSetting("ErrorMessage", bUnescape: true);
			_msgReboot = GetAppSetting("RebootMessage", bUnescape: true);
			_msgRebootNoInstallPath = GetAppSetting("RebootMessageNoPathToExecuteOnSuccess", bUnescape: true);
			_pathInstall = GetAppSetting("PathToExecuteOnSuccess");
			// Given in seconds and stored in milliseconds; "3" gives 3000. A missing or
			// non-numeric value throws, and ParseArgs returns false.
			_messageDelay = int.Parse(GetAppSetting("SuccessMessageDelayInSeconds")) * 1000;
			_header = GetAppSetting("Header");
			_counterLable = GetAppSetting("CounterLable", bUnescape: true);
			return true;
		}
		catch (Exception ex)
		{
			Logger.Instance.Error("Error – " + ex);
			return false;
		}
	}

	private static string GetAppSetting(string key, bool bUnescape = false)
	{
		string result;
		string rawValue = ConfigurationManager.AppSettings[key];
		// A value written as $$key$$ is looked up in ResourceMgr under the key without the
		// markers, and the raw value is kept if the lookup is empty. This branch returns early, so
		// it skips unescaping and token replacement. A key missing from config gives null, which
		// throws here and makes ParseArgs return false.
		if (rawValue.StartsWith("$$") && rawValue.EndsWith("$$"))
		{
			result = ResourceMgr.GetValue(rawValue.Replace("$$", string.Empty));
			if (string.IsNullOrEmpty(result))
			{
				result = rawValue;
			}
			return result;
		}
		result = rawValue;
		if (bUnescape)
		{
			// Turns escape sequences such as \n in config text into real characters.
			result = Regex.Unescape(result);
		}
		string selfName = GetSelfName();
		string value = Path.GetDirectoryName(selfName);
		result = result.Replace(TOKEN_CURRENT_LOCATION, value);
		// Uses the operating system's bitness, not the process's.
		result = result.Replace(TOKEN_PLATFORM, Marshaling.Is64BitOperatingSystem() ? "x64" : "x86");
		return result;
	}

	public static bool ExecuteProcess(string processPath, string args, out int processExitCode, int waitMilliSeconds = 0, ProcessWindowStyle style = ProcessWindowStyle.Hidden)
	{
		// Returns true once the process starts, even if its exit code was never read.
		processExitCode = -1;
		try
		{
			Process process = new Process();
			process.StartInfo.FileName = processPath;
			process.StartInfo.Arguments = args;
			process.StartInfo.WindowStyle = style;
			process.Start();
			bool exited = process.WaitForExit((waitMilliSeconds == -1) ? int.MaxValue : waitMilliSeconds);
			// With a wait of 0, or a wait that ends before the process exits, the exit code is not
			// read and stays -1.
			processExitCode = ((waitMilliSeconds != 0 && exited) ? process.ExitCode : processExitCode);
			return true;
		}
		catch (Exception ex)
		{
			Logger.Instance.Error($"ExecuteProcess Error - App: '{processPath ?? "Null"}', Args: '{args ?? "Null"}', Error: {ex.Message}");
		}
		return false;
	}

	public static string GetSelfName()
	{
		try
		{
			return Assembly.GetEntryAssembly().Location;
		}
		catch (Exception ex)
		{
			Logger.Instance.Error("Error GetSelfName - " + ex.Message);
		}
		return string.Empty;
	}
}

using Jalvivik.Common.Net35;
using Jalvivik.PreSetup.WPF.VM;
using System;
using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Jalvivik.PreSetup.WPF;

public class App : Application
{
	private bool _contentLoaded;

	private bool UseLayoutRounding
	{
		get
		{
			bool result;
			return bool.TryParse(ConfigurationManager.AppSettings["UseLayoutRounding"], out result) && result;
		}
	}

	private void Application_Startup(object sender, StartupEventArgs e)
	{
		Logger.Instance.Trace("Application_Startup, args: " + string.Join(" ", e?.Args));
		AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
		Application.Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
		string value = ConfigurationManager.AppSettings["Lang"];
		Logger.Instance.Trace("Application_Startup, Lang:" + value);
		ResourceMgr.Init(value);
		if (!InteractivityVM.Instance.FirstLoad(e.Args, delegate(object dataContext)
		{
			Dispatcher.Invoke(DispatcherPriority.Normal, (Delegate)(ThreadStart)delegate
			{
				MainWindow mainWindow = new MainWindow
				{
					Topmost = true,
					DataContext = dataContext,
					UseLayoutRounding = UseLayoutRounding
				};
				mainWindow.Show();
				mainWindow.Topmost = false;
			});
		}))
		{
			Shutdown();
		}
	}

	private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
	{
		Logger.Instance.Error(e.ExceptionObject);
		Shutdown();
	}

	private void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
	{
		Logger.Instance.Error(e.Exception);
		Shutdown();
	}

	[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
	[DebuggerNonUserCode]
	public void InitializeComponent()
	{
		if (!_contentLoaded)
		{
			_contentLoaded = true;
			base.Startup += Application_Startup;
			Uri resourceLocator = new Uri("/Jalvivik.PreSetup.App;component/app.xaml", UriKind.Relative);
			LoadComponent(this, resourceLocator);
		}
	}

	[STAThread]
	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
	public static void Main()
	{
		App app = new App();
		app.InitializeComponent();
		app.Run();
	}
}

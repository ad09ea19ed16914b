using Jalvivik.PreSetup.WPF.VM;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;

namespace Jalvivik.PreSetup.WPF;

public class MainWindow : Window, IComponentConnector
{
	internal Grid MainWindowGrid;

	private bool _contentLoaded;

	public MainWindow()
	{
		InitializeComponent();
		base.DataContextChanged += MainWindow_DataContextChanged;
	}

	private void MainWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		(base.DataContext as MainWindowVM).Close += Vm_Close;
	}

	private void Vm_Close(object sender, EventArgs e)
	{
		Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Delegate)(ThreadStart)delegate
		{
			Close();
		});
	}

	private void MainWindowGrid_MouseDown(object sender, MouseButtonEventArgs e)
	{
		if (e.ChangedButton == MouseButton.Left)
		{
			DragMove();
		}
	}

	private void MainWindowGrid_Loaded(object sender, RoutedEventArgs e)
	{
	}

	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
	public void InitializeComponent()
	{
		if (!_contentLoaded)
		{
			_contentLoaded = true;
			Uri resourceLocator = new Uri("/Jalvivik.PreSetup.App;component/mainwindow.xaml", UriKind.Relative);
			Application.LoadComponent(this, resourceLocator);
		}
	}

	[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
	[DebuggerNonUserCode]
	internal Delegate _CreateDelegate(Type delegateType, string handler)
	{
		return Delegate.CreateDelegate(delegateType, this, handler);
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
	void IComponentConnector.Connect(int connectionId, object target)
	{
		if (connectionId == 1)
		{
			MainWindowGrid = (Grid)target;
			MainWindowGrid.Loaded += MainWindowGrid_Loaded;
			MainWindowGrid.MouseDown += MainWindowGrid_MouseDown;
		}
		else
		{
			_contentLoaded = true;
		}
	}
}

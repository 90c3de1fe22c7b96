/*
 * Starts the WPF application by registering window and page factories, installing the message box
 * and theme, sharing the logger with services, setting a 96-well plate type and loading recent
 * files. It then creates the main window minimized and shows either a startup window or the main
 * window. Dispatcher exceptions go to a shared processor, and static methods pass document opening
 * to PcrDocumentHelper.
 */
namespace Qualero.LineGene.View.UI
{
	using Qualero.LineGene.Models;
	using Qualero.LineGene.Services;
	using Qualero.LineGene.View.Models.Models;
	using Qualero.LineGene.View.UI.Common;
	using Qualero.LineGene.View.UI.Dialogs;
	using Qualero.LineGene.View.UI.Views;
	using Qualero.LineGene.View.UI.Windows;
	using System.Collections.Generic;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Threading;

	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		internal MainWindow Window
		{
			// Yields null when the application's main window is not a MainWindow, because "as"
			// does not throw.
			get { return MainWindow as MainWindow; }
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			// Factories are registered before any window is constructed.
			this.RegistryControlCreator();
			MsgBoxHelper.MsgBox.Current = new WpfMsgBox();

			// 让services的component可以写日志.
			AppHelper.Logger = AppCommon.Logger;

			AppCommon.PlateType = PlateType.Pt96;
			AppCommon.LoadRecentFiles();
			this.InitializeDefaultTheme();

			this.Dispatcher.UnhandledException += this.Dispatcher_UnhandledException;

			// WPF makes the first window created the application's MainWindow, which the else
			// branch below shows.
			var mainWindow = new MainWindow();
			mainWindow.Minimized();
			mainWindow.Icon = ((Image)this.FindResource("AppIcon")).Source;
			// The main window stays minimized behind the startup window unless launched from Metro
			// UI.
			if (!AppHelper.IsStartupFromMetroUI)
			{
				var startWindow = ThemeManager.Provider.CreateStartupWindow();
				startWindow.Show();
			}
			else
			{
				App.Current.MainWindow.Show();
			}

			base.OnStartup(e);

			// 注册WaitBox
			WaitBoxWindow.TitleToTextConveter = waitTitle => I18nHelper.GetMessage("WaitBox.TextConvertToTitleA", waitTitle);
			WaitBoxHelper.WaitBoxProvider = () => new WaitBoxWindow();
		}

		private void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			UnhandledExceptionProcessor.ProcessException(e);
		}

		private void InitializeDefaultTheme()
		{
			ThemeManager.Provider.ApplyApplicationThemes();
		}

		protected override void OnExit(ExitEventArgs e)
		{
			base.OnExit(e);
		}

		public void Activate()
		{
			this.MainWindow.Activate();
			this.MainWindow.Focus();
		}

		public static PcrDocument OpenPcrDocument(GeneStudyInfo exp, bool active = true)
		{
			return PcrDocumentHelper.OpenPcrDocument(exp,active);
		}

		public static PcrDocument OpenPcrDocument(Experiment exp, bool active = true)
		{
			return PcrDocumentHelper.OpenPcrDocument(exp, active);
		}

		/// <summary>
		/// 注册控件创建者
		/// </summary>
		private void RegistryControlCreator()
		{
			ControlCreator.RegistryCreator<ISelectAutoGainWellWindow>(() => new SelectAutoGainWellWindow());
			// Each created home page also replaces the reference kept in AppCommon.HomePage.
			ControlCreator.RegistryCreator<IHomePage>(() => { var p = new HomePage(); AppCommon.HomePage = p; return p; });
			// The untyped parameters are cast, so arguments of other types throw
			// InvalidCastException.
			ControlCreator.RegistryCreator<ISubMainWindowPage>((param1, param2) => new SubMainWindowPage((ICollection<PageGroup>)param1, (PcrDocument)param2));
		}
	}
}

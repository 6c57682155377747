using System;
using System.ComponentModel;
using System.Windows;
using LorsaRa.Common.Documents;

namespace LorsaRa.UI.WPF
{
	public static partial class Helper
	{
		/// <summary>
		/// Lets <paramref name="documents"/> close its documents (or cancel the closing) when the
		/// main window of <paramref name="application"/> closes, and releases it when the window
		/// has closed. With <paramref name="setupShutdownMode"/> the application ends with its main
		/// window.
		/// </summary>
		public static void RegisterCloseHandlers(bool setupShutdownMode, Application application, DocumentsViewModel documents)
		{
			if (application == null || documents == null)
			{
				return;
			}
			if (setupShutdownMode)
			{
				application.ShutdownMode = ShutdownMode.OnMainWindowClose;
			}
			Window registered = null;
			CancelEventHandler onClosing = documents.OnMainWindowClosing;
			EventHandler onClosed = null;
			onClosed = (sender, e) =>
			{
				var window = (Window)sender;
				window.Closing -= onClosing;
				window.Closed -= onClosed;
				documents.Clear();
			};
			void Register()
			{
				var window = application.MainWindow;
				if (window == null || window == registered)
				{
					return;
				}
				if (registered != null)
				{
					registered.Closing -= onClosing;
					registered.Closed -= onClosed;
				}
				registered = window;
				window.Closing += onClosing;
				window.Closed += onClosed;
			}
			// The main window is made after the start-up, from the start-up URI.
			Register();
			application.Activated += (sender, e) => Register();
		}
	}
}

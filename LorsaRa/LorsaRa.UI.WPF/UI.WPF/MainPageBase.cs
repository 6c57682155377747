using System.Windows.Controls;
using LorsaRa.Common;

namespace LorsaRa.UI.WPF
{
	/// <summary>
	/// The page of the main window: it makes itself the main page of the application
	/// (<see cref="AppInitialization.MainPage"/>).
	/// </summary>
	public class MainPageBase : Page
	{
		public MainPageBase()
		{
			if (AppInitialization.Instance != null)
			{
				AppInitialization.Instance.MainPage = this;
			}
		}
	}
}

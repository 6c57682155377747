/*
 * A navigation window with its navigation UI hidden. It saves its window state and takes its title
 * from the projects view model. It allows only new and back navigation.
 */
using System;
using System.Windows.Navigation;

using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.MVVM;

using System.Windows.Data;

using LorsaRa.Common;
using BuildingDesign.Project;

namespace BuildingDesign.App
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : NavigationWindow
	{
    public MainWindow()
		{
			ShowsNavigationUI = false;

			WindowStatePersistor.RegisterWindowStatePersistence(this, nameof(MainWindow));

			LorsaRa.UI.WPF.MVVM.Helper.EnsureShortcutsWork(this);

			Navigating += OnNavigating;
      InitializeComponent();
    }

		protected override void OnInitialized(EventArgs e)
		{
			base.OnInitialized(e);
			SetBinding(TitleProperty, new Binding(nameof(ProjectsViewModel.WindowTitle)) { Source = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel, Mode = BindingMode.OneWay });
		}

		void OnNavigating(object sender, NavigatingCancelEventArgs e)
		{
			// Forward, refresh and other navigation modes are cancelled.
			e.Cancel = e.NavigationMode != NavigationMode.New &&
								 e.NavigationMode != NavigationMode.Back;
		}
	}
}

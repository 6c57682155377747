/*
 * Switches the page content between the welcome page and the projects view, depending on whether
 * the open document collection is empty. OnInitialized registers for weak collection-changed
 * events, and each change picks the view again. Files dropped on the page go to the welcome page's
 * Drop command.
 */
using BuildingDesign.Project;

using LorsaRa.Common;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Documents;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.MVVM;
using ViewHost = LorsaRa.UI.WPF.MVVM.ViewHost;

namespace BuildingDesign.App
{
  /// <summary>
  /// Interaction logic for MainPage.xaml
  /// </summary>
  public partial class MainPage : LorsaRa.DesignCenter.MainPage, IWeakEventListener
	{
    public MainPage()
		{
      InitializeComponent();

			AllowDrop = true;
			Drop += OnPageDrop;
    }

		public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
		{
			if (managerType == typeof (CollectionChangedEventManager))
			{
				// Sender is the document collection registered in OnInitialized.
				var documents = sender as Documents;

				if (documents.IsEmpty)
				{
					ShowWelcomePage();
				}
				else
				{
					ShowProjectsViewModel();
				}
		
				return true;
			}

			// Only collection-changed events are expected; any other manager is an error.
			throw new InvalidOperationException($"No weak event listener defined for weak event manager of {managerType} type");
		}

		public void ShowWelcomePage()
		{
			var view = AppInitialization<BuildingDesignInitialization>.Instance.WelcomePage;

			if (view == null)
			{
				return;
			}

			var viewHost = Content as ViewHost;
			// If this view model is already hosted, the content is left alone rather than replaced
			// with a new host.
			if (viewHost?.ViewModel == view)
			{ 
				return;
			}

			Content = new ViewHost(view);
		}

		public void ShowProjectsViewModel()
		{
			var viewModel = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel;

			if (viewModel == null)
			{
				return;
			}

			var viewHost = Content as ViewHost;
			if (viewHost?.ViewModel == viewModel)
			{ 
				return;
			}

			Content = new ViewHost(viewModel);
		}

		protected override void OnInitialized(EventArgs e)
		{
			base.OnInitialized(e);

			var viewModel = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel;

			// The weak event manager lets this page be collected even though the collection
			// outlives it.
			CollectionChangedEventManager.AddListener(viewModel.Model, this);

			if (viewModel.Model.IsNullOrEmpty())
			{
				ShowWelcomePage();
				return;
			}

			ShowProjectsViewModel();
    }

		void OnPageDrop(object sender, DragEventArgs e)
		{
			// The cast gives null for drops that are not files, and IsNullOrEmpty covers that
			// case.
			var files = e.Data.GetData(DataFormats.FileDrop) as IEnumerable<string>;
			
			if (files.IsNullOrEmpty() == false)
			{
				AppInitialization<BuildingDesignInitialization>.Instance.WelcomePage.ExecuteCommand("Drop", files);
			}
		}
	}
}

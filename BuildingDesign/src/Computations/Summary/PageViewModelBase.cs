/*
 * Provides a base for summary pages, with bindable header, header color, project and loading
 * state. RegenerateAsync runs a fixed pipeline: GetRegenerationData supplies input, DoRegenerate
 * processes it on the background scheduler, and ProcessRegenerationResult applies the result on
 * the main-thread scheduler. IsLoading blocks a second regeneration while one is running. The
 * close command navigates back and then clears the page.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text;
using LorsaRa.Common;
using LorsaRa.Common.Colors;
using LorsaRa.Common.MVVM;
using BuildingDesign.Project;

namespace BuildingDesign.Computations.Summary
{
	public interface ISumarryPageViewModel: IViewModel
	{
		string Header { get; }

		IColor HeaderBackgroundColor { get; }

		ProjectViewModel ProjectViewModel { get; set; }

		Task RegenerateAsync();
	}

	public abstract class PageViewModelBase<M>: SimpleViewModelBase<M>, ISumarryPageViewModel
	{
		private string _header;
		private IColor _headerBackgroundColor;
		private ProjectViewModel _projectViewModel;
		private bool _isLoading;

		protected PageViewModelBase()
		{

		}

		#region ISummaryPageViewModel Members

		#region Public properties

		public string Header
		{
			get { return _header; }
			set { SetValue(nameof(Header), _header != value, value, ref _header); }
		}

		public IColor HeaderBackgroundColor
		{
			get { return _headerBackgroundColor; }
			set { SetValue(nameof(HeaderBackgroundColor), _headerBackgroundColor != value, value, ref _headerBackgroundColor); }
		}

		public ProjectViewModel ProjectViewModel
		{
			get { return _projectViewModel; }
			set { SetValue(nameof(ProjectViewModel), _projectViewModel != value, value, ref _projectViewModel); }
		}

		public bool IsLoading
		{
			get { return _isLoading; }
			set { SetValue(nameof(IsLoading), _isLoading != value, value, ref _isLoading); }
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Throws InvalidOperationException if a regeneration is already running. t.Result rethrows
		/// any background failure. The finally block resets IsLoading even then, and the error
		/// surfaces through the returned task.
		/// </summary>
		public Task RegenerateAsync()
		{
			if (IsLoading)
				throw new InvalidOperationException();

			IsLoading = true;

			return GetRegenerationData().ProcessAsync(DoRegenerate, AppInitialization.Instance.BackgroundTaskScheduler, false)
			                           .ContinueWith(t =>
			                           {
				                           try
				                           {
					                           ProcessRegenerationResult(t.Result);
				                           }
				                           finally
				                           {
					                           IsLoading = false;
				                           }
			                           }, AppInitialization.Instance.MainThreadTaskScheduler);
		}

		/// <summary>
		/// Drops the project reference after the base state is cleared.
		/// </summary>
		public override void Clear()
		{
			base.Clear();
			ProjectViewModel = null;
		}

		#endregion

		#endregion

		#region Command implementation

		protected override void InitCommands()
		{
			LorsaRa.Common.MVVM.Helper.AddCloseCommand(Commands, OnClose);
		}

		/// <summary>
		/// Navigates back first, then releases the page's data.
		/// </summary>
		private void OnClose()
		{
			NavigateBack();
			Clear();
		}

		#endregion

		#region Protected methods

		/// <summary>
		/// Gives each item a new ItemGroup from its ParentNode, reusing one StringBuilder across
		/// GetGroupName calls. Items under the same parent node end up with equal groups. A null
		/// parent node or an empty group name makes the ItemGroup constructor reject the argument.
		/// </summary>
		protected static void UpdateGroups<T>(IList<T> items)
			where T : Item
		{
			var str = new StringBuilder();

			foreach (T item in items)
				item.Group = new ItemGroup(item.ParentNode, Helper.GetGroupName(item.ParentNode, str));
		}

		protected abstract object DoRegenerate(object inputData);

		protected abstract void ProcessRegenerationResult(object result);

		protected abstract object GetRegenerationData();

		#endregion
	}
}

/*
 * Exposes two commands for a modal dialog over a GridNodeOnSurfaceFactory model, one centering and
 * one minimizing its padding. Each command turns its parameter into a boolean front-padding flag.
 * Each runs the model call inside an undo transaction opened on the current project's action
 * stack.
 */
using System;

using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.WPF;
using LorsaRa.UI.WPF.MVVM;

using BuildingDesign.Project;
using BuildingDesign.Properties;

namespace BuildingDesign
{
	public class PointsConfigurationViewModel : SimpleViewModelBase<GridNodeOnSurfaceFactory>
	{
		public PointsConfigurationViewModel()
		{
			NavigationConfiguration.NavigationType = NavigationType.Modal;
		}

		protected override void InitCommands()
		{
			Commands.Add<object>(OnCenterPadding, OnCanCenterPadding, nameof(GridNodeOnSurfaceFactory.CenterPadding), Resources.CenterPadding);
			Commands.Add<object>(OnMinimizePadding, OnCanMinimizePadding, nameof(GridNodeOnSurfaceFactory.MinimizePadding), Resources.MinimizePadding);
		}

		bool OnCanCenterPadding(object frontPadding)
		{
			return Model != null;
		}

		/// <summary>
		/// The using declaration disposes the transaction when the method returns, so the padding
		/// change is recorded as one undoable step named after the command. A null parameter
		/// converts to false.
		/// </summary>
		void OnCenterPadding(object frontPadding)
		{
			var model = Model;
			if (model == null)
				return;

			using var transaction = (AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.GetCurrentProject() as Project.Project).ActionStack.BeginTransaction(Resources.CenterPadding);
			model.CenterPadding(Convert.ToBoolean(frontPadding));
		}

		bool OnCanMinimizePadding(object frontPadding)
		{
			return Model != null;
		}

		void OnMinimizePadding(object frontPadding)
		{
			var model = Model;
			if (model == null)
				return;

			using var transaction = (AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.GetCurrentProject() as Project.Project).ActionStack.BeginTransaction(Resources.MinimizePadding);
			model.MinimizePadding(Convert.ToBoolean(frontPadding));
		}
	}
}

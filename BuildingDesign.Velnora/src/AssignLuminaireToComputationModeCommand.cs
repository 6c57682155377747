using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;

using BuildingDesign.Computations;
using BuildingDesign.Project;
using BuildingDesign.Velnora.Computations;
using BuildingDesign.Velnora.Properties;

using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading.Tasks;

using LorsaRa.Modelling.Scene.Nodes;

using LorsaRa.Math.LinearAlgebra;

namespace BuildingDesign.Velnora
{
	/// <summary>
	/// Command to assign a Luminaire to a computation mode.
	/// </summary>
	public class AssignLuminaireToComputationModeCommand : RelayCommandBase
	{
		/// <summary>
		/// The parent project view model.
		/// </summary>
		private ProjectViewModel _projectViewModel;

		/// <summary>
		/// Gets the computation mode.
		/// </summary>
		public Mode Mode { get; }

		/// <summary>
		/// Creates a new instance of a <see cref="AssignLuminaireToComputationModeCommand"/>
		/// </summary>
		/// <param name="projectViewModel">The parent project view model.</param>
		/// <param name="mode">The computation mode.</param>
		public AssignLuminaireToComputationModeCommand(ProjectViewModel projectViewModel, Mode mode) : base(null, null, string.Format("{0}: {1}", Resources.AssignLuminaireToMode, mode.Name), "AssignToComputationMode")
		{
			// Only the view model is checked; mode is stored as given and its Name is already read
			// by the base constructor call, so a null mode fails there first.
			ValidationHelper.ValidateNonNullArgument(projectViewModel, nameof(projectViewModel));

			Mode = mode;
			_projectViewModel = projectViewModel;
		}

		/// <summary>
		/// Determines whether the command can be execute in its current state.
		/// </summary>
		/// <param name="parameter">The parameter of the <see cref="ICommand"/> or <see cref="RelayCommand"/> object.
		/// If null, the default list of nodes that has been retrieved at the last selection change.</param>
		/// <returns>True if command can be executed; otherwise, false.</returns>
		public override bool CanExecute(object parameter)
		{
			// Note that parameter might be null if the user's made a global selection.
			var items = parameter as IList<object> ?? _projectViewModel.Model?.SelectedItems;
			if (items == null)
				return false;

			// If there is a least one luminaire in the selection, we can assign it to a computation mode.
			foreach (var node in items.OfType<ISceneNode<Vector3>>())
			{
				// The same semantic test appears in Execute; keep both in step, or the command may
				// be enabled for a selection it then ignores.
				var semantic = BuildingDesign.Project.Helper.Semantic(node);
				if ((semantic == "Luminaire") || (semantic == "LuminaireGroup"))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Executes the command. Called when command is invoked if overriden in derived class.
		/// </summary>
		/// <param name="parameter">The parameter of the <see cref="ICommand"/>.
		/// If null, the default list of nodes that has been retrieved at the last selection change.</param>
		public override void Execute(object parameter)
		{
			// Note that parameter might be null if the user's made a global selection.
			var items = parameter as IList<object> ?? _projectViewModel.Model?.SelectedItems;
			if (items == null)
				return;

			// Get all luminaires from the selection.
			IEnumerable<ISceneNode<Vector3>> nodes = items.OfType<ISceneNode<Vector3>>();

			// A set, so a node listed twice in the selection is handed to the modes view model
			// only once.
			var luminaires = new HashSet<ISceneNode<Vector3>>();
			foreach (var node in nodes)
			{
				var semantic = BuildingDesign.Project.Helper.Semantic(node);
				if ((semantic == "Luminaire") || (semantic == "LuminaireGroup"))
					luminaires.Add(node);
			}

			// Returning before StopManipulators leaves the scene untouched when the selection
			// holds no luminaire.
			if (luminaires.Count == 0)
				return; // Nothing else to do.

			_projectViewModel.StopManipulators();

			// Retrieve the Modes View Model.
			var modesViewModel = new ModesViewModel();
				modesViewModel.ProjectViewModel = _projectViewModel;
				modesViewModel.SelectedLuminaires = luminaires.ToArray();
				// Subscribe before RegenerateAsync so the end of loading is not missed; the
				// handler writes the assignment once loading finishes.
				modesViewModel.PropertyChanged += OnModesViewModelPropertyChanged;
				// Not awaited: loading continues after navigation starts, and the handler applies
				// the mode states when IsLoading turns false.
				modesViewModel.RegenerateAsync();
			NavigationService.Current.NavigateTo(modesViewModel, true);
			// If loading has not finished by now, this removes the handler before it runs and no
			// mode state is written.
			modesViewModel.PropertyChanged -= OnModesViewModelPropertyChanged;
		}

		/// <inheritdoc />
		public override Task ExecuteTask(object parameter)
		{
			Execute(parameter);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Invoked when ths value of a <see cref="ModesViewModel"/>'s property changes.
		/// </summary>
		/// <param name="sender">The <see cref="ModesViewModel"/>.</param>
		/// <param name="e">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
		void OnModesViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// The handler is only attached to ModesViewModel instances, so the cast is expected to
			// succeed.
			var modesViewModel = sender as ModesViewModel;
			// Is this the IsLoading property which changed?
			if ((e.PropertyName == nameof(ModesViewModel.IsLoading)) && (!modesViewModel.IsLoading))
			{
				// The ModesViewModel got renegerated; thus unregister.
				modesViewModel.PropertyChanged -= OnModesViewModelPropertyChanged;

				// Assign all selected luminaires to the respective computation modes.
				foreach (var item in modesViewModel.Items)
				{
					// Note that the first column property is the Mode's active state. Thus, we iterate and check for the respective computation mode.
					foreach (var modeStateProp in modesViewModel.ItemsProperties.OfType<ModesViewModel.ModeStateProperty>())
					{
						// 100 marks the item fully in this command's mode and 0 clears every other
						// mode, so each item ends up in exactly one mode.
						if (modeStateProp.Mode == Mode)
							modeStateProp[item] = 100.0;
						else
							modeStateProp[item] = 0.0;
					}
				}
			}
		}
	}
}

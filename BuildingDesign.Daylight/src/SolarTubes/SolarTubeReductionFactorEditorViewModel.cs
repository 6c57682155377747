using LorsaRa.Common.MVVM;
using LorsaRa.Common.Qualities;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.MVVM;
using LorsaRa.UI.WPF.PropertyDefinitions;
using System;

namespace BuildingDesign.Daylight.SolarTubes
{
	/// <summary>
	/// Property editor that opens the reduction factor calculator and writes the accepted result
	/// back as its value.
	/// </summary>
	public class SolarTubeReductionFactorEditorViewModel : SimpleViewModelBase<double>
	{
		/// <summary>
		/// Initializes the <see cref="ViewModelBase{T}.Commands"/>.
		/// </summary>
		protected override void InitCommands()
			{
			LorsaRa.Common.MVVM.Helper.AddEditCommand( Commands, OnEdit, OnCanEdit );
			}

		/// <summary>
		/// Determines whether the <see cref="AddEditCommand">Edit</see> is able to execut
		/// </summary>
		/// <returns>An indication.</returns>
		private bool OnCanEdit()
			{
			return true;
			}

		/// <summary>
		/// Called to edit.
		/// </summary>
		private void OnEdit()
			{
			// Create the viewmodel with all necessary properties. Depends on the used 
			// INavigationService if the viewmodel is modal in a frame(work) or shown as
			// an own window
			INavigationService navigationService = NavigationService.Current;

			SolarTubeReductionFactorViewModel vm = new SolarTubeReductionFactorViewModel ();
			// Walks up to the hosting properties control to find the node being edited, so the
			// diameter can be prefilled.
			ViewHost viewHost = LorsaRa.UI.WPF.Helper.FindViewHost( this, true );
			if ( viewHost != null )
			{
				PropertiesControl pc = LorsaRa.UI.WPF.Helper.FindParent<PropertiesControl>( viewHost );
				if (pc != null)
				{
					if ( pc.Value is ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> selectedNode )
					{
						if ( selectedNode is SolarTube st )
						{
							// A diameter is taken only from a circular base; for an elliptical
							// base the diameter starts at zero.
							if ( st.BaseSize.Width.Equals( st.BaseSize.Height ) )
							{
								vm.TubeDiameter = st.BaseSize.Width;
							}
						}
					}
				}
			}

			// Access the UI, select the viewmodel. Preseve the previous value
			if ( navigationService.NavigateTo( vm ) == true )
				Model = vm.SolarTubeReductionFactor;
			}
		}
	}

using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.UI.WPF;
using LorsaRa.Data;
using BuildingDesign.Daylight.SolarTubes;
using System.Windows;
using LorsaRa.Math.LinearAlgebra;
using BuildingDesign.Opening;
using BuildingDesign.Openings;
using BuildingDesign.Project;

namespace BuildingDesign.Daylight.Report
{
	/// <summary>
	/// Provides helper methods for daylight results.
	/// </summary>
	public static class Helper
	{
		/// <summary>
		/// The sort index for the solar tubes.
		/// </summary>
		public const int SolarTubesSortIndex = 400;

		/// <summary>
		/// The properties for the openings table.
		/// </summary>
		public static IProperty[] OpeningsTableProperties { get; private set; }

		/// <summary>
		/// The properties for the openings table.
		/// </summary>
		public static IProperty[] OpeningsTableProperties2 { get; private set; }

		/// <summary>
		/// The Properties for the <see cref="SolarTubes">solar tubes</see> tables.
		/// </summary>
		public static IProperty[] SolarTubesTableProperties { get; private set; }

		/// <summary>
		/// Opening position property.
		/// </summary>
		public static IProperty OpeningPositionProperty;

		/// <summary>
		/// Opening rotation property.
		/// </summary>
		public static IProperty OpeningRotationProperty;

		/// <summary>
		/// Initializes all static members of the <see cref="Helper"/> class.
		/// </summary>
		static Helper()
			{
			// Both are clones of the transformation property with their own metadata, so each
			// column can carry its own name.
			OpeningPositionProperty = LorsaRa.Common.PropertyDefinitions.Helper.CloneWithForcedMetadata( SceneNode<Vector3>.TransformationProperty );
			OpeningRotationProperty = LorsaRa.Common.PropertyDefinitions.Helper.CloneWithForcedMetadata( SceneNode<Vector3>.TransformationProperty );
			Metadata.Name.SetValue( OpeningPositionProperty.Metadata, new ResourceValue<string>( "Translation" ));
			Metadata.Name.SetValue( OpeningRotationProperty.Metadata, new ResourceValue<string>( "Rotation" ));

			OpeningsTableProperties = new IProperty[]
				{
				SceneItem.NameProperty,
				new OpeningExtrusionProperty(),
				OpeningPositionProperty,
				OpeningRotationProperty,
				};

			OpeningsTableProperties2 = new IProperty[]
				{
				SceneItem.NameProperty,
				Daylight.Helper.GlassTypeProperty.Property,
				Daylight.Helper.GlassReductionFactorProperty.Property,
				Daylight.Helper.GlassCountProperty.Property,
				Opening.Helper.ConstructionReductionFactorProperty.Property,
				Daylight.Helper.BuildingReductionFactorProperty.Property,
				Daylight.Helper.RegulationReductionFactorProperty.Property
			};

			SolarTubesTableProperties = new IProperty[]
				{
				SceneItem.NameProperty,
				SolarTube.BaseSizeProperty,
				Daylight.Helper.SolarTubeTopReductionFactorProperty.Property,
				Daylight.Helper.SolarTubeReductionFactor.Property,
				Daylight.Helper.SolarTubeShieldingFactorProperty.Property,
				Daylight.Helper.SolarTubeBottomReductionFactorProperty.Property
			};
	   }

		/// <summary>
		/// The <see cref="DataTemplate"/> for the wall report <see cref="ReportBase{T}.DefaultTemplateKey">template</see>.
		/// </summary>
		public static DataTemplate WallReportTemplate
			{
			get { return LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof( DaylightPluginBase ), "WallReportTemplate"); }
			}

		/// <summary>
		/// The <see cref="DataTemplate"/> for the solar tubes report <see cref="ReportBase{T}.DefaultTemplateKey">template</see>.
		/// </summary>
		public static DataTemplate SolarTubesReportTemplate
			{
			get { return LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof( DaylightPluginBase ), "SolarTubesReportTemplate"); }
			}

		/// <summary>
		/// Finds all required opening for the daylight factor.
		/// </summary>
		/// <param name="room">The Room.</param>
		/// <returns>An enumeration of <see cref="ISceneNode{Vector3}"/> objects.</returns>
		public static List<ISceneNode<Vector3>> FindOpeningsForReport( ISceneNode<Vector3> room )
			{
			ValidationHelper.ValidateNonNullArgument( room, nameof(room) );

			List<ISceneNode<Vector3>> storeys = new List<ISceneNode<Vector3>>();
			List<ISceneNode<Vector3>> storeysToAdd = new List<ISceneNode<Vector3>>();

			foreach ( IGeometryNode<Vector3> opening in Project.Helper.FindSemanticChildren( room, "Opening" ).OfType<IGeometryNode<Vector3>>() )
				{
				if ( !opening.IsEnabledInStructure )
					continue;

				// Openings under a grid factory are reported once by their parent instead of one
				// by one.
				if ( opening.Parent is GridNodeFactory<Vector3> )
					{
					// The storeys list only guards against adding the same parent twice.
					if ( !storeys.Contains( opening.Parent ) )
						{
						storeys.Add( opening.Parent );
						storeysToAdd.Add( opening.Parent );
						}
					}
				else
					{
					// Openings outside a grid are reported on their own, in the order they are
					// found.
					storeysToAdd.Add( opening );
					}
				}

			return storeysToAdd;
			}
		}


	/// <summary>
	/// Defines a wall viewer container.
	/// </summary>
	public class WallViewerContainer : BuildingDesign.Report.RoomViewerContainer
		{
		#region RoomViewerContainer Overrides

		/// <summary>
		/// Called to create a <see cref="SceneViewerHost{Vector3}"/> that is used to visualize the scene in the report.
		/// </summary>
		/// <returns>The created instance.</returns>
		protected override SceneViewerHost<Vector3> CreateSceneViewer()
			{
			return new WallViewerHost { Item = Item };
			}

		/// <summary>
		/// Called to get the view transformation.
		/// </summary>
		/// <param name="scene">The scene.</param>
		/// <returns>The view transformation.</returns>
		protected override ITransformation<Vector3, double> GetViewTransformation( ISceneNode<Vector3> scene )
			{
			// Calculate a projection view matrix
			Vector3 epz = Vector3.E3Negated;
			// Looks along negative E3 with E2 as the up direction, taken in the scene's global
			// frame when it has a transformation.
			Vector3 epy = Vector3.E2;

			ITransformation<Vector3, double> view = scene.GlobalTransformation;
			if ( view != null )
				{
				view.TransformVector( ref epz );
				view.TransformVector( ref epy );
				}

			return ProjectionCameraNode.CreateViewMatrix( epz, epy );

			}

		#endregion
		}
	}

/*
 * Builds the set of Direct3D9 scene-node viewers and geometry viewers for a 3D view, and switches
 * between them through three lists of view-mode items: main, additional and hidden. When
 * ReCreateViewMode runs, each item runs its OnEnabled or OnDisabled callbacks. Those callbacks add
 * viewers to two hash-set buffers and narrow the IsSuitable predicates that decide which viewer
 * draws which node view, and the buffers then go to SetViewers. DoInit creates every viewer once
 * and hooks rendering callbacks that shift the viewport depth range by a growing offset, so later
 * geometry wins depth ties. OnBeforeRendering recomputes the offset step from the camera, and
 * OnAfterRendering zeroes it. The nested Activator and Serialize read and write the item lists,
 * illuminance limits and margins under matching property names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Windows;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Common.Events;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Sharpdx.Direct3D9;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D3;
using LorsaRa.Lighting.Materials;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using LorsaRa.Modelling.WorkingPlane.D3;
using LorsaRa.Lighting.Scene.Nodes;
using LorsaRa.Lighting.Sharpdx.Direct3D9.Viewers;
using BuildingDesign.Opening;
using BuildingDesign.Plugin;
using BuildingDesign.Views.D3D9;
using BuildingDesign.CAD;
using BuildingDesign.Viewers;
using BuildingDesign.Viewers.D3D9;
using IPlugin = BuildingDesign.Plugin.IPlugin;

namespace BuildingDesign.Project.ViewMode {
	/// <summary>
	/// Class for manages the 3D-view
	/// </summary>
	public class ViewMode3D : SceneViewMode<Vector3>, IDisposable {
		#region Constructors
		/// <summary>
		/// Creates a new instance.
		/// </summary>
		internal ViewMode3D(NotifyChangeList<ViewModeItem<Vector3>> viewModeItems, NotifyChangeList<ViewModeItem<Vector3>> additionalViewModeItems, NotifyChangeList<ViewModeItem<Vector3>> hiddenViewModeItems, IMaterial<Vector3> defaultMaterial, TextMaterial<Vector3> textMaterial)
			: base(defaultMaterial, textMaterial) {
			// The three list arguments are checked before anything else. Later code enumerates
			// them through AllViewModeItems and registers them for change events without its own
			// null checks.
			ValidationHelper.ValidateNonNullArgument(viewModeItems, "viewModeItems");
			ValidationHelper.ValidateNonNullArgument(additionalViewModeItems, "additionalViewModeItems");
			ValidationHelper.ValidateNonNullArgument(hiddenViewModeItems, "hiddenViewModeItems");

			// DoInit has to come first. The MinIllumination and MaxIllumination setters below, and
			// SetShowLuminanceValuesToViewers, write straight into the illuminated mesh viewers
			// that DoInit creates, so they need those viewers to exist.
			DoInit();

			ViewModeItems = viewModeItems;
			AdditionalViewModeItems = additionalViewModeItems;
			HiddenViewModeItems = hiddenViewModeItems;

			// Registration routes list and item changes to OnSubChanged. That method rebuilds the
			// viewers when an IsEnabled flag or an indexed item changes, but only once a
			// ProjectViewModel has been assigned.
			RegisterSubChanged(true, ViewModeItems, "ViewModeItems");
			RegisterSubChanged(true, AdditionalViewModeItems, "AdditionalViewModeItems");
			RegisterSubChanged(true, HiddenViewModeItems, "HiddenViewModeItems");

			// Both margin pairs start at 0 and 0.98, the same defaults the Activator uses when a
			// stored file lacks them. The fields are written directly, so SetValue and its change
			// handling are not involved while the instance is still being built.
			_lowerMargin = _lowerMarginExterior = 0;
			_upperMargin = _upperMarginExterior = 0.98;

			//set default _max und _min illuminance
			MinIllumination = 0;
			// Interior and exterior ranges both start at 0 to 1000. Each setter fans the value out
			// to four illuminated mesh viewers: opaque, transparent, illuminance and intensity.
			MaxIllumination = 1000;
			ExteriorMinIllumination = 0;
			ExteriorMaxIllumination = 1000;

			// The flag is written to the field, which raises no change, so it is pushed into the
			// eight illuminated viewers explicitly.
			_showLuminanceValues = true;
			SetShowLuminanceValuesToViewers();
		}

		/// <summary>
		/// Creates a new instance with the given main items and the default materials.
		/// </summary>
		public ViewMode3D(NotifyChangeList<ViewModeItem<Vector3>> viewModeItems)
			: this(viewModeItems, new NotifyChangeList<ViewModeItem<Vector3>>(), new NotifyChangeList<ViewModeItem<Vector3>>(), new SurfaceMaterial<Vector3>(SurfaceModes.WireAndFillOnly, new ColorBrush(Colors.White), Helper.DefaultMeshParameters, Helper.CreateCurveMaterial()), Helper.CreateTextMaterial()) {
		}

		/// <summary>
		/// Creates a new instance.
		/// </summary>
		private ViewMode3D() {
			// The Activator uses this constructor through CreateObject. Only the viewers exist
			// afterwards: the item lists stay null and nothing is registered until FillProperties
			// assigns and registers them.
			DoInit();
		}
		#endregion

		#region public properties
		/// <value>
		/// Indicates the ViewMode3D
		/// </value>
		public static readonly NotifyChangeList<ViewModeItem<Vector3>> AvailableViewModeItems = new NotifyChangeList<ViewModeItem<Vector3>>(false);

		/// <value>
		/// Additional ViewModeItems
		/// </value>
		public static readonly NotifyChangeList<ViewModeItem<Vector3>> AvailableAdditionalViewModeItems = new NotifyChangeList<ViewModeItem<Vector3>>(false);

		/// <value>
		/// Indicates the ViewMode3DItems that are not visible for the user, e.g. for MarkedArea
		/// </value>
		public static readonly NotifyChangeList<ViewModeItem<Vector3>> AvailableHiddenViewModeItems = new NotifyChangeList<ViewModeItem<Vector3>>(false);


		/// <summary>
		/// gets or sets the minimum illuminance
		/// </summary>
		public double MinIllumination {
			// The getter reads only the X1 component of IlluminationGeometryViewer.MinValue. The
			// setter writes the same value to the interior illuminance and intensity viewers, both
			// opaque and transparent, so all four share one lower limit.
			get { return IlluminationGeometryViewer.MinValue.X1; }
			set {
				IlluminationGeometryViewer.MinValue = new Vector3(value);
				IlluminationGeometryViewerForTransparentGeometries.MinValue = new Vector3(value);
				IlluminationIntensityGeometryViewer.MinValue = new Vector3(value);
				IlluminationIntensityGeometryViewerForTransparentGeometries.MinValue = new Vector3(value);
			}
		}

		/// <summary>
		/// gets or sets maximum illuminance.
		/// </summary>
		public double MaxIllumination {
			// Mirrors MinIllumination for the upper limit. The getter reads X1 of
			// IlluminationGeometryViewer.MaxValue, and the setter writes all four interior
			// viewers.
			get { return IlluminationGeometryViewer.MaxValue.X1; }
			set {
				IlluminationGeometryViewer.MaxValue = new Vector3(value);
				IlluminationGeometryViewerForTransparentGeometries.MaxValue = new Vector3(value);
				IlluminationIntensityGeometryViewer.MaxValue = new Vector3(value);
				IlluminationIntensityGeometryViewerForTransparentGeometries.MaxValue = new Vector3(value);
			}
		}

		/// <summary>
		/// gets or sets the minimum illuminance
		/// </summary>
		public double ExteriorMinIllumination {
			// Same scheme as MinIllumination, applied to the four exterior viewers, which draw
			// illuminated meshes that are not inside a room.
			get { return ExteriorIlluminationGeometryViewer.MinValue.X1; }
			set {
				ExteriorIlluminationGeometryViewer.MinValue = new Vector3(value);
				ExteriorIlluminationGeometryViewerForTransparentGeometries.MinValue = new Vector3(value);
				ExteriorIlluminationIntensityGeometryViewer.MinValue = new Vector3(value);
				ExteriorIlluminationIntensityGeometryViewerForTransparentGeometries.MinValue = new Vector3(value);
			}
		}

		/// <summary>
		/// gets or sets maximum illuminance.
		/// </summary>
		public double ExteriorMaxIllumination {
			// Upper exterior limit. The getter reads
			// ExteriorIlluminationGeometryViewer.MaxValue.X1, and the setter writes all four
			// exterior viewers.
			get { return ExteriorIlluminationGeometryViewer.MaxValue.X1; }
			set {
				ExteriorIlluminationGeometryViewer.MaxValue = new Vector3(value);
				ExteriorIlluminationGeometryViewerForTransparentGeometries.MaxValue = new Vector3(value);
				ExteriorIlluminationIntensityGeometryViewer.MaxValue = new Vector3(value);
				ExteriorIlluminationIntensityGeometryViewerForTransparentGeometries.MaxValue = new Vector3(value);
			}
		}

		/// <value>
		/// <c>true</c> iff the <see cref="IlluminationGeometryViewer"/> should display a labels instead of a color for vertices with a positive value.
		/// </value>
		private bool _showLuminanceValues;

		/// <summary>
		/// gets or sets a boolean if the values for vertices with a positive value will displayed as a label or a color.
		/// </summary>
		public bool ShowLuminanceValues {
			get => _showLuminanceValues;
			set {
				// The changed flag is computed before SetValue assigns the field.
				// DoOnPropertyChanged matches this property name and copies the new flag into all
				// eight illuminated viewers.
				SetValue(nameof(ShowLuminanceValues), _showLuminanceValues != value, value, ref _showLuminanceValues);
			}
		}

		/// <value>
		/// Indicates the bottom margin for the illuminanceValues.
		/// </value>
		private double _lowerMargin;
		
		/// <summary>
		/// Indicates the bottom margin for the illuminanceValues.
		/// </summary>
		public double LowerMargin {
			get { return _lowerMargin; }
			set {
				// A change to any of the four margins reaches DoOnPropertyChanged, which asks the
				// ProjectViewModel to recompute the minimum and maximum illuminance on the next
				// render. The interior and exterior margin properties below behave the same way.
				SetValue(nameof(LowerMargin), _lowerMargin != value, value, ref _lowerMargin);
			}
		}

		/// <value>
		/// Indicates the top margin for the illuminanceValues.
		/// </value>
		private double _upperMargin;
		
		/// <summary>
		/// Indicates the top margin for the illuminanceValues.
		/// </summary>
		public double UpperMargin {
			get {
				return _upperMargin;
			}
			set {
				// Defaults to 0.98 both in the constructor and when the Activator reads a file
				// that lacks the value.
				SetValue(nameof(UpperMargin), _upperMargin != value, value, ref _upperMargin);
			}
		}

		/// <value>
		/// Indicates the bottom margin for the illuminanceValues.
		/// </value>
		private double _lowerMarginExterior;
		
		/// <summary>
		/// Indicates the bottom margin for the illuminanceValues.
		/// </summary>
		public double LowerMarginExterior {
			get { return _lowerMarginExterior; }
			set {
				// Exterior counterpart of LowerMargin, with the same default of 0 and the same
				// recalculation request on change.
				SetValue(nameof(LowerMarginExterior), _lowerMarginExterior != value, value, ref _lowerMarginExterior);
			}
		}

		/// <value>
		/// Indicates the top margin for the illuminanceValues.
		/// </value>
		private double _upperMarginExterior;
		
		/// <summary>
		/// Indicates the top margin for the illuminanceValues.
		/// </summary>
		public double UpperMarginExterior {
			get {
				return _upperMarginExterior;
			}
			set {
				// Exterior counterpart of UpperMargin, with the same default of 0.98.
				SetValue(nameof(UpperMarginExterior), _upperMarginExterior != value, value, ref _upperMarginExterior);
			}
		}

		#endregion public properties

		#region Viewers
		/// <value>
		/// Indicates the line thickness.
		/// </value>
		private double _lineThickness;

		/// <summary>
		/// gets the node viewer with a semantic property and a GeometryMeshProperty attached  
		/// </summary>
		public GeometryPropertyNodeViewer<Vector3> IlluminatedNodeViewer { get; private set; }

		/// <summary>
		/// gets the NodeViewer for a WorkingPlane often the EditPlane.
		/// </summary>
		public WorkingPlaneViewer WorkingPlaneNodeViewer { get; private set; }

		/// <summary>
		/// gets the node viewer with a geometry node
		/// </summary>
		public LorsaRa.Modelling.Scene.Viewers.GeometryNodeViewer<Vector3> GeometryNodeViewer { get; private set; }

		/// <summary>
		/// gets the mesh node viewer for text 
		/// </summary>
		public TextMeshNodeViewer<Vector3> TextMeshNodeViewer { get; private set; }

		/// <summary>
		/// gets the mesh node viewer for text, but with a different color (see <see cref="ProjectViewModel.ForceSelectingMaterial"/> 
		/// </summary>
		public TextMeshNodeViewer<Vector3> TextMeshNodeViewerForSelectedNodes { get; private set; }

		/// <summary>
		/// gets the default node viewer for text.
		/// </summary>
		public TextNodeViewer<Vector3> TextNodeViewerOld { get; private set; }

		/// <summary>
		/// gets the node viewer <see cref="EvaluationPointsGroupNamesViewer"/> for the group names of evaluation point groups.
		/// </summary>
		public EvaluationPointsGroupNamesViewer EvaluationPointsGroupNamesViewer { get; private set; }

		/// <summary>
		/// gets the node viewer with normals for evaluation points groups.
		/// </summary>
		public EvaluationPointsGroupNormalViewer EvaluationPointNormalViewer { get; private set; }

		/// <summary>
		/// gets the opening glass mesh viewer.
		/// </summary>
		public OpeningGlassMeshViewer OpeningGlassViewer { get; private set; }

		/// <summary>
		/// Gets the opening frame mesh viewer.
		/// </summary>
		public OpeningFrameMeshViewer OpeningFrameViewer { get; private set; }
		
		/// <summary>
		/// gets the node viewer with some necessary properties.
		/// </summary>
		public GeometryPropertyNodeViewer<Vector3> GeometryPropertyNodeViewer { get; private set; }

		/// <summary>
		/// gets the geometry node viewer for grids on surfaces.
		/// </summary>
		public GridNodeOnSurfaceFactoryViewer GridNodeOnSurfaceFactoryViewer { get; private set; }

		/// <summary>
		/// gets the node viewer for the creation of polylines.
		/// </summary>
		public PolylineNodeFactoryViewer PolylineNodeFactoryViewer { get; private set; }

		/// <summary>
		/// gets the node viewer for evaluation point groups.
		/// </summary>
		public EvaluationPointsGroupNodeViewer EvaluationPointsGroupNodeViewer { get; private set; }

		/// <summary>
		/// gets the node viewer for filled isolines.
		/// </summary>
		public EvaluationPointsFilledIsolinesNodeViewer EvaluationPointsFilledIsolinesNodeViewer { get; private set; }


		/// <summary>
		/// gets the illuminated geometry viewer
		/// </summary>
		public IlluminatedMeshViewer IlluminationGeometryViewer { get; private set; }

		/// <summary>
		/// gets the illuminated geometry viewer for transparent geometries.
		/// </summary>
		public IlluminatedMeshViewer IlluminationGeometryViewerForTransparentGeometries { get; private set; }



		/// <summary>
		/// gets the illuminated geometry viewer for geometries of buildings.
		/// </summary>
		public IlluminatedMeshViewer ExteriorIlluminationGeometryViewer { get; private set; }

		/// <summary>
		/// gets the illuminated geometry viewer for transparent geometries of buildings.
		/// </summary>
		public IlluminatedMeshViewer ExteriorIlluminationGeometryViewerForTransparentGeometries { get; private set; }


		/// <summary>
		/// gets the illuminated intensity geometry viewer.
		/// </summary>
		public IlluminatedMeshViewer IlluminationIntensityGeometryViewer { get; private set; }

		/// <summary>
		/// gets the illuminated geometry viewer for transparent geometries.
		/// </summary>
		public IlluminatedMeshViewer IlluminationIntensityGeometryViewerForTransparentGeometries { get; private set; }



		/// <summary>
		/// gets the illuminated geometry viewer for geometries of buildings.
		/// </summary>
		public IlluminatedMeshViewer ExteriorIlluminationIntensityGeometryViewer { get; private set; }

		/// <summary>
		/// gets the illuminated geometry viewer for transparent geometries of buildings.
		/// </summary>
		public IlluminatedMeshViewer ExteriorIlluminationIntensityGeometryViewerForTransparentGeometries { get; private set; }



		/// <summary>
		/// gets the color wit lighting geometry viewer for general geometries.
		/// </summary>
		public BDColorWithLightingGeometryViewer ColorLightingViewerForGeneralObjects { get; private set; }

		/// <summary>
		/// gets the color with lighting geometry viewer for geometries of buildings.
		/// </summary>
		public BDColorWithLightingGeometryViewer ColorLightingViewerForBuildings { get; private set; }

		/// <summary>
		/// gets the color with lighting geometry viewer.
		/// </summary>
		public BDColorWithLightingGeometryViewer ColorLightingViewer { get; private set; }

		/// <summary>
		/// gets the color with lighting geometry viewer for transparent geometries.
		/// </summary>
		public BDColorWithLightingGeometryViewer ColorLightingViewerTransparent { get; private set; }



		/// <summary>
		/// gets the color without lighting geometry viewer.
		/// </summary>
		public BDColorWithoutLightingGeometryViewer ColorWithoutLightingGeometryViewer { get; private set; }

		/// <summary>
		/// gets a color without lighting geometry viewer for geometries without a semantic.
		/// </summary>
		public BDColorWithoutLightingGeometryViewer ColorWithoutLightingForNodesWithoutSemanticGeometryViewer { get; private set; }

		/// <summary>
		/// gets a color without lighting geometry viewer for transparent geometries.
		/// </summary>
		public BDColorWithoutLightingGeometryViewer ColorWithoutLightingGeometryWithTransparencyViewer { get; private set; }


		/// <summary>
		/// gets a gray color without light geometry viewer for transparent opening glass.
		/// </summary>
		public OpeningGlassGeometryViewer OpeningGlassGeometryViewer { get; private set; }



		/// <summary>
		/// gets the text mesh filled geometry viewer.
		/// </summary>
		public TextMeshFilledGeometryViewer<Vector3> TextMeshFilledGeometryViewer { get; private set; }

		/// <summary>
		/// gets the text mesh outline geometry viewer
		/// </summary>
		public TextMeshOutlineGeometryViewer<Vector3> TextMeshOutlineGeometryViewer { get; private set; }

		/// <summary>
		/// gets the text mesh with a filled geometry viewer .
		/// </summary>
		public FilledGroupTextMeshGeometryViewer[] FilledGroupTextMeshGeometryViewers { get; private set; }

		/// <summary>
		/// gets the text mesh with an outline geometry viewer.
		/// </summary>
		public OutlineGroupTextMeshGeometryViewer[] OutlineGroupTextMeshGeometryViewers { get; private set; }

		/// <summary>
		/// gets the geometry viewer for working planes. 
		/// </summary>
		public WorkingPlaneGeometryViewer WorkingPlaneGeometryViewer { get; private set; }

		/// <summary>
		/// gets the wire geometry viewer.
		/// </summary>
		public WireGeometryViewer WireGeometryViewer { get; private set; }

		/// <summary>
		/// gets the wire geometry without depth test viewer.
		/// </summary>
		public WireGeometryViewer WireGeometryWithoutDepthTestViewer { get; private set; }

		/// <summary>
		/// Wire viewer that views can narrow to some nodes, beside <see cref="WireGeometryViewer"/>.
		/// </summary>
		public WireGeometryViewer SimpleWireGeometryViewer { get; private set; }

		/// <summary>
		/// Created by the property initializer before any constructor body runs, unlike
		/// ColorStrokeBrushViewer, which is built on first access.
		/// </summary>
		public LorsaRa.Modelling.Sharpdx.Scene.D3.Viewers.ColorStrokeViewer ColorSimpleStrokeBrushViewer { get; } = new LorsaRa.Modelling.Sharpdx.Scene.D3.Viewers.ColorStrokeViewer();

		/// <summary>
		/// Created in InitGeometryViewers with rendering index int.MaxValue. Its Rendering callback
		/// adds 100000 offset steps per draw, which is far more than any other viewer.
		/// </summary>
		public PointSpriteGeometryViewer<Vector3> PointSpriteViewer { get; private set; }

		/// <summary>
		/// Backing field that stays null until ColorStrokeBrushViewer is first read.
		/// </summary>
		private LorsaRa.Modelling.Sharpdx.Scene.D3.Viewers.ColorStrokeViewer _colorStrokeBrushViewer;

		/// <summary>
		/// gets the viewer that sets the colour and width of strokes, made once by <see cref="CreateColorStrokeViewer"/>.
		/// </summary>
		public LorsaRa.Modelling.Sharpdx.Scene.D3.Viewers.ColorStrokeViewer ColorStrokeBrushViewer => _colorStrokeBrushViewer ??= CreateColorStrokeViewer();

		/// <summary>
		/// Overridable factory for the stroke viewer. Its result is cached by the ??= in
		/// ColorStrokeBrushViewer, so it runs once per instance unless it returns null, in which
		/// case the next read calls it again.
		/// </summary>
		protected virtual LorsaRa.Modelling.Sharpdx.Scene.D3.Viewers.ColorStrokeViewer CreateColorStrokeViewer() {
			return new LorsaRa.Modelling.Sharpdx.Scene.D3.Viewers.ColorStrokeViewer();
		}


		/// <summary>
		/// gets or the <see cref="filled isolines geometry viewer"/> for evaluation point groups.
		/// </summary>
		public EvaluationPointsFilledIsolinesViewer EvaluationPointsFilledIsolinesViewer { get; private set; }

		/// <summary>
		/// gets or sets the geometry view for calculation points with values below the minimum required illuminance.
		/// </summary>
		public EvaluationPointsIsolinesViewer BelowIsolinesGeometryViewer { get; private set; }

		/// <summary>
		/// gets or sets the geometry view for calculation points with values above or equal to the minimum required illuminance.
		/// </summary>
		public EvaluationPointsIsolinesViewer DesiredIsolinesGeometryViewer { get; private set; }

		/// <summary>
		/// gets or sets the geometry view for calculation points with values above the maximum required illuminance.
		/// </summary>
		public EvaluationPointsIsolinesViewer AboveIsolinesGeometryViewer { get; private set; }



		/// <summary>
		/// gets the value viewers for isolines .
		/// </summary>
		public IsolinesValueViewer[] IsolinesValueViewers { get; private set; }

		/// <summary>
		/// gets the value viewers for isolines for selected nodes.
		/// </summary>
		public IsolinesValueViewer[] IsolinesValueViewersForSelectedNodes { get; private set; }

		/// <summary>
		/// gets the viewer for RoomPositionNodes.
		/// </summary>
		public RoomPositionNodeViewer PositionViewer { get; private set; }

		/// <summary>
		/// gets the group viewer for evalution point values.
		/// </summary>
		public EvaluationPointsGroupValuesViewer[] EvaluationPointsGroupValuesViewers { get; private set; }

		/// <summary>
		/// gets the group viewer for the displayed values for evaluation point presets.
		/// </summary>
		public EvaluationPointsGroupValuesViewerForSelectedNodes EvaluationPointsGroupValuesViewersForSelectedNodes { get; private set; }




		/// <summary>
		/// gets the geometry viewer for evaluation point presets.
		/// </summary>
		public EvaluationPointsGroupGeometryViewer EvaluationPointGroupGeometryViewer { get; private set; }

		/// <summary>
		/// gets the geometry viewer for selected evaluation point presets.
		/// </summary>
		public SelectedEvaluationPointsGroupGeometryViewer SelectedEvaluationPointsGroupGeometryViewer { get; private set; }

		/// <summary>
		/// Created in InitGeometryViewers at PointSpriteRenderingIndex + 1, which is 501. Its
		/// Rendering callback adds one plain offset step.
		/// </summary>
		public TextSpriteViewer<Vector3> TextSpriteViewer {
			get;
			private set;
		}
		#endregion Viewers

		#region Serialization

		#region Constants
		/// <value>
		/// Indicates the id of the view mode item for displaying the illuminance.
		/// </value>
		public const string IlluminationItemId = "ViewIllumination";

		/// <value>
		/// Indicates the id of the view mode item for displaying the intensity.
		/// </value>
		public const string IntensityItemId = "ViewIntensity";

		/// <value>
		/// Indicates the id of the view mode item for displaying the wire geometry.
		/// </value>
		public const string WireGeometryItemId = "ViewWireGeometry";

		/// <value>
		/// Indicates the id of the view mode item for displaying the filled geometry.
		/// </value>
		public const string FilledGeometryItemId = "ViewFilledGeometry";

		/// <value>
		/// Indicates the id of the view mode item for displaying the positions.
		/// </value>
		public const string ViewPositionsItemId = "ViewPositions";
		
		/// <value>
		/// Sets the output rendering index of the geometry viewer.
		/// </value>
		public const int GeometryRenderingIndex = 0;

		/// <value>
		/// Sets the output rendering index of the transparent geometry viewer.
		/// </value>
		public const int TransparentGeometryRenderingIndex = GeometryRenderingIndex + 100;

		/// <value>
		/// Sets the output rendering index of the wire geometry viewer.
		/// </value>
		public const int WireGeometryRenderingIndex = GeometryRenderingIndex + 200;

		/// <value>
		/// Sets the output rendering index of the transparent wire geometry viewer.
		/// </value>
		public const int TransparentWireGeometryRenderingIndex = GeometryRenderingIndex + 300;

		/// <value>
		/// Sets the output rendering index of the decals geometry viewer.
		/// </value>
		public const int DecalsGeometryRenderingIndex = GeometryRenderingIndex + 400;

		/// <value>
		/// Sets the output rendering index of the point sprite geometry viewer.
		/// </value>
		public const int PointSpriteRenderingIndex = GeometryRenderingIndex + 500;

		/// <value>
		/// Indicates the value that the <see cref="_renderingOffset"/> increases after every rendering step.
		/// </value>
		public float RenderingOffsetStep = 0.0000114441f;

		/// <value>
		/// Indicates the value that is necessary, in order to guarantee a rendering output for non translated geometries. 
		/// </value>
		public const float ConstBigRenderingOffset = 0.00000262940f;

		/// <value>
		/// Indicates the tolerance for the text mesh node viewer.
		/// </value>
		public const double TextMeshTolerance = 0.01;

		/// <value>
		/// Indicates the font size multiplier.
		/// </value>
		public const double FontSizeRatio = 35;
		
		/// <value>
		/// Common principle: The <see cref="ShaderProvider.LineDashLengthRatio"/> is equal to 
		/// (<see cref="CameraBase.MaxHandledDistanceFromOrigin"/>) / (<see cref="DashLengthRatio"/> * <see cref="ShaderProvider.MaxLineDashLength"/>)
		/// </value>
		public const float DashLengthRatio = (float) 100;

		/// <value>
		/// Indicates the files of the shader.
		/// </value>
		public static string FilledColorWithoutLightingShader = LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.GetShaderPath("D3D9\\Color_NoLighting");
		/// <summary>
		/// These shader paths are resolved once, when the type is initialised, through
		/// GetShaderPath. Unlike the constants above they are mutable static fields, and
		/// InitGeometryViewers reads them each time an instance creates its viewers.
		/// </summary>
		public static string FilledColorWithoutLightingBillboardShader = LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.GetShaderPath("D3D9\\Color_NoLighting_Billboard");
		public static string ThickLineShader = LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.GetShaderPath("D3D9\\ColorLine_NoLighting");
		public static string WorkingPlaneThickLineShader = LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.GetShaderPath("D3D9\\WorkingPlaneThickLineShader");
		public static string ThinLineShader = LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.GetShaderPath("D3D9\\ColorSimpleLine");
		public static string ThinLineBillboardShader = LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.GetShaderPath("D3D9\\ColorSimpleLine_Billboard");
		public static string PointSpriteShader = LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.GetShaderPath("D3D9\\PointSprite");
		public static string FilledColorWithLightingShader = LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.GetShaderPath("D3D9\\Color_Lighting");
		public static string LightMeshShader = LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.GetShaderPath("D3D9\\LightMesh");
		public static string FilledIsolinesShader = LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.GetShaderPath("D3D9\\FilledIsolines");
		public static string FilledVertexColorMeshShader = LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.GetShaderPath("D3D9\\ColorMesh_NoLighting2");

		#endregion Constants

		#region Variables
		/// <value>
		/// Indicates the current RenderWindowHost
		/// </value>
		private ISceneViewerHost<Vector3> _sceneViewerHost;
		
		/// <value>
		/// Indicates the tmp _viewport which is used for rendering offsets (needed, so that geometries of the same z-distance will be visible).
		/// </value>
		private SharpDX.Mathematics.Interop.RawViewport _tmpViewport;
		/// <summary>
		/// The three item lists have private setters and are replaced only by the constructor, the
		/// Activator and DoClone. Each replacement is followed by a RegisterSubChanged call for the
		/// new list.
		/// </summary>
		public NotifyChangeList<ViewModeItem<Vector3>> ViewModeItems { get; private set; }
		public NotifyChangeList<ViewModeItem<Vector3>> AdditionalViewModeItems { get; private set; }
		public NotifyChangeList<ViewModeItem<Vector3>> HiddenViewModeItems { get; private set; }
		/// <summary>
		/// Lazily concatenates the main, additional and hidden lists in that order. Enable, Disable
		/// and IsEnabled stop at the first matching id, so an id repeated in a later list is
		/// shadowed by the earlier one.
		/// </summary>
		public IEnumerable<ViewModeItem<Vector3>> AllViewModeItems => ViewModeItems.Concat(AdditionalViewModeItems).Concat(HiddenViewModeItems);

		/// <summary>
		/// Collects scene-node viewers during ReCreateViewMode. Because it is a set, a viewer added
		/// by several item callbacks, or by both a callback and AddDefaultViewers, is kept once.
		/// </summary>
		public HashSet<ISceneNodeViewer<Vector3>> SceneNodeViewersBuffer { get; } = new HashSet<ISceneNodeViewer<Vector3>>();
		
		/// <summary>
		/// Geometry-viewer counterpart of SceneNodeViewersBuffer. For example, WireGeometryViewer
		/// is added by AddDefaultViewers and again by AddViewWireGeometry but appears only once.
		/// </summary>
		public HashSet<IGeometryViewer<Vector3>> GeometryViewersBuffer { get; } = new HashSet<IGeometryViewer<Vector3>>();

		/// <value>
		/// Indicates the offset that will be added to the output z-value.
		/// </value>
		private float _renderingOffset;
		/// <summary>
		/// OnBeforeRendering sets this to 500 steps every frame. The first decal viewer to draw
		/// adds it to _renderingOffset and zeroes it, so later decal viewers in the same frame add
		/// nothing more.
		/// </summary>
		private float _decalsRenderingOffset;
		/// <summary>
		/// Grows by 5 steps in each OnBeforeRendering through +=. It returns to zero only when a
		/// point-sprite viewer consumes it, so across frames without such a draw it keeps
		/// accumulating.
		/// </summary>
		private float _pointSpritesRenderingOffset;

		/// <summary>
		/// Contains semantics for nodes which should not be shown in the usual view.
		/// </summary>
		private HashSet<string> _hiddenSemantics;
		
		/// <value>
		/// Indicates the ProjectViewModel for access of data.
		/// </value>
		private ProjectViewModel _projectViewModel;

		/// <summary>
		/// gets or sets the current <see cref="ProjectViewModel"/> and updates the <see cref="SceneViewerHost"/> which is taken from the current ProjectViewModel.
		/// </summary>
		public ProjectViewModel ProjectViewModel {
			get => _projectViewModel;
			set {
				// Assigning the same reference returns early. Otherwise SceneViewerHost follows
				// the new model's SceneEditor, and assigning null detaches every event handler
				// from the old host.
				if (_projectViewModel == value) {
					return;
				}

				_projectViewModel = value;
				SceneViewerHost = value?.SceneEditor;
			}
		}

		/// <summary>
		/// gets or sets the current <see cref="SceneViewerHost"/> and registers events to it.
		/// </summary>
		public ISceneViewerHost<Vector3> SceneViewerHost {
			get => _sceneViewerHost;
			set {
				// Same-reference assignments are ignored, so handlers are never attached twice to
				// one host.
				if (_sceneViewerHost == value) {
					return;
				}

				if (_sceneViewerHost != null) {
					//remove if there was an old SceneViewerHost
					_sceneViewerHost.RenderWindowAdded -= OnRenderWindowAdded;
					_sceneViewerHost.RenderWindowRemoved -= OnRenderWindowRemoved;
					
					// Only the old host's current render window has its BeforeRendering and
					// AfterRendering handlers removed here. The window may be absent, hence the
					// null-conditional access.
					var oldRenderWindowHost = _sceneViewerHost.CurrentRenderWindow?.Host;
					if (oldRenderWindowHost != null) {
						oldRenderWindowHost.AfterRendering -= OnAfterRendering;
						oldRenderWindowHost.BeforeRendering -= OnBeforeRendering;
					}
				}

				_sceneViewerHost = value;
				
				if (_sceneViewerHost != null) {
					//add if there was a new SceneViewerHost
					_sceneViewerHost.RenderWindowAdded += OnRenderWindowAdded;
					_sceneViewerHost.RenderWindowRemoved += OnRenderWindowRemoved;


					// The current render window is hooked at once, so a window that already exists
					// gets the offset handlers without waiting for RenderWindowAdded.
					var renderWindowHost = _sceneViewerHost?.CurrentRenderWindow?.Host;
					if (renderWindowHost != null) {
						renderWindowHost.BeforeRendering += OnBeforeRendering;
						renderWindowHost.AfterRendering += OnAfterRendering;
					}
				}
			}
		}
		/// <value>
		/// Indicates if the highlighting of geometries is enabled.
		/// </value>
		public bool EnableHighlighting { get; set; }
		#endregion Variables

		#region Class Activator
		/// <summary>
		/// The activator.
		/// </summary>
		public class Activator : SceneViewMode<Vector3>.Activator {
			/// <summary>
			/// Completes an instance made by CreateObject, which has already run DoInit. It
			/// restores materials and item lists, repairs and filters the lists, registers them,
			/// and then applies illuminance limits, margins and the luminance-label flag.
			/// </summary>
			public override void FillProperties(IDeserializationData data, object item) {
				base.FillProperties(data, item);
				ViewMode3D viewMode3D = item as ViewMode3D;

				// Missing materials get the same white WireAndFillOnly surface and text material
				// that the public constructor and CreateInitialized use.
				if (viewMode3D.DefaultMaterial == null) {
					viewMode3D.DefaultMaterial = new SurfaceMaterial<Vector3>(SurfaceModes.WireAndFillOnly, new ColorBrush(Colors.White), Helper.DefaultMeshParameters, Helper.CreateCurveMaterial());
				}
				if (viewMode3D.DefaultTextMaterial == null) {
					viewMode3D.DefaultTextMaterial = Helper.CreateTextMaterial();
				}

				// Main items are read without a default. The additional and hidden lists fall back
				// to null when absent and are filled in just below.
				viewMode3D.ViewModeItems = data.GetPropertyValue("ViewModeItems") as NotifyChangeList<ViewModeItem<Vector3>>;
				viewMode3D.AdditionalViewModeItems = data.GetPropertyValue<NotifyChangeList<ViewModeItem<Vector3>>>("AdditionalViewModeItems", null);
				viewMode3D.HiddenViewModeItems = data.GetPropertyValue<NotifyChangeList<ViewModeItem<Vector3>>>("HiddenViewModeItems", null);

				// When a file has no additional list, a clone of the main list takes its place.
				// For example, stored main items [ViewWireGeometry, ViewFilledGeometry] are
				// copied, and the filter below then drops every copy whose id is not in
				// AvailableAdditionalViewModeItems.
				if (viewMode3D.AdditionalViewModeItems == null) {
					//backward compatibility
					viewMode3D.AdditionalViewModeItems = LorsaRa.Common.Helper.CloneOrDefault(viewMode3D.ViewModeItems);
				}
				// A file without a hidden list starts with an empty one. Hidden items are not
				// filtered against any available list.
				if (viewMode3D.HiddenViewModeItems == null) {
					viewMode3D.HiddenViewModeItems = new NotifyChangeList<ViewModeItem<Vector3>>();
				}

				// Only ids registered in the static Available lists survive, so
				// FillAvailableModeItems, and AddIlluminationViewItems for the illumination ids,
				// must fill those lists before any file is read. Otherwise every stored main and
				// additional item is removed.
				viewMode3D.AdditionalViewModeItems.Remove(viewModeItem => !AvailableAdditionalViewModeItems.Any(i => i.Id == viewModeItem.Id));
				viewMode3D.ViewModeItems.Remove(viewModeItem => !AvailableViewModeItems.Any(i => i.Id == viewModeItem.Id));


				// Runs only when more than one main item is enabled. If the filled item precedes
				// the wire item, the two swap: [ViewFilledGeometry, ViewWireGeometry] becomes
				// [ViewWireGeometry, ViewFilledGeometry]. SetViewIllumination then leaves only the
				// illumination item enabled, or no main item at all if none has that id. The lists
				// are not yet registered, so these changes trigger no rebuild.
				if (viewMode3D.ViewModeItems.Count(i => i.IsEnabled) > 1 && viewMode3D != null) {
					int wireId = viewMode3D.ViewModeItems.IndexOf(i => i.Id == WireGeometryItemId, true);
					int filledId = viewMode3D.ViewModeItems.IndexOf(i => i.Id == FilledGeometryItemId, true);
					if (filledId >= 0 && wireId > filledId) {
						viewMode3D.ViewModeItems.Swap(wireId, filledId);
					}

					viewMode3D.SetViewIllumination();
				}

				// All item lists are registered, so changes to them trigger OnSubChanged on a
				// deserialized instance.
				viewMode3D.RegisterSubChanged(true, viewMode3D.ViewModeItems, "ViewModeItems");
				viewMode3D.RegisterSubChanged(true, viewMode3D.AdditionalViewModeItems, "AdditionalViewModeItems");
				viewMode3D.RegisterSubChanged(true, viewMode3D.HiddenViewModeItems, "HiddenViewModeItems");

				// The interior limits are read by cast without a default, so the stored data must
				// contain them. The exterior limits default to 0 when absent. The setters write
				// into the viewers DoInit created.
				viewMode3D.MinIllumination = (double) data.GetPropertyValue("MinIllumination");
				viewMode3D.MaxIllumination = (double) data.GetPropertyValue("MaxIllumination");
				
				viewMode3D.ExteriorMinIllumination = data.GetPropertyValue<double>("ExteriorMinIllumination", 0);
				viewMode3D.ExteriorMaxIllumination = data.GetPropertyValue<double>("ExteriorMaxIllumination", 0);

				// The fields are written directly, which bypasses SetValue and the change handling
				// in DoOnPropertyChanged. The defaults match the constructor's values.
				viewMode3D._showLuminanceValues = data.GetPropertyValue<bool>("ShowLuminanceValues", true);
				viewMode3D._lowerMargin = data.GetPropertyValue<double>("LowerMargin", 0);
				viewMode3D._upperMargin = data.GetPropertyValue<double>("UpperMargin", 0.98);

				viewMode3D._lowerMarginExterior = data.GetPropertyValue<double>("LowerMarginExterior", 0);
				viewMode3D._upperMarginExterior = data.GetPropertyValue<double>("UpperMarginExterior", 0.98);

				// Needed because the direct field write above does not update the eight
				// illuminated viewers.
				viewMode3D.SetShowLuminanceValuesToViewers();
			}

			/// <summary>
			/// The parameterless private constructor builds the viewers only. FillProperties
			/// supplies the item lists and settings afterwards.
			/// </summary>
			public override object CreateObject(IDeserializationData data) {
				return new ViewMode3D();
			}
		}
		#endregion Class Activator

		#region Static methods

		/// <summary>
		/// Builds a ready-to-use instance. The main list gets the wire and filled items, the
		/// additional list gets the positions item and then the enabled coordinates-origin item,
		/// and the hidden list stays empty. The illumination and intensity items are not added;
		/// AddIlluminationViewItems does that separately.
		/// </summary>
		public static ViewMode3D CreateInitialized() {
			NotifyChangeList<ViewModeItem<Vector3>> viewModeItems = new NotifyChangeList<ViewModeItem<Vector3>>(true);
			NotifyChangeList<ViewModeItem<Vector3>> additionalViewModeItems = new NotifyChangeList<ViewModeItem<Vector3>>(true);
			NotifyChangeList<ViewModeItem<Vector3>> hiddenViewModeItems = new NotifyChangeList<ViewModeItem<Vector3>>(true);
			SurfaceMaterial<Vector3> defaultMaterial = new SurfaceMaterial<Vector3>(SurfaceModes.WireAndFillOnly, new ColorBrush(Colors.White), Helper.DefaultMeshParameters, Helper.CreateCurveMaterial());
			TextMaterial<Vector3> defaultTextMaterial = Helper.CreateTextMaterial();

			AddDefaultViewModeItems(viewModeItems);
			AddViewPositionsItem(additionalViewModeItems);
			AddCoordinatesOriginItem(additionalViewModeItems);
			
			return new ViewMode3D(viewModeItems, additionalViewModeItems, hiddenViewModeItems, defaultMaterial, defaultTextMaterial);
		}

		public static void AddDefaultViewModeItems(INotifyChangeList<ViewModeItem<Vector3>> viewModeItems) {
			// Notifications are suppressed while both items are added. The filled item is built
			// with the same wire action as the wire item and gets AddViewFilledGeometry appended
			// to OnEnabled, so enabling it installs the wire viewers first and then the filled
			// ones.
			using (viewModeItems.SuppressChangeNotifications(false)) {
				viewModeItems.Add(new ViewModeItem<Vector3>(WireGeometryItemId,
					BuildingDesign.Properties.Resources.DisplayWireGeometry, AddViewWireGeometry));
				ViewModeItem<Vector3> viewModeItem = new ViewModeItem<Vector3>(FilledGeometryItemId,
					BuildingDesign.Properties.Resources.DisplayFilledGeometry, AddViewWireGeometry);
				viewModeItem.OnEnabled.Add(AddViewFilledGeometry);
				viewModeItems.Add(viewModeItem);
			}
		}

		public static void AddCoordinatesOriginItem(NotifyChangeList<ViewModeItem<Vector3>> additionalViewModeItems) {
			// The coordinates-origin item is added already enabled, with a label taken from the
			// resources.
			additionalViewModeItems.Add(new CoordinatesOriginViewModeItem(ResourceValue<string>.GetValue("ViewCoordinatesZeroPoint")) {
				IsEnabled = true
			});
		}
		
		public static void AddViewPositionsItem(NotifyChangeList<ViewModeItem<Vector3>> additionalViewModeItems) {
			// When enabled, this item's action adds PositionViewer to the scene-node buffer.
			additionalViewModeItems.Add(new ViewModeItem<Vector3>(ViewPositionsItemId,
				BuildingDesign.Properties.Resources.DisplayPositions, AddViewPositions));
		}
		#endregion Static methods

		public void Dispose() {
			// Removes the offset handlers from the viewers, then replaces the viewer predicates
			// with their base versions. Clearing ProjectViewModel sets SceneViewerHost to null,
			// which detaches the window and rendering handlers from the host.
			RegisterRenderingEvents(false);
			ResetSuitabilities();
			ProjectViewModel = null;
		}
		
		/// <summary>
		/// Recreates the whole view mode. might be necessary after reading a file.
		/// </summary>
		public void ReCreateViewMode() {
			// Both buffers are emptied so that viewers belonging to items now disabled are not
			// carried over.
			SceneNodeViewersBuffer.Clear();
			GeometryViewersBuffer.Clear();

			// AppendAnd combines with whatever predicate a viewer already holds, so without this
			// reset every rebuild would chain another copy of each enabled item's conditions onto
			// the previous ones.
			ResetSuitabilities();
			
			// The default viewers are present in every mode, whatever items are enabled.
			AddDefaultViewers();
			
			// Callbacks run in list order: main, then additional, then hidden. For an enabled
			// illumination item this runs wire, filled and illumination setup, so
			// GeometryNodeViewer ends up accepting a node only if it is not a working-plane Plane,
			// not compatible with GeometryPropertyNodeViewer and not compatible with
			// IlluminatedNodeViewer.
			foreach (ViewModeItem<Vector3> viewModeItem in ViewModeItems.Concat(AdditionalViewModeItems).Concat(HiddenViewModeItems)) {
				if (viewModeItem.IsEnabled) {
					foreach (Action<ViewMode3D> action in viewModeItem.OnEnabled) {
						action(this);
					}
				} else {
					foreach (Action<ViewMode3D> action in viewModeItem.OnDisabled) {
						action(this);
					}
				}
			}

			// The buffers are copied into arrays and handed to the base class.
			SetViewers(SceneNodeViewersBuffer.ToArray(), GeometryViewersBuffer.ToArray());

			// With the wire view enabled the snapper stops testing snap-point visibility; in any
			// other view it tests it.
			if (ProjectViewModel?.Snapper != null) {
				ProjectViewModel.Snapper.TestSnapPointVisibility = !IsEnabled(WireGeometryItemId);
			}
		}

		/// <summary>
		/// Returns early if the requested id is already enabled in the main list. Otherwise every
		/// main item is disabled and Enable searches all three lists. Additional and hidden items
		/// keep their state, and an unknown id leaves every main item disabled.
		/// </summary>
		public void SetEnabledItem(string viewModeItemId) {
			foreach (ViewModeItem<Vector3> viewModeItem in ViewModeItems) {
				if (viewModeItem.IsEnabled && viewModeItem.Id == viewModeItemId) {
					return;
				}
			}
			
			using (ViewModeItems.SuppressChangeNotifications(false)) {
				foreach (ViewModeItem<Vector3> viewModeItem in ViewModeItems) {
					viewModeItem.IsEnabled = false;
				}

				Enable(viewModeItemId);
			}
			
			// With notifications suppressed during the loop, this raises a single reset for the
			// whole batch instead of one notification per IsEnabled change.
			ViewModeItems.OnItemsReset();
		}

		/// <summary>
		/// A null or empty sequence changes nothing; it does not disable everything. Otherwise
		/// every item in all three lists is disabled and then each listed id is enabled.
		/// Notifications are suppressed for the main list only, so changes to additional and hidden
		/// items notify as they happen.
		/// </summary>
		public void SetEnabledItems(IEnumerable<string> ids) {
			if (ids.IsNullOrEmpty()) {
				return;
			}

			using (ViewModeItems.SuppressChangeNotifications(false)) {
				foreach (ViewModeItem<Vector3> viewModeItem in ViewModeItems) {
					viewModeItem.IsEnabled = false;
				}
				foreach (ViewModeItem<Vector3> viewModeItem in AdditionalViewModeItems) {
					viewModeItem.IsEnabled = false;
				}
				foreach (ViewModeItem<Vector3> viewModeItem in HiddenViewModeItems) {
					viewModeItem.IsEnabled = false;
				}

				foreach (string id in ids) {
					Enable(id);
				}

			}
			
			ViewModeItems.OnItemsReset();
		}

		/// <summary>
		/// Enables only the first item with this id in main, additional, hidden order. An unknown
		/// id is ignored without error.
		/// </summary>
		public void Enable(string id) {
			foreach (ViewModeItem<Vector3> viewModeItem in AllViewModeItems) {
				if (viewModeItem.Id == id) {
					viewModeItem.IsEnabled = true;
					return;
				}
			}
		}

		/// <summary>
		/// Mirrors Enable: clears the first match and ignores unknown ids.
		/// </summary>
		public void Disable(string id) {
			foreach (ViewModeItem<Vector3> viewModeItem in AllViewModeItems) {
				if (viewModeItem.Id == id) {
					viewModeItem.IsEnabled = false;
					return;
				}
			}
		}

		/// <summary>
		/// Returns false both for a disabled item and for an id that no list contains.
		/// </summary>
		public bool IsEnabled(string id) {
			foreach (ViewModeItem<Vector3> viewModeItem in AllViewModeItems) {
				if (viewModeItem.Id == id) {
					return viewModeItem.IsEnabled;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Chooses the material for a selected view by type. Text mesh views without an outline
		/// mesh keep their material. IlluminationMaterial is tested before SurfaceMaterial and gets
		/// its own clone with a dashed wire in the selecting colour, drawn at twice _lineThickness;
		/// for example, a thickness of 1.5 gives 3.
		/// </summary>
		public override IMaterial<Vector3> SelectingMaterial(ISceneNodeView<Vector3> sceneNodeView, IMaterial<Vector3> material) {
			if (sceneNodeView is TextMeshNodeView<Vector3> && !((TextMeshNodeView<Vector3>) sceneNodeView).CreateOutlineMesh) {
				return material;
			}

			if (material is IlluminationMaterial) {
				return ((IlluminationMaterial) material).CloneWithChange(SurfaceModes.WireAndFillOnly,
					Helper.CreateCurveMaterial(DefaultMaterials.SelectingColor, _lineThickness * 2, true, CurveDashStyles.Dash));
			}
			SurfaceMaterial<Vector3> surfaceMaterial = material as SurfaceMaterial<Vector3>;
			if (surfaceMaterial != null) {
				SurfaceModes mode = surfaceMaterial.Mode;
				// None is replaced by WireAndFillOnly, while any other surface mode is kept. The
				// dashed selection wire is again twice _lineThickness.
				if (mode == SurfaceModes.None) {
					mode = SurfaceModes.WireAndFillOnly;
				}
				
				CurveMaterial<Vector3> curveMaterial = Helper.CreateCurveMaterial(DefaultMaterials.SelectingColor, _lineThickness * 2, true, CurveDashStyles.Dash);
				return surfaceMaterial.CloneWithChange(mode, curveMaterial);
			}
			// Curve widths here are fixed, not scaled by _lineThickness. Isoline views get a width
			// of 1.5 dash and keep their own brush; group text views get 1.5 in the selecting
			// colour; every other curve gets 3 in the selecting colour.
			CurveMaterial<Vector3> curveMaterial1 = material as CurveMaterial<Vector3>;
			if (curveMaterial1 != null) {
				if (sceneNodeView is EvaluationPointsIsolinesView) {
					return curveMaterial1.CloneWithChange(CurveDashStyles.Dash, 1.5);
				}

				if (sceneNodeView is GroupTextViewerBase.ViewBase) {
					return curveMaterial1.CloneWithChange(CurveDashStyles.Dash, 1.5, new ColorBrush(DefaultMaterials.SelectingColor));
				}
				
				return curveMaterial1.CloneWithChange(CurveDashStyles.Dash, 3, new ColorBrush(DefaultMaterials.SelectingColor));
			}
			// Text keeps its size and only takes the selecting colour. Any other material type
			// falls through to the base class.
			TextMaterial<Vector3> textMaterial = material as TextMaterial<Vector3>;
			if (textMaterial != null) {
				return textMaterial.CloneWithChange(textMaterial.Size, DefaultMaterials.SelectingColor);
			}

			return base.SelectingMaterial(sceneNodeView, material);
		}
		
		/// <summary>
		/// Text-only overload, following the same rules as the text cases above: outline-less text
		/// meshes stay unchanged, and all other text is recoloured at its original size.
		/// </summary>
		public override TextMaterial<Vector3> SelectingMaterial(ISceneNodeView<Vector3> sceneNodeView,
			TextMaterial<Vector3> material) {
			TextMeshNodeView<Vector3> textMeshNodeView = sceneNodeView as TextMeshNodeView<Vector3>;
			if (textMeshNodeView != null && !textMeshNodeView.CreateOutlineMesh) {
				return material;
			}
			return material.CloneWithChange(material.Size, DefaultMaterials.SelectingColor);
		}

		/// <summary>
		/// Point materials are recoloured with the highlighting colour even when EnableHighlighting
		/// is false, keeping their size and shape.
		/// </summary>
		public override IMaterial<Vector3> HighlightingMaterial(ISceneNodeView<Vector3> sceneNodeView, IMaterial<Vector3> material) {
			if (material is PointMaterial<Vector3>) {
				PointMaterial<Vector3> pointMaterial = material as PointMaterial<Vector3>;
				return new PointMaterial<Vector3>(pointMaterial.Size, pointMaterial.Shape, new ColorBrush(DefaultMaterials.HighlightingColor));
			}
			
				// Surfaces are changed only while highlighting is enabled. A ColorBrush fill is
				// passed through GetDarkerColor with -1 while its opacity and depth-test flag are
				// kept, and the wire becomes the highlighted curve material. Other fills keep
				// their brush.
				if (EnableHighlighting) {
					SurfaceMaterial<Vector3> material1 = material as SurfaceMaterial<Vector3>;
					if (material1 != null) {
						IBrush brush = material1.Fill;
						if (material1.Fill is ColorBrush) {
							ColorBrush colorBrush = material1.Fill as ColorBrush;
							brush = new ColorBrush(Helper.GetDarkerColor(colorBrush.Color.ToScRGB(), -1), colorBrush.Opacity,
								colorBrush.EnableDepthTest);
						}

						return material1.CloneWithChange(SurfaceModes.WireAndFillOnly,
							Helper.CreateHighlightedCurveMaterial(), brush);
					}

					var curveMaterial = material as CurveMaterial<Vector3>;
					if (curveMaterial != null) {
						curveMaterial.CloneWithChange(new ColorBrush(DefaultMaterials.SelectingColor));
					}
				}
				return base.HighlightingMaterial(sceneNodeView, material);
		}

		/// <summary>
		/// Wire colours are derived from the fill only when the ProjectViewModel reports the fill
		/// of the view's node as visible. Without a ProjectViewModel, or when the fill is hidden,
		/// the base rule applies.
		/// </summary>
		public override void CreateCurveMaterial(ISceneNodeView<Vector3> sceneNodeView, SurfaceMaterial<Vector3> material, ref CurveMaterial<Vector3> curveMaterial) {
			bool showWires = false;

			if (ProjectViewModel != null) {
				showWires = ProjectViewModel.IsFillVisible(sceneNodeView?.SceneNode);
			}
			
			if (showWires) {
				// Illumination materials darken their colour by their own reflectance. Other fills
				// are darkened with -1, but only when the fill is a ColorBrush. For any other
				// brush the ref argument is left exactly as the caller passed it.
				if (material is IlluminationMaterial) {
					double colorIntetisy = (material as IlluminationMaterial).Reflectance;
					var wireLineColor = Helper.GetDarkerColor((material as IlluminationMaterial).Color, colorIntetisy);

					curveMaterial = Helper.CreateCurveMaterial(wireLineColor, _lineThickness);
				} else {
					if (material.Fill is ColorBrush) {
						var wireLineColor = Helper.GetDarkerColor(((ColorBrush) material.Fill).Color.ToScRGB(), -1);

						curveMaterial = Helper.CreateCurveMaterial(wireLineColor, _lineThickness);
					}
				}
			} else {
				base.CreateCurveMaterial(sceneNodeView, material, ref curveMaterial);
			}
		}
		
		/// <summary>
		/// The property names written here must match the names Activator.FillProperties reads. The
		/// illuminance limits come from the viewers through the property getters, and the margins
		/// through their properties.
		/// </summary>
		public override void Serialize(ISerializationData data) {
			base.Serialize(data);
			data.AddArray(ViewModeItems, "ViewModeItems", false, SerializationType.Xml);
			data.AddArray(AdditionalViewModeItems, "AdditionalViewModeItems", false, SerializationType.Xml);
			data.AddArray(HiddenViewModeItems, "HiddenViewModeItems", false, SerializationType.Xml);

			data.AddValueType(MinIllumination, "MinIllumination");
			data.AddValueType(MaxIllumination, "MaxIllumination");
			
			data.AddValueType(ExteriorMinIllumination, "ExteriorMinIllumination");
			data.AddValueType(ExteriorMaxIllumination, "ExteriorMaxIllumination");
			
			data.AddValueType(ShowLuminanceValues, "ShowLuminanceValues");
			data.AddValueType(LowerMargin, "LowerMargin");
			data.AddValueType(UpperMargin, "UpperMargin");
			
			data.AddValueType(LowerMarginExterior, "LowerMarginExterior");
			data.AddValueType(UpperMarginExterior, "UpperMarginExterior");
		}
		#endregion Serialization

		public void SetViewWireGeometry() {
			// Each of these four methods delegates to SetEnabledItem. SetViewIllumination and
			// SetViewIntensity only enable something if AddIlluminationViewItems has put the
			// matching item into one of the lists; otherwise all main items are simply disabled.
			SetEnabledItem(WireGeometryItemId);
		}

		public void SetViewGeometry() {
			SetEnabledItem(FilledGeometryItemId);
		}

		public void SetViewIllumination() {
			SetEnabledItem(IlluminationItemId);
		}

		public void SetViewIntensity() {
			SetEnabledItem(IntensityItemId);
		}
		
		/// <summary>
		/// Installed when the filled item is enabled. GeometryNodeViewer is narrowed so that it
		/// skips nodes GeometryPropertyNodeViewer can handle, and the three unlit colour viewers
		/// get fresh predicates in place of the nulls ResetSuitabilities left.
		/// </summary>
		private static void AddViewFilledGeometry(ViewMode3D mode) {
			mode.GeometryNodeViewer.IsSuitable = Helper.AppendAnd(mode.GeometryNodeViewer.IsSuitable, obj => !mode.GeometryPropertyNodeViewer.IsCompatible(obj));

			// Rejects views whose mesh property is the illuminated mesh property, and nodes whose
			// semantic is hidden. For example, "RoomCutout" is rejected, while "Crosswalk" is
			// accepted.
			mode.ColorWithoutLightingGeometryWithTransparencyViewer.IsSuitable = view => {
				if ((view as GeometryPropertyNodeView<Vector3>)?.GeometryMeshProperty?.DefaultContextProperty == LorsaRa.Lighting.Scene.Nodes.Helper.IlluminatedMeshProperty) {
					return false;
				}
				
				return !mode._hiddenSemantics.Contains(Helper.Semantic(view.SceneNode));
			};
			// Takes non-illuminated views whose semantic is neither a decal nor hidden. A node
			// with a null or empty semantic therefore goes elsewhere.
			mode.ColorWithoutLightingGeometryViewer.IsSuitable = view => {
				if ((view as GeometryPropertyNodeView<Vector3>)?.GeometryMeshProperty?.DefaultContextProperty == LorsaRa.Lighting.Scene.Nodes.Helper.IlluminatedMeshProperty) {
					return false;
				}
				
				var semantic = Helper.Semantic(view.SceneNode);
				return !IsDecalsSemantic(semantic) && !mode._hiddenSemantics.Contains(semantic);
			};
			// Accepts only views that are not GeometryPropertyNodeView and whose semantic counts
			// as a decal. Its viewer renders at the decal index and consumes the decal offset.
			mode.ColorWithoutLightingForNodesWithoutSemanticGeometryViewer.IsSuitable = view => {
				if (view is GeometryPropertyNodeView<Vector3>) {
					return false;
				}
				
				return IsDecalsSemantic(Helper.Semantic(view.SceneNode));
			};
			
			// These viewers join the buffer. The lit viewers are added too, so the filled view
			// also draws shaded geometry through the predicates set in ResetSuitabilities.
			mode.GeometryViewersBuffer.Add(mode.ColorWithoutLightingGeometryViewer);
			mode.GeometryViewersBuffer.Add(mode.ColorWithoutLightingForNodesWithoutSemanticGeometryViewer);
			mode.GeometryViewersBuffer.Add(mode.ColorWithoutLightingGeometryWithTransparencyViewer);
			mode.GeometryViewersBuffer.Add(mode.OpeningGlassGeometryViewer);
			mode.GeometryViewersBuffer.Add(mode.TextMeshFilledGeometryViewer);
			mode.GeometryViewersBuffer.Add(mode.TextMeshOutlineGeometryViewer);

			mode.GeometryViewersBuffer.Add(mode.FilledGroupTextMeshGeometryViewers);
			mode.GeometryViewersBuffer.Add(mode.OutlineGroupTextMeshGeometryViewers);
			mode.GeometryViewersBuffer.Add(mode.ColorLightingViewer);
			mode.GeometryViewersBuffer.Add(mode.ColorLightingViewerForBuildings);
			mode.GeometryViewersBuffer.Add(mode.ColorLightingViewerForGeneralObjects);
			mode.GeometryViewersBuffer.Add(mode.ColorLightingViewerTransparent);
		}

		private static bool IsDecalsSemantic(string semantic) {
			// A null or empty semantic counts as a decal, as do the two named semantics.
			return string.IsNullOrEmpty(semantic) || semantic == "LuminescentGeometry" || semantic == "Crosswalk";
		}

		private static void AddViewWireGeometry(ViewMode3D mode) {
			// Text viewers are added alongside the wires, so labels remain visible in a wire-only
			// view. The two wire viewers are also in AddDefaultViewers, and the set keeps one copy
			// of each.
			mode.SceneNodeViewersBuffer.Add(mode.GeometryNodeViewer);
			
			mode.GeometryViewersBuffer.Add(mode.WireGeometryViewer);
			mode.GeometryViewersBuffer.Add(mode.WireGeometryWithoutDepthTestViewer);
			mode.GeometryViewersBuffer.Add(mode.TextMeshFilledGeometryViewer);
			mode.GeometryViewersBuffer.Add(mode.TextMeshOutlineGeometryViewer);
			
			mode.GeometryViewersBuffer.Add(mode.FilledGroupTextMeshGeometryViewers);
			mode.GeometryViewersBuffer.Add(mode.OutlineGroupTextMeshGeometryViewers);
		}

		private static void AddViewPositions(ViewMode3D viewMode) {
			// The only viewer this item contributes.
			viewMode.SceneNodeViewersBuffer.Add(viewMode.PositionViewer);
		}

		private static void AddViewIlluminationBase(ViewMode3D mode) {
			// Nodes the IlluminatedNodeViewer is compatible with are taken away from the generic
			// and property node viewers. Wires are restricted by WireGeometryViewerPredicate,
			// which drops them from illuminated nodes with a visible fill unless those nodes are
			// selected or highlighted.
			mode.GeometryNodeViewer.IsSuitable = Helper.AppendAnd(mode.GeometryNodeViewer.IsSuitable, sceneNode => !mode.IlluminatedNodeViewer.IsCompatible(sceneNode));
			mode.GeometryPropertyNodeViewer.IsSuitable = Helper.AppendAnd(mode.GeometryPropertyNodeViewer.IsSuitable, sceneNode => !mode.IlluminatedNodeViewer.IsCompatible(sceneNode));
			mode.WireGeometryViewer.IsSuitable = Helper.AppendAnd(mode.WireGeometryViewer.IsSuitable, mode.WireGeometryViewerPredicate);
			
			mode.SceneNodeViewersBuffer.Add(mode.IlluminatedNodeViewer);
			mode.SceneNodeViewersBuffer.Add(mode.GeometryPropertyNodeViewer);
			mode.SceneNodeViewersBuffer.Add(mode.OpeningGlassViewer);
			mode.SceneNodeViewersBuffer.Add(mode.OpeningFrameViewer);
		}

		private static void AddViewIllumination(ViewMode3D mode) {
			AddViewIlluminationBase(mode);
			// Adds the interior and exterior illuminance viewers, both opaque and transparent.
			mode.GeometryViewersBuffer.Add(mode.IlluminationGeometryViewer);
			mode.GeometryViewersBuffer.Add(mode.IlluminationGeometryViewerForTransparentGeometries);

			mode.GeometryViewersBuffer.Add(mode.ExteriorIlluminationGeometryViewer);
			mode.GeometryViewersBuffer.Add(mode.ExteriorIlluminationGeometryViewerForTransparentGeometries);

			// Setting the property rather than the field means a change reaches
			// DoOnPropertyChanged and the eight viewers.
			mode.ShowLuminanceValues = true;

			// The light calculator is asked to refresh the view's illumination values, but only
			// when a model is attached.
			if (mode.ProjectViewModel != null) {
				mode.ProjectViewModel.LightCalculator.UpdateViewModeIlluminationValues(false);
			}
		}

		private static void AddViewIntensity(ViewMode3D mode) {
			AddViewIlluminationBase(mode);
			// Intensity counterpart of AddViewIllumination. It neither changes ShowLuminanceValues
			// nor asks for a recalculation.
			mode.GeometryViewersBuffer.Add(mode.IlluminationIntensityGeometryViewer);
			mode.GeometryViewersBuffer.Add(mode.IlluminationIntensityGeometryViewerForTransparentGeometries);

			mode.GeometryViewersBuffer.Add(mode.ExteriorIlluminationIntensityGeometryViewer);
			mode.GeometryViewersBuffer.Add(mode.ExteriorIlluminationIntensityGeometryViewerForTransparentGeometries);
		}

		private static bool IsSuitableForInteriorViewer(ISceneNodeView<Vector3> sceneNodeView) {
			// A view counts as interior when its node has a room.
			return Helper.Room(sceneNodeView.SceneNode) != null;
		}

		private static bool IsIlluminatedMeshPropertyView(ISceneNodeView<Vector3> sceneNodeView) {
			return (sceneNodeView as GeometryPropertyNodeView<Vector3>)?.GeometryMeshProperty?.DefaultContextProperty == LorsaRa.Lighting.Scene.Nodes.Helper.IlluminatedMeshProperty;
		}

		private static bool IsSuitableIlluminatedForIlluminatedGeometryViewerInRoom(ISceneNodeView<Vector3> sceneNodeView) {
			// Interior illuminated viewers need only the illuminated mesh property and a room;
			// they do not check fill visibility.
			if (!IsIlluminatedMeshPropertyView(sceneNodeView)) {
				return false;
			}
			return IsSuitableForInteriorViewer(sceneNodeView);
		}

		private bool IsSuitableIlluminatedForIlluminatedGeometryViewerInArea(ISceneNodeView<Vector3> sceneNodeView) {
			// Exterior viewers need the illuminated mesh property, a visible fill and no room. For
			// example, an illuminated ground mesh outside any room whose fill the model hides is
			// drawn by neither the interior nor the exterior viewers.
			if (!IsIlluminatedMeshPropertyView(sceneNodeView)) {
				return false;
			}

			if (!IsFillVisibleUsingProjectViewModel(sceneNodeView)) {
				return false;
			}

			return !IsSuitableForInteriorViewer(sceneNodeView);
		}


		private bool IsFillVisibleUsingProjectViewModel(ISceneNodeView<Vector3> sceneNodeView) {
			// Without a ProjectViewModel every fill is treated as visible.
			if (ProjectViewModel == null) {
				return true;
			}

			return ProjectViewModel.IsFillVisible(sceneNodeView.SceneNode);
		}

		private bool IsSuitableForSelectedNode(ISceneNode<Vector3> sceneNode) {
			// Returns false while no host is attached; otherwise it checks the host's current
			// selection.
			return SceneViewerHost != null && SceneViewerHost.SceneManager.SelectedNodes.Contains(sceneNode);
		}

		private void OnRenderWindowAdded(object sender, ValueEventArgs<RenderWindow<Vector3>> e) {
			// Windows added later get the same before and after handlers that the SceneViewerHost
			// setter attaches to the current window.
			e.Value.Host.AfterRendering += OnAfterRendering;
			e.Value.Host.BeforeRendering += OnBeforeRendering;
		}

		private void OnRenderWindowRemoved(object sender, ValueEventArgs<RenderWindow<Vector3>> e) {
			e.Value.Host.AfterRendering -= OnAfterRendering;
			e.Value.Host.BeforeRendering -= OnBeforeRendering;
		}

		private void OnAfterRendering(object sender, EventArgs e) {
			// The offset restarts at zero for every frame, so the depth shifts do not build up
			// across frames. The decal and point-sprite amounts are refilled in OnBeforeRendering.
			_renderingOffset = 0;
		}

		private void OnBeforeRendering(object sender, EventArgs e) {
			// The default range of 1 applies when the camera is not a projection camera. With a
			// positive near plane the range is far minus near; otherwise it is the far distance
			// alone.
			double minDistanceToTargetOfCamera = 1.0;

			var cameraNode = this.SceneViewerHost?.CurrentRenderWindow?.SceneViewer?.Camera;

			if (cameraNode?.View is ITransformation<Vector3, double> transformation) {
				if (cameraNode is ProjectionCameraNode projectionCameraNode) {
					if (projectionCameraNode.NearPlaneDistance > 0) {
						minDistanceToTargetOfCamera = projectionCameraNode.FarPlaneDistance - projectionCameraNode.NearPlaneDistance;
					}
					else {
						minDistanceToTargetOfCamera = projectionCameraNode.FarPlaneDistance;
					}
				}
				
				// The step scales the view-transformed unit z vector length by the depth range.
				// For example, near 0.1 and far 100.1 give a range of 100, and with a length of 1
				// the step is 1 / (500000 × 100) = 2e-8. The decal amount is then 1e-5 and the
				// point-sprite amount grows by 1e-7. If the view is not a transformation, the step
				// and these amounts stay as they were.
				var length = transformation.TransformVector(Vector3.E3).Norm;

				RenderingOffsetStep = (float)(length / (500000 * minDistanceToTargetOfCamera));
				
				_decalsRenderingOffset = RenderingOffsetStep * 500;
				
				_pointSpritesRenderingOffset += RenderingOffsetStep * 5;
			}

			// The working-plane grid is drawn only when a model is attached, the active tool is
			// not a rotator, line-on-plane or point snapping is enabled, and snapping to the
			// working plane is on. In that case the cursor's world position is passed to it every
			// frame.
			if (_projectViewModel != null && !(_projectViewModel.ActiveFactory is Rotator<Vector3>)) {
				var types = _projectViewModel.Snapper.EnabledSnapTypes;
				
				WorkingPlaneGeometryViewer.CursorPosition = SceneViewerHost.CursorPositionInWorld.ToSharpDXVector();
				WorkingPlaneGeometryViewer.RenderingEnabled = ((types & SnapPointType.LineOnWorkingPlane) > 0 || (types & SnapPointType.Point) > 0) && _projectViewModel.Snapper.Settings.SnapToWorkingPlane;
			} else {
				WorkingPlaneGeometryViewer.RenderingEnabled = false;
			}
		}

		/// <summary>
		/// Creates every scene-node viewer. The value viewers that are restricted to selected nodes
		/// take true as their last argument, and they get the IsSuitableForSelectedNode predicate
		/// in ResetSuitabilities.
		/// </summary>
		private void InitNodeViewers() {
			EvaluationPointsGroupNodeViewer = new EvaluationPointsGroupNodeViewer();
			EvaluationPointsFilledIsolinesNodeViewer = new EvaluationPointsFilledIsolinesNodeViewer();
			// No GeometryMeshProperty is set here. WireGeometryViewerPredicate checks that
			// property for null before using it.
			IlluminatedNodeViewer =  new GeometryPropertyNodeViewer<Vector3>();
			GeometryNodeViewer = new LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.GeometryNodeViewer<Vector3>();

			WorkingPlaneNodeViewer = new WorkingPlaneViewer();
			TextMeshNodeViewer = new TextMeshNodeViewer<Vector3>(TextMeshTolerance);
			TextMeshNodeViewerForSelectedNodes = new TextMeshNodeViewer<Vector3>(TextMeshTolerance, true);
			// These three property viewers are bound to the opening geometry, glass and frame mesh
			// properties, which select the meshes they draw.
			GeometryPropertyNodeViewer = new GeometryPropertyNodeViewer<Vector3> {GeometryMeshProperty = BuildingDesign.Opening.Helper.GeometryMeshProperty};
			OpeningGlassViewer = new OpeningGlassMeshViewer { GeometryMeshProperty = BuildingDesign.Opening.Helper.OpeningGlassMeshProperty };
			OpeningFrameViewer = new OpeningFrameMeshViewer { GeometryMeshProperty = BuildingDesign.Opening.Helper.OpeningFrameMeshProperty };

			GridNodeOnSurfaceFactoryViewer = new GridNodeOnSurfaceFactoryViewer(false, null);
			PolylineNodeFactoryViewer = new PolylineNodeFactoryViewer(false);
			TextMaterial<Vector3> groupLabelMaterial = Helper.CreateTextMaterial(Colors.Black, -1, RelativePositions.Center);
			EvaluationPointsGroupNamesViewer = new EvaluationPointsGroupNamesViewer(groupLabelMaterial, TextMeshTolerance, false) { FontSizeRatio = FontSizeRatio};
			EvaluationPointNormalViewer = new EvaluationPointsGroupNormalViewer();

			//value viewers for specific illuminance values
			TextMaterial<Vector3> sufficientValueMaterial = Helper.CreateSufficientValueMaterial();
			TextMaterial<Vector3> insufficientValueMaterial = Helper.CreateInsufficientValueMaterial();
			TextMaterial<Vector3> desiredValueMaterial = Helper.CreateDesiredValueMaterial();

			TextMaterial<Vector3> selectedMaterial = Helper.CreateTextMaterial(DefaultMaterials.SelectingColor, -1, RelativePositions.Center);
			// The order here is Above, Below, Good. OnApplicationSettingsChanged indexes this
			// array, so 0 takes the sufficient colour, 1 the insufficient colour and 2 the desired
			// colour.
			EvaluationPointsGroupValuesViewers = new[] {
				new EvaluationPointsGroupValuesViewer(DisplayedValues.Above, sufficientValueMaterial, TextMeshTolerance, false) { FontSizeRatio = FontSizeRatio },
				new EvaluationPointsGroupValuesViewer(DisplayedValues.Below, insufficientValueMaterial, TextMeshTolerance, false) { FontSizeRatio = FontSizeRatio },
				new EvaluationPointsGroupValuesViewer(DisplayedValues.Good, desiredValueMaterial, TextMeshTolerance, false) { FontSizeRatio = FontSizeRatio }
			};

			EvaluationPointsGroupValuesViewersForSelectedNodes = new EvaluationPointsGroupValuesViewerForSelectedNodes(selectedMaterial, TextMeshTolerance, true) { FontSizeRatio = FontSizeRatio};
			// The isoline value viewers are ordered Below, Above, Good, which differs from the
			// group value viewers above.
			IsolinesValueViewers = new[] {
				new IsolinesValueViewer(DisplayedValues.Below, insufficientValueMaterial, TextMeshTolerance, false){ FontSizeRatio = FontSizeRatio},
				new IsolinesValueViewer(DisplayedValues.Above, sufficientValueMaterial, TextMeshTolerance, false){ FontSizeRatio = FontSizeRatio},
				new IsolinesValueViewer(DisplayedValues.Good, desiredValueMaterial, TextMeshTolerance, false){ FontSizeRatio = FontSizeRatio}
			};
			IsolinesValueViewersForSelectedNodes = new[] {
				new IsolinesValueViewer(DisplayedValues.Below, insufficientValueMaterial, TextMeshTolerance, true){ FontSizeRatio = FontSizeRatio},
				new IsolinesValueViewer(DisplayedValues.Above, sufficientValueMaterial, TextMeshTolerance, true){ FontSizeRatio = FontSizeRatio},
				new IsolinesValueViewer(DisplayedValues.Good, desiredValueMaterial, TextMeshTolerance, true){ FontSizeRatio = FontSizeRatio}
			};

			TextNodeViewerOld = new TextNodeViewer<Vector3>();
		}

		private void InitGeometryViewers() {
			// Interior illuminated viewers use index 0 for opaque and 100 for transparent
			// geometry, and the exterior ones use 1 and 101. The illuminance and intensity pairs
			// share indexes and differ only in their other arguments.
			IlluminationGeometryViewer = new IlluminatedMeshViewer(LightMeshShader, GeometryRenderingIndex, 0, true);
			IlluminationGeometryViewerForTransparentGeometries = new IlluminatedMeshViewer(LightMeshShader, TransparentGeometryRenderingIndex, 0, true, true);
			
			ExteriorIlluminationGeometryViewer = new IlluminatedMeshViewer(LightMeshShader, GeometryRenderingIndex + 1, 0, true);
			ExteriorIlluminationGeometryViewerForTransparentGeometries = new IlluminatedMeshViewer(LightMeshShader, TransparentGeometryRenderingIndex + 1, 0, true, true);
			
			IlluminationIntensityGeometryViewer = new IlluminatedMeshViewer(LightMeshShader, GeometryRenderingIndex, 2);
			IlluminationIntensityGeometryViewerForTransparentGeometries = new IlluminatedMeshViewer(LightMeshShader, TransparentGeometryRenderingIndex, 2, false, true);
			
			ExteriorIlluminationIntensityGeometryViewer = new IlluminatedMeshViewer(LightMeshShader, GeometryRenderingIndex + 1, 2);
			ExteriorIlluminationIntensityGeometryViewerForTransparentGeometries = new IlluminatedMeshViewer(LightMeshShader, TransparentGeometryRenderingIndex + 1, 2, false, true);
			
			// The lit viewers sit at 0, 1 and 2, with the transparent one at 100. The unlit ones
			// sit at 50, 150 and the decal index 400, and opening glass shares 150 with the
			// transparent unlit viewer.
			ColorLightingViewer = new BDColorWithLightingGeometryViewer(FilledColorWithLightingShader, GeometryRenderingIndex, false);
			ColorLightingViewerForGeneralObjects = new BDColorWithLightingGeometryViewer(FilledColorWithLightingShader, GeometryRenderingIndex + 1, false);
			ColorLightingViewerForBuildings = new BDColorWithLightingGeometryViewer(FilledColorWithLightingShader, GeometryRenderingIndex + 2, false);
			ColorLightingViewerTransparent = new BDColorWithLightingGeometryViewer(FilledColorWithLightingShader, TransparentGeometryRenderingIndex, true);
			
			ColorWithoutLightingGeometryViewer = new BDColorWithoutLightingGeometryViewer(FilledColorWithoutLightingShader, GeometryRenderingIndex + 50, false);
			ColorWithoutLightingForNodesWithoutSemanticGeometryViewer = new BDColorWithoutLightingGeometryViewer(FilledColorWithoutLightingShader, DecalsGeometryRenderingIndex, false);
			ColorWithoutLightingGeometryWithTransparencyViewer = new BDColorWithoutLightingGeometryViewer(FilledColorWithoutLightingShader, TransparentGeometryRenderingIndex + 50, true);
			OpeningGlassGeometryViewer = new OpeningGlassGeometryViewer(FilledColorWithoutLightingShader, TransparentGeometryRenderingIndex + 50, true);
			
			// The text viewers fill indexes 51 and 401 to 404, placing labels after ordinary
			// geometry and among the decals.
			TextMeshFilledGeometryViewer = new TextMeshFilledGeometryViewer<Vector3>(FilledColorWithoutLightingShader, GeometryRenderingIndex + 51);
			TextMeshOutlineGeometryViewer = new TextMeshOutlineGeometryViewer<Vector3>(ThinLineShader, GeometryRenderingIndex + 401);
			FilledGroupTextMeshGeometryViewers = new[] {
				new FilledGroupTextMeshGeometryViewer(FilledColorWithoutLightingShader, GeometryRenderingIndex + 401, false, BillboardMode.NoBillboarding), 
				new FilledGroupTextMeshGeometryViewer(FilledColorWithoutLightingBillboardShader, GeometryRenderingIndex + 401, false, BillboardMode.ConstainedBillboarding),
				new FilledGroupTextMeshGeometryViewer(FilledColorWithoutLightingBillboardShader, GeometryRenderingIndex + 403, false, BillboardMode.BillboardingToCamera),
			};
			OutlineGroupTextMeshGeometryViewers = new[] {
				new OutlineGroupTextMeshGeometryViewer(ThinLineShader, GeometryRenderingIndex + 402, false, BillboardMode.NoBillboarding), 
				new OutlineGroupTextMeshGeometryViewer(ThinLineBillboardShader, GeometryRenderingIndex + 404, false, BillboardMode.ConstainedBillboarding),
				new OutlineGroupTextMeshGeometryViewer(ThinLineBillboardShader, GeometryRenderingIndex + 404, false, BillboardMode.BillboardingToCamera),
			};
			
			// Drawn last at int.MaxValue with the depth test off, so its wires are never hidden by
			// other geometry.
			WireGeometryWithoutDepthTestViewer = new WireGeometryViewer(ThickLineShader, int.MaxValue) {
				EnableDepthTest = false,
				DashLengthRatio = DashLengthRatio
			};
			
			// WireGeometryViewer and SimpleWireGeometryViewer share index 200 and dash ratio 100.
			// Only the first is put into the buffers or given an offset handler by this class.
			WireGeometryViewer = new WireGeometryViewer(ThickLineShader, GeometryRenderingIndex + 200) {
				DashLengthRatio = DashLengthRatio
			};
			SimpleWireGeometryViewer = new WireGeometryViewer(ThickLineShader, GeometryRenderingIndex + 200) {
				DashLengthRatio = DashLengthRatio
			};
			
			WorkingPlaneGeometryViewer = new WorkingPlaneGeometryViewer(WorkingPlaneThickLineShader, TransparentWireGeometryRenderingIndex, true);
			
			PointSpriteViewer = new PointSpriteGeometryViewer<Vector3>(PointSpriteShader, int.MaxValue);
			// The point size comes from the application settings. The selected-points viewer uses
			// twice that size and index 501, so it draws just after the ordinary points at 500.
			var pointSize = ApplicationSettings.Instance.GetValue<double>(BuildingDesign.Helper.PointSizeProperty);
			var pointStyle = new PointMaterial<Vector3>(pointSize, 1, new ColorBrush(Colors.Gray));
			EvaluationPointGroupGeometryViewer = new EvaluationPointsGroupGeometryViewer(PointSpriteShader, PointSpriteRenderingIndex, pointStyle);
			pointStyle = new PointMaterial<Vector3>(pointSize * 2, 2, new ColorBrush(DefaultMaterials.SelectingColor));
			SelectedEvaluationPointsGroupGeometryViewer = new SelectedEvaluationPointsGroupGeometryViewer(PointSpriteShader, PointSpriteRenderingIndex + 1, pointStyle);
			
			EvaluationPointsFilledIsolinesViewer = new EvaluationPointsFilledIsolinesViewer(FilledIsolinesShader, TransparentGeometryRenderingIndex);

			BelowIsolinesGeometryViewer = new EvaluationPointsIsolinesViewer(DisplayedValues.Below);
			DesiredIsolinesGeometryViewer = new EvaluationPointsIsolinesViewer(DisplayedValues.Good);
			AboveIsolinesGeometryViewer = new EvaluationPointsIsolinesViewer(DisplayedValues.Above);
			
			TextSpriteViewer = new TextSpriteViewer<Vector3>(PointSpriteShader, PointSpriteRenderingIndex + 1);
			
			PositionViewer = new RoomPositionNodeViewer(TextMeshTolerance, false);
			
			// This must come last, because it subscribes handlers on viewers created above.
			RegisterRenderingEvents(true);
		}

		/// <summary>
		/// Each viewer is tied to one of four offset handlers: plain step, decals, point sprites or
		/// manipulation points. The add and remove branches must list the same viewers with the
		/// same handlers, or Dispose leaves handlers attached.
		/// </summary>
		private void RegisterRenderingEvents(bool register) {
			if (register) {
				WireGeometryViewer.Rendering += IncreaseRenderingOffset;
				WorkingPlaneGeometryViewer.Rendering += IncreaseRenderingOffset;
				IlluminationGeometryViewer.Rendering += IncreaseRenderingOffset;
				ExteriorIlluminationGeometryViewer.Rendering += IncreaseRenderingOffset;
				IlluminationIntensityGeometryViewer.Rendering += IncreaseRenderingOffset;
				ExteriorIlluminationIntensityGeometryViewer.Rendering += IncreaseRenderingOffset;
				IlluminationGeometryViewerForTransparentGeometries.Rendering += IncreaseRenderingOffset;
				ExteriorIlluminationGeometryViewerForTransparentGeometries.Rendering += IncreaseRenderingOffset;
				IlluminationIntensityGeometryViewerForTransparentGeometries.Rendering += IncreaseRenderingOffset;
				ExteriorIlluminationIntensityGeometryViewerForTransparentGeometries.Rendering += IncreaseRenderingOffset;
				TextSpriteViewer.Rendering += IncreaseRenderingOffset;
				ColorLightingViewerForGeneralObjects.Rendering += IncreaseRenderingOffset;
				ColorLightingViewerForBuildings.Rendering += IncreaseRenderingOffset;
				ColorLightingViewerTransparent.Rendering += IncreaseRenderingOffset;
				ColorWithoutLightingGeometryViewer.Rendering += IncreaseRenderingOffset;
				OpeningGlassGeometryViewer.Rendering += IncreaseRenderingOffset;
				ColorWithoutLightingGeometryWithTransparencyViewer.Rendering += IncreaseRenderingOffset;
				TextMeshOutlineGeometryViewer.Rendering += IncreaseRenderingOffset;
				EvaluationPointGroupGeometryViewer.Rendering += IncreaseRenderingOffsetForPointSprites;
				SelectedEvaluationPointsGroupGeometryViewer.Rendering += IncreaseRenderingOffsetForPointSprites;
				PointSpriteViewer.Rendering += IncreaseRenderingOffsetForManipulationPoints;
				ColorWithoutLightingForNodesWithoutSemanticGeometryViewer.Rendering += IncreaseRenderingOffsetForDecals;
				TextMeshFilledGeometryViewer.Rendering += IncreaseRenderingOffsetForDecals;
				foreach (OutlineGroupTextMeshGeometryViewer geometryViewer in OutlineGroupTextMeshGeometryViewers) {
					geometryViewer.Rendering += IncreaseRenderingOffset;
				}

				foreach (FilledGroupTextMeshGeometryViewer geometryViewer in FilledGroupTextMeshGeometryViewers) {
					geometryViewer.Rendering += IncreaseRenderingOffsetForDecals;
				}
			} else {
				WireGeometryViewer.Rendering -= IncreaseRenderingOffset;
				WorkingPlaneGeometryViewer.Rendering -= IncreaseRenderingOffset;
				IlluminationGeometryViewer.Rendering -= IncreaseRenderingOffset;
				ExteriorIlluminationGeometryViewer.Rendering -= IncreaseRenderingOffset;
				IlluminationIntensityGeometryViewer.Rendering -= IncreaseRenderingOffset;
				ExteriorIlluminationIntensityGeometryViewer.Rendering -= IncreaseRenderingOffset;
				IlluminationGeometryViewerForTransparentGeometries.Rendering -= IncreaseRenderingOffset;
				ExteriorIlluminationGeometryViewerForTransparentGeometries.Rendering -= IncreaseRenderingOffset;
				IlluminationIntensityGeometryViewerForTransparentGeometries.Rendering -= IncreaseRenderingOffset;
				ExteriorIlluminationIntensityGeometryViewerForTransparentGeometries.Rendering -= IncreaseRenderingOffset;
				TextSpriteViewer.Rendering -= IncreaseRenderingOffset;
				ColorLightingViewerForGeneralObjects.Rendering -= IncreaseRenderingOffset;
				ColorLightingViewerForBuildings.Rendering -= IncreaseRenderingOffset;
				ColorLightingViewerTransparent.Rendering -= IncreaseRenderingOffset;
				ColorWithoutLightingGeometryViewer.Rendering -= IncreaseRenderingOffset;
				OpeningGlassGeometryViewer.Rendering -= IncreaseRenderingOffset;
				ColorWithoutLightingGeometryWithTransparencyViewer.Rendering -= IncreaseRenderingOffset;
				TextMeshOutlineGeometryViewer.Rendering -= IncreaseRenderingOffset;
				EvaluationPointGroupGeometryViewer.Rendering -= IncreaseRenderingOffsetForPointSprites;
				SelectedEvaluationPointsGroupGeometryViewer.Rendering -= IncreaseRenderingOffsetForPointSprites;
				PointSpriteViewer.Rendering -= IncreaseRenderingOffsetForManipulationPoints;
				ColorWithoutLightingForNodesWithoutSemanticGeometryViewer.Rendering -= IncreaseRenderingOffsetForDecals;
				TextMeshFilledGeometryViewer.Rendering -= IncreaseRenderingOffsetForDecals;
				foreach (OutlineGroupTextMeshGeometryViewer geometryViewer in OutlineGroupTextMeshGeometryViewers) {
					geometryViewer.Rendering -= IncreaseRenderingOffset;
				}

				foreach (FilledGroupTextMeshGeometryViewer geometryViewer in FilledGroupTextMeshGeometryViewers) {
					geometryViewer.Rendering -= IncreaseRenderingOffsetForDecals;
				}
			}
		}

		/// <summary>
		/// Increases the rendering offset.
		/// </summary>
		/// <param name="effect">    The effect. </param>
		/// <param name="sceneViewer"> The rendering object. </param>
		/// <param name="beforeRendering">true if this object is before rendering.</param>
		public void IncreaseRenderingOffset(SharpDX.Direct3D9.Effect effect, LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.SceneViewer<Vector3> sceneViewer, bool beforeRendering) {
			// Before a draw the offset grows by one step and the viewport depth range is shifted
			// by the running total; after the draw the saved viewport is restored. For example,
			// the third plain viewer in a frame draws with 3 × step. Only one viewport is saved,
			// so each before call must be followed by its after call before the next one.
			if (beforeRendering) {
				_renderingOffset += RenderingOffsetStep;
			}

			SetTmpViewport((sceneViewer.RenderWindowHost as SharpDXControl).Device, beforeRendering, _renderingOffset, ref _tmpViewport);
		}

		/// <summary>
		/// Increases the rendering offset if the given height is too low for the wire geometry viewer to display properly.
		/// </summary>
		/// <param name="effect">    The effect. </param>
		/// <param name="sceneViewer"> The rendering object. </param>
		/// <param name="beforeRendering">true if this object is before rendering.</param>
		private void IncreaseRenderingOffsetForDecals(SharpDX.Direct3D9.Effect effect, LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.SceneViewer<Vector3> sceneViewer, bool beforeRendering) {
			// The pending decal amount is added only by the first decal draw in a frame and then
			// zeroed. Using the values from OnBeforeRendering, that first draw jumps by 1e-5 and
			// later decal draws add nothing.
			if (beforeRendering) {
				_renderingOffset += _decalsRenderingOffset;
				_decalsRenderingOffset = 0;
			}

			SetTmpViewport((sceneViewer.RenderWindowHost as SharpDXControl).Device, beforeRendering, _renderingOffset, ref _tmpViewport);
		}

		private void IncreaseRenderingOffsetForPointSprites(SharpDX.Direct3D9.Effect effect, LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.SceneViewer<Vector3> sceneViewer, bool beforeRendering) {
			// The amount accumulated over one or more frames is added once and cleared, in the
			// same way as the decal offset.
			if (beforeRendering) {
				_renderingOffset += _pointSpritesRenderingOffset;
				_pointSpritesRenderingOffset = 0;
			}
			
			SetTmpViewport((sceneViewer.RenderWindowHost as SharpDXControl).Device, beforeRendering, _renderingOffset, ref _tmpViewport);
		}
		
		/// <summary>
		/// Increases the rendering offset so that manipulation points will be displayed.
		/// </summary>
		/// <param name="effect">    The effect. </param>
		/// <param name="sceneViewer"> The rendering object. </param>
		/// <param name="beforeRendering">true if this object is before rendering.</param>
		private void IncreaseRenderingOffsetForManipulationPoints(SharpDX.Direct3D9.Effect effect, LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.SceneViewer<Vector3> sceneViewer, bool beforeRendering) {
			if (beforeRendering) {
				// Adds 100000 steps on every draw without clearing anything. With a step of 2e-8
				// this is 2e-3, which puts manipulation points well in front of the other
				// geometry.
				_renderingOffset += RenderingOffsetStep * 100000f;
			}

			SetTmpViewport((sceneViewer.RenderWindowHost as SharpDXControl).Device, beforeRendering, _renderingOffset, ref _tmpViewport);
		}

		public static void FillAvailableModeItems() {
			// Fills the static lists that Activator.FillProperties filters against, so this must
			// run before any instance is deserialized. Illumination ids are not added here.
			AddDefaultViewModeItems(AvailableViewModeItems);
			AddViewPositionsItem(AvailableAdditionalViewModeItems);
			AddCoordinatesOriginItem(AvailableAdditionalViewModeItems);
		}

		/// <summary>
		/// Adds each illumination item only if no item in the list already has its id, and returns
		/// true if at least one was added. For example, a list that already holds ViewIllumination
		/// receives only ViewIntensity. Each item's OnEnabled runs wire setup, then filled setup,
		/// then its own viewers.
		/// </summary>
		public static bool AddIlluminationViewItems(INotifyChangeList<ViewModeItem<Vector3>> viewModeItems) {
			bool result = false;

			if (!viewModeItems.Any(i => i.Id == IlluminationItemId)) {
				ViewModeItem<Vector3> item = new ViewModeItem<Vector3>(IlluminationItemId, BuildingDesign.Properties.Resources.DisplayIllumination);
				item.OnEnabled.Add(AddViewWireGeometry);
				item.OnEnabled.Add(AddViewFilledGeometry);
				item.OnEnabled.Add(AddViewIllumination);
				viewModeItems.Add(item);
				result = true;
			}

			if (!viewModeItems.Any(i => i.Id == IntensityItemId)) {
				ViewModeItem<Vector3> item = new ViewModeItem<Vector3>(IntensityItemId, BuildingDesign.Properties.Resources.DisplayIntensity);
				item.OnEnabled.Add(AddViewWireGeometry);
				item.OnEnabled.Add(AddViewFilledGeometry);
				item.OnEnabled.Add(AddViewIntensity);
				viewModeItems.Add(item);
				result = true;
			}

			return result;
		}

		public static void SetTmpViewport(
			SharpDX.Direct3D9.Device device,
			bool setData,
			float bias,
			ref SharpDX.Mathematics.Interop.RawViewport tmpViewPort
		) {
			// On the before call the current viewport is saved, and both depth ends are lowered by
			// bias. For example, 0..1 with a bias of 0.001 becomes -0.001..0.999, which moves the
			// draw toward the near plane so it passes a less-or-equal depth test against coplanar
			// geometry drawn earlier. The after call restores the saved viewport.
			if (setData) {
				tmpViewPort = device.Viewport;
				float minZ = tmpViewPort.MinDepth - bias;
				float maxZ = tmpViewPort.MaxDepth - bias;

				device.Viewport = new SharpDX.Mathematics.Interop.RawViewport() {
					X = tmpViewPort.X,
					Y = tmpViewPort.Y,
					Width = tmpViewPort.Width,
					Height = tmpViewPort.Height,
					MinDepth = minZ,
					MaxDepth = maxZ
				};
			} else {
				device.Viewport = tmpViewPort;
			}
		}
		#region Events
		/// <summary>
		/// Updates the viewers after the application settings have changed.
		/// </summary>
		public void OnApplicationSettingsChanged() {
			// Does nothing until a model is attached. A recalculation is requested only when an
			// active plugin has one of the three listed ids.
			if (ProjectViewModel == null) {
				return;
			}
			
			var project = ProjectViewModel.Model;
			if (project != null) {
				if (project.ActivePlugins().Any(p => p.Id == "Velnora" || p.Id == "Wdls" || p.Id == "EN17037")) {
					ProjectViewModel.LightCalculator.UpdateViewModeIlluminationValues(false);
				}
			}
			
			// Point size, font size and line thickness are read again. The new line thickness
			// feeds SelectingMaterial, CreateCurveMaterial and the default material's wire below.
			var pointSize = ApplicationSettings.Instance.GetValue<double>(BuildingDesign.Helper.PointSizeProperty);
			var fontSize = ApplicationSettings.Instance.GetValue<double>(BuildingDesign.Helper.FontSizeProperty);
			_lineThickness = ApplicationSettings.Instance.GetValue<double>(BuildingDesign.Helper.LinesThicknessProperty);

			foreach (EvaluationPointsGroupValuesViewer viewer in EvaluationPointsGroupValuesViewers) {
				viewer.TextMaterial = viewer.TextMaterial.CloneWithChange(fontSize);
			}

			EvaluationPointsGroupValuesViewersForSelectedNodes.TextMaterial =
				EvaluationPointsGroupValuesViewersForSelectedNodes.TextMaterial.CloneWithChange(fontSize);

			// The colours are assigned by array position, which relies on the Above, Below, Good
			// order set in InitNodeViewers.
			EvaluationPointsGroupValuesViewers[0].TextMaterial =
				EvaluationPointsGroupValuesViewers[0].TextMaterial.CloneWithChange(ApplicationSettings.Instance
					.GetValue<IColor>(BuildingDesign.Helper.SufficientValueColorProperty));
			EvaluationPointsGroupValuesViewers[1].TextMaterial =
				EvaluationPointsGroupValuesViewers[0].TextMaterial.CloneWithChange(ApplicationSettings.Instance
					.GetValue<IColor>(BuildingDesign.Helper.InsufficientValueProperty));
			EvaluationPointsGroupValuesViewers[2].TextMaterial =
				EvaluationPointsGroupValuesViewers[0].TextMaterial.CloneWithChange(ApplicationSettings.Instance
					.GetValue<IColor>(BuildingDesign.Helper.DesiredValueColorProperty));

			foreach (IsolinesValueViewer isolinesValueViewer in IsolinesValueViewers) {
				isolinesValueViewer.TextMaterial = isolinesValueViewer.TextMaterial.CloneWithChange(fontSize);
			}

			foreach (IsolinesValueViewer isolinesValueViewer in IsolinesValueViewersForSelectedNodes) {
				isolinesValueViewer.TextMaterial = isolinesValueViewer.TextMaterial.CloneWithChange(fontSize);
			}
			
			foreach (EvaluationPointsGroupValuesViewer valuesViewer in EvaluationPointsGroupValuesViewers) {
				valuesViewer.TextMaterial = valuesViewer.TextMaterial.CloneWithChange(fontSize);
			}

			EvaluationPointsGroupNamesViewer.TextMaterial = EvaluationPointsGroupNamesViewer.TextMaterial.CloneWithChange(fontSize);


			// The wire thickness is updated only when the default material is a surface material
			// that has a wire.
			SurfaceMaterial<Vector3> defaultMaterial = DefaultMaterial as SurfaceMaterial<Vector3>;
			if (defaultMaterial?.Wire != null) {
				DefaultMaterial = defaultMaterial.CloneWithChange(defaultMaterial.Wire.CloneWithChange(_lineThickness));
			}

			// Selected points keep twice the normal size, as in InitGeometryViewers.
			EvaluationPointGroupGeometryViewer.PointMaterial = EvaluationPointGroupGeometryViewer.PointMaterial.CloneWithChange(pointSize);
			SelectedEvaluationPointsGroupGeometryViewer.PointMaterial = SelectedEvaluationPointsGroupGeometryViewer.PointMaterial.CloneWithChange(pointSize * 2);


			BelowIsolinesGeometryViewer.UpdateFromSettings();
			DesiredIsolinesGeometryViewer.UpdateFromSettings();
			AboveIsolinesGeometryViewer.UpdateFromSettings();

			GridNodeOnSurfaceFactoryViewer.UpdateFromSettings();

			EvaluationPointsFilledIsolinesViewer.UpdateFromSettings();

			// Only the current render window's viewer is rebuilt, so the new materials appear
			// without waiting for a scene change.
			var sceneViewer = SceneViewerHost?.CurrentRenderWindow?.SceneViewer;
			if (sceneViewer != null) {
				sceneViewer.ForceCompleteViewRecreation();
			}
		}

		/// <summary>
		/// Called after a sub object was changed and recreates the view mode if a view mode item was enabled, disabled or replaced.
		/// </summary>
		/// <param name="sender">The changed object.</param>
		/// <param name="e">The event arguments.</param>
		/// <param name="data">The registered data.</param>
		protected override void OnSubChanged(object sender, EventArgs e, object data) {
			// The base handling runs first. Rebuilds are skipped while no model is attached, which
			// also covers the time during deserialization.
			base.OnSubChanged(sender, e, data);
			if (ProjectViewModel == null) {
				return;
			}

			// Only toggles of IsEnabled or replacements through the indexer, on one of the three
			// item lists, cause a full ReCreateViewMode. Other property names do not.
			if (sender == (object) ViewModeItems || sender == (object) AdditionalViewModeItems || sender == (object) HiddenViewModeItems) {
				string propertyName = LorsaRa.Common.Events.Helper.PropertyName(LorsaRa.Common.Events.Helper.LastSubArguments(e));
				if (propertyName == "IsEnabled" || propertyName == "Item[Int32]") {
					ReCreateViewMode();
				}
			}
		}

		/// <summary>
		/// Creates a copy of this view mode with its own view mode items and viewers.
		/// </summary>
		/// <param name="context">The clone context.</param>
		/// <returns>The copy.</returns>
		protected override object DoClone(object context) {
			// The item lists are cloned, so the copy and the original can enable items
			// independently. Each cloned list is registered on the copy.
			ViewMode3D clone = base.DoClone(context) as ViewMode3D;
			clone.ViewModeItems = ViewModeItems.Clone() as NotifyChangeList<ViewModeItem<Vector3>>;
			clone.AdditionalViewModeItems = AdditionalViewModeItems.Clone() as NotifyChangeList<ViewModeItem<Vector3>>;
			clone.HiddenViewModeItems = HiddenViewModeItems.Clone() as NotifyChangeList<ViewModeItem<Vector3>>;

			clone.RegisterSubChanged(true, clone.ViewModeItems, "ViewModeItems");
			clone.RegisterSubChanged(true, clone.AdditionalViewModeItems, "AdditionalViewModeItems");
			clone.RegisterSubChanged(true, clone.HiddenViewModeItems, "HiddenViewModeItems");

			// DoInit gives the clone its own viewers and buffers. The illuminance limits are
			// copied afterwards because their setters write into those new viewers.
			clone.DoInit();

			clone.MinIllumination = MinIllumination;
			clone.MaxIllumination = MaxIllumination;
			clone.ExteriorMinIllumination = ExteriorMinIllumination;
			clone.ExteriorMaxIllumination = ExteriorMaxIllumination;

			// Pushes the clone's luminance-label flag into its new illuminated viewers.
			clone.SetShowLuminanceValuesToViewers();
			return clone;
		}

		/// <summary>
		/// Resets the suitabilities of all viewers.
		/// </summary>
		protected virtual void ResetSuitabilities() {
			// Returns the viewer predicates to the base state that ReCreateViewMode builds on.
			// Assigning null clears any predicate an earlier rebuild installed.
			TextMeshFilledGeometryViewer.IsSuitable = null;
			TextMeshOutlineGeometryViewer.IsSuitable = null;
			foreach (FilledGroupTextMeshGeometryViewer geometryViewer in FilledGroupTextMeshGeometryViewers) {
				geometryViewer.IsSuitable = null;
			}
			foreach (OutlineGroupTextMeshGeometryViewer outlineGroupTextViewer in OutlineGroupTextMeshGeometryViewers) {
				outlineGroupTextViewer.IsSuitable = null;
			}

			// Lit viewers split non-illuminated views by semantic: "Object" goes to the
			// general-objects viewer and "BuildingGeometry" to the buildings viewer, both only
			// while the fill is visible. A hidden semantic never passes any of the four.
			ColorLightingViewerForGeneralObjects.IsSuitable = sceneNodeView => {
				if (IsIlluminatedMeshPropertyView(sceneNodeView)) {
					return false;
				}

				string semantic = Helper.Semantic(sceneNodeView.SceneNode);
				
				if (semantic != "Object") {
					return false;
				}
				
				if (_hiddenSemantics.Contains(semantic)) {
					return false;
				}
				
				return IsFillVisibleUsingProjectViewModel(sceneNodeView);
			};
			
			ColorLightingViewerForBuildings.IsSuitable = sceneNodeView => {
				if (IsIlluminatedMeshPropertyView(sceneNodeView)) {
					return false;
				}
				
				string semantic = Helper.Semantic(sceneNodeView.SceneNode);
				if (semantic != "BuildingGeometry") {
					return false;
				}
				
				if (_hiddenSemantics.Contains(semantic)) {
					return false;
				}

				return IsFillVisibleUsingProjectViewModel(sceneNodeView);
			};
			
			// Takes every remaining semantic, including null. It does not check fill visibility.
			ColorLightingViewer.IsSuitable = (sceneNodeView => {
				if (IsIlluminatedMeshPropertyView(sceneNodeView)) {
					return false;
				}

				string semantic = Helper.Semantic(sceneNodeView.SceneNode);
				if (_hiddenSemantics.Contains(semantic)) {
					return false;
				}
				
				return semantic != "Object" && semantic != "BuildingGeometry";
			});
			
			// The transparent viewer takes any non-hidden semantic with a visible fill, so its set
			// overlaps the other three.
			ColorLightingViewerTransparent.IsSuitable = sceneNodeView => {
				if (IsIlluminatedMeshPropertyView(sceneNodeView)) {
					return false;
				}

				string semantic = Helper.Semantic(sceneNodeView.SceneNode);
				
				if (_hiddenSemantics.Contains(semantic)) {
					return false;
				}
				
				return IsFillVisibleUsingProjectViewModel(sceneNodeView);
			};
			
			EvaluationPointsFilledIsolinesNodeViewer.IsSuitable = null;
			GeometryNodeViewer.IsSuitable = null;
			GeometryPropertyNodeViewer.IsSuitable = null;
			foreach (IsolinesValueViewer isolinesValueViewer in IsolinesValueViewers) {
				isolinesValueViewer.IsSuitable = null;
			}
			foreach (IsolinesValueViewer isolinesValueViewer in IsolinesValueViewersForSelectedNodes) {
				// The selected-node value viewers and text viewer are restricted to the host's
				// current selection.
				isolinesValueViewer.IsSuitable = IsSuitableForSelectedNode;
			}
			foreach (EvaluationPointsGroupValuesViewer viewer in EvaluationPointsGroupValuesViewers) {
				viewer.IsSuitable = null;
			}
			TextMeshNodeViewerForSelectedNodes.IsSuitable = IsSuitableForSelectedNode;
			ColorWithoutLightingGeometryViewer.IsSuitable = null;
			ColorWithoutLightingForNodesWithoutSemanticGeometryViewer.IsSuitable = null;
			ColorWithoutLightingGeometryWithTransparencyViewer.IsSuitable = null;
			OpeningGlassGeometryViewer.IsSuitable = null;
			
			// The interior viewers use the room test, while the exterior viewers use the
			// outside-room test, which also requires a visible fill.
			IlluminationGeometryViewer.IsSuitable = IsSuitableIlluminatedForIlluminatedGeometryViewerInRoom;
			IlluminationGeometryViewerForTransparentGeometries.IsSuitable = IsSuitableIlluminatedForIlluminatedGeometryViewerInRoom;
			
			ExteriorIlluminationGeometryViewer.IsSuitable = IsSuitableIlluminatedForIlluminatedGeometryViewerInArea;
			ExteriorIlluminationGeometryViewerForTransparentGeometries.IsSuitable = IsSuitableIlluminatedForIlluminatedGeometryViewerInArea;
			
			IlluminationIntensityGeometryViewer.IsSuitable = IsSuitableIlluminatedForIlluminatedGeometryViewerInRoom;
			IlluminationIntensityGeometryViewerForTransparentGeometries.IsSuitable = IsSuitableIlluminatedForIlluminatedGeometryViewerInRoom;
			
			ExteriorIlluminationIntensityGeometryViewer.IsSuitable = IsSuitableIlluminatedForIlluminatedGeometryViewerInArea;
			ExteriorIlluminationIntensityGeometryViewerForTransparentGeometries.IsSuitable = IsSuitableIlluminatedForIlluminatedGeometryViewerInArea;
			
			// Working-plane views never get wires. A node with a hidden semantic is wired only
			// when its view is selected and the scene manager also lists the node as selected.
			WireGeometryViewer.IsSuitable = view => {
				if (view is WorkingPlaneViewer.View) {
					return false;
				}

				var semantic = Helper.Semantic(view.SceneNode);
				if (!_hiddenSemantics.Contains(semantic)) {
					return true;
				}
				
				return view.IsSelected && view.SceneViewer.SceneManager.SelectedNodes.Contains(view.SceneNode);
			};
			EvaluationPointsFilledIsolinesViewer.IsSuitable = null;
			BelowIsolinesGeometryViewer.IsSuitable = null;
			DesiredIsolinesGeometryViewer.IsSuitable = null;
			AboveIsolinesGeometryViewer.IsSuitable = null;
			// The predicate was set to null above, so this leaves GeometryNodeViewer with a single
			// condition: skip nodes whose geometry is a working-plane Plane.
			GeometryNodeViewer.IsSuitable = Helper.AppendAnd(GeometryNodeViewer.IsSuitable, n => {
				if (((n as IGeometryNode<Vector3>)?.Geometry as LorsaRa.Modelling.WorkingPlane.D3.Plane) != null) {
					return false;
				}

				return true;
			});
		}

		/// <summary>
		/// Called after a property was changed.
		/// </summary>
		/// <param name="propertyName">The name of the changed property.</param>
		/// <param name="newValue">The new value.</param>
		/// <param name="oldValue">The old value.</param>
		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null) {
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);
			// A change to ShowLuminanceValues only refreshes the eight viewers.
			if (propertyName == nameof(ShowLuminanceValues)) {
				SetShowLuminanceValuesToViewers();
				return;
			}

			// Any margin change asks the ProjectViewModel to recompute the minimum and maximum
			// illuminance on its next render.
			if (propertyName == nameof(LowerMargin) || propertyName == nameof(UpperMargin) || propertyName == nameof(LowerMarginExterior) || propertyName == nameof(UpperMarginExterior)) {
				ProjectViewModel.EnqueMinMaxIlluminationUpdateOnNextRender();
				return;
			}
		}

		private void SetShowLuminanceValuesToViewers() {
			// The same flag goes to all eight viewers: interior and exterior, illuminance and
			// intensity, opaque and transparent.
			IlluminationIntensityGeometryViewer.ShowLuminanceValues = ShowLuminanceValues;
			IlluminationIntensityGeometryViewerForTransparentGeometries.ShowLuminanceValues = ShowLuminanceValues;
			ExteriorIlluminationIntensityGeometryViewer.ShowLuminanceValues = ShowLuminanceValues;
			ExteriorIlluminationIntensityGeometryViewerForTransparentGeometries.ShowLuminanceValues = ShowLuminanceValues;
			IlluminationGeometryViewer.ShowLuminanceValues = ShowLuminanceValues;
			IlluminationGeometryViewerForTransparentGeometries.ShowLuminanceValues = ShowLuminanceValues;
			ExteriorIlluminationGeometryViewer.ShowLuminanceValues = ShowLuminanceValues;
			ExteriorIlluminationGeometryViewerForTransparentGeometries.ShowLuminanceValues = ShowLuminanceValues;
		}
		#endregion Events

		private void DoInit() {
			// Line thickness is read before any viewer is created. Geometry viewers must exist
			// before AddDefaultViewers buffers them. The predicates that read _hiddenSemantics run
			// only later, so creating that set last is enough. Predicates stay as the viewers were
			// built until ResetSuitabilities runs.
			_lineThickness = ApplicationSettings.Instance.GetValue<double>(BuildingDesign.Helper.LinesThicknessProperty);
			
			InitNodeViewers();
			InitGeometryViewers();

			AddDefaultViewers();
			
			// Nodes with these semantics are kept out of the colour viewers, and they get wires
			// only while selected.
			_hiddenSemantics = new HashSet<string>();
			_hiddenSemantics.Add("RoomCutout");
			_hiddenSemantics.Add("RoomObject");
			_hiddenSemantics.Add("RemovedPart");
			_hiddenSemantics.Add("AddedPart");
		}
		
		/// <summary>
		/// Gets a predicate for <see cref="WireGeometryViewer"/> with or without illumination.
		/// </summary>
		/// <param name="sceneNodeView">The scene node view.</param>
		/// <returns>A predicate for <see cref="WireGeometryViewer"/>.</returns>
		private bool WireGeometryViewerPredicate(ISceneNodeView<Vector3> sceneNodeView) {
			// Selected views always keep their wires, and so do highlighted views while
			// highlighting is enabled.
			if (sceneNodeView.IsSelected || (EnableHighlighting && sceneNodeView.IsHighlighted)) {
				return true;
			}

			// A node that carries the illuminated mesh property and has a visible fill loses its
			// wire. Every other node keeps it.
			if (IlluminatedNodeViewer.GeometryMeshProperty != null && sceneNodeView.SceneNode.DP.Contains(IlluminatedNodeViewer.GeometryMeshProperty) && IsFillVisibleUsingProjectViewModel(sceneNodeView)) {
				return false;
			}
			
			return true;
		}

		/// <summary>
		/// Adds a the default viewers to the viewer buffers.
		/// </summary>
		protected virtual void AddDefaultViewers() {
			// Overridable so a derived mode can add its own always-present viewers.
			// ReCreateViewMode and DoInit both call it, and the sets ignore repeats.
			SceneNodeViewersBuffer.Add(EvaluationPointsFilledIsolinesNodeViewer);
			SceneNodeViewersBuffer.Add(EvaluationPointsGroupNodeViewer);
			SceneNodeViewersBuffer.Add(BelowIsolinesGeometryViewer);
			SceneNodeViewersBuffer.Add(DesiredIsolinesGeometryViewer);
			SceneNodeViewersBuffer.Add(AboveIsolinesGeometryViewer);
			
			SceneNodeViewersBuffer.Add(GeometryNodeViewer);
			SceneNodeViewersBuffer.Add(GeometryPropertyNodeViewer);
			SceneNodeViewersBuffer.Add(OpeningGlassViewer);
			SceneNodeViewersBuffer.Add(OpeningFrameViewer);

			SceneNodeViewersBuffer.Add(TextMeshNodeViewer);
			SceneNodeViewersBuffer.Add(TextMeshNodeViewerForSelectedNodes);
			SceneNodeViewersBuffer.Add(GridNodeOnSurfaceFactoryViewer);
			SceneNodeViewersBuffer.Add(PolylineNodeFactoryViewer);
			SceneNodeViewersBuffer.Add(WorkingPlaneNodeViewer);
			SceneNodeViewersBuffer.Add(EvaluationPointsGroupValuesViewers);
			SceneNodeViewersBuffer.Add(EvaluationPointsGroupValuesViewersForSelectedNodes);
			SceneNodeViewersBuffer.Add(EvaluationPointsGroupNamesViewer);

			SceneNodeViewersBuffer.Add(IsolinesValueViewers);
			SceneNodeViewersBuffer.Add(IsolinesValueViewersForSelectedNodes);
			
			GeometryViewersBuffer.Add(EvaluationPointsFilledIsolinesViewer);
			GeometryViewersBuffer.Add(EvaluationPointGroupGeometryViewer);
			GeometryViewersBuffer.Add(SelectedEvaluationPointsGroupGeometryViewer);
			GeometryViewersBuffer.Add(WireGeometryViewer);
			GeometryViewersBuffer.Add(WireGeometryWithoutDepthTestViewer);
			GeometryViewersBuffer.Add(PointSpriteViewer);
			GeometryViewersBuffer.Add(WorkingPlaneGeometryViewer);
		}
	}
}

using System;
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Products;
using LorsaRa.Products.Electrical;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;

namespace BuildingDesign.Velnora.UGRTable
{
	/// <summary>
	/// The size of a room of the table: X across the view, Y along it, in multiples of the height
	/// H of the luminaires above the eye.
	/// </summary>
	public readonly record struct Arrangement(int X, int Y);

	/// <summary>
	/// The reflectances of the ceiling and of the walls; the reference plane reflects 0.2.
	/// </summary>
	public readonly record struct Reflectances(double Ceiling, double Walls);

	/// <summary>
	/// The way the observer looks at the luminaires: across their length or along it.
	/// </summary>
	public enum ViewType
	{
		Crosswise,
		Endwise
	}

	/// <summary>
	/// Whether the table is for a luminaire of 1000 lm or corrected for its real flux.
	/// </summary>
	public enum TableDataType
	{
		Uncorrected,
		Corrected
	}

	public readonly record struct Key(Arrangement Arrangement, Reflectances Reflectances, ViewType ViewType);

	/// <summary>
	/// Makes the UGR table of a luminaire.
	/// </summary>
	public interface IUGRTableFactory
	{
		Dictionary<Key, double> Create(Luminaire luminaire, IPositionIndexProvider positionIndexProvider, double spacingToHeightRatio, TableDataType tableDataType);
	}

	/// <summary>
	/// The tabular UGR of CIE 190: for each room of the table the luminaires fill the ceiling in a
	/// square array of spacing S = SHR·H, H = 2 m above the eye; the observer sits in the middle of a
	/// wall and looks across the room. The direct luminance comes from the intensities and the
	/// luminous area, the background from the flux that the room surfaces reflect.
	/// </summary>
	public class UGRTableFactory : IUGRTableFactory
	{
		private const double H = 2.0;
		private const double FloorReflectance = 0.2;

		public static readonly Arrangement[] Arrangements =
		{
			new(2, 2), new(2, 3), new(2, 4), new(2, 6), new(2, 8), new(2, 12),
			new(4, 2), new(4, 3), new(4, 4), new(4, 6), new(4, 8), new(4, 12),
			new(8, 4), new(8, 6), new(8, 8), new(8, 12),
			new(12, 4), new(12, 6), new(12, 8)
		};

		public static Reflectances[] GenerateRoomSurfaceReflectances() => new Reflectances[]
		{
			new(0.7, 0.5), new(0.7, 0.3), new(0.5, 0.5), new(0.5, 0.3), new(0.3, 0.3)
		};

		public Dictionary<Key, double> Create(Luminaire luminaire, IPositionIndexProvider positionIndexProvider, double spacingToHeightRatio, TableDataType tableDataType)
		{
			var table = new Dictionary<Key, double>();
			var characteristic = luminaire?.LuminousCharacteristic;
			if (characteristic == null || spacingToHeightRatio <= 0)
				return table;
			var fluxes = new ZonalFluxes(characteristic, luminaire.Ratio);
			double flux = tableDataType == TableDataType.Corrected && luminaire.TotalFlux > 0 ? luminaire.TotalFlux : 1000;
			foreach (var arrangement in Arrangements)
				foreach (var reflectances in GenerateRoomSurfaceReflectances())
					foreach (ViewType viewType in Enum.GetValues(typeof(ViewType)))
						table[new Key(arrangement, reflectances, viewType)] = Ugr(luminaire, fluxes, positionIndexProvider, spacingToHeightRatio, arrangement, reflectances, viewType, flux);
			return table;
		}

		private static double Ugr(Luminaire luminaire, ZonalFluxes fluxes, IPositionIndexProvider positionIndexProvider, double shr, Arrangement arrangement, Reflectances reflectances, ViewType viewType, double flux)
		{
			double x = arrangement.X * H, y = arrangement.Y * H, spacing = shr * H;
			int nx = Math.Max(1, (int)Math.Floor(x / spacing)), ny = Math.Max(1, (int)Math.Floor(y / spacing));
			// The luminaire length runs along the view when it is seen endwise.
			double width = luminaire.LuminousWidth(), depth = luminaire.LuminousDepth();
			if (viewType == ViewType.Endwise)
				(width, depth) = (depth, width);
			double luminousArea = Math.Max(width * depth, 1e-4);

			// The observer looks along -E3 from the middle of the wall at z = 0; the luminaires hang
			// H above the eye.
			var observer = Vector3.Zero;
			double sum = 0;
			for (int i = 0; i < nx; i++)
			{
				for (int j = 0; j < ny; j++)
				{
					var light = new Vector3(-x / 2 + (i + 0.5) * x / nx, H, -(j + 0.5) * y / ny);
					var toObserver = (observer - light).Normalized;
					double gamma = Math.Acos(Math.Max(-1, Math.Min(1, -toObserver.X2)));
					double c = Math.Atan2(toObserver.X1, -toObserver.X3) + (viewType == ViewType.Endwise ? Math.PI / 2 : 0);
					double intensity = Helper.GetLuminousIntensity(luminaire.LuminousCharacteristic, c, gamma, luminaire.Ratio) * flux / 1000;
					double projectedArea = luminousArea * Math.Max(0, Math.Cos(gamma));
					double p = positionIndexProvider.PositionIndex(observer, light, new Vector2(Math.PI / 2, 0));
					if (projectedArea <= 0 || double.IsNaN(p) || p <= 0 || p == double.MaxValue)
						continue;
					double distanceSquared = (light - observer).NormSquared;
					double luminance = intensity / projectedArea;
					sum += luminance * luminance * (projectedArea / distanceSquared) / (p * p);
				}
			}

			// The background: the flux of the luminaires reflected evenly by the room surfaces.
			double floorArea = x * y, wallArea = 2 * (x + y) * H;
			double area = 2 * floorArea + wallArea;
			double reflectance = (reflectances.Ceiling * floorArea + reflectances.Walls * wallArea + FloorReflectance * floorArea) / area;
			double indirect = nx * ny * flux * fluxes.Rlo * reflectance / (area * (1 - reflectance));
			double background = indirect / Math.PI;
			if (sum <= 0 || background <= 0)
				return 0;
			return 8 * Math.Log10(0.25 / background * sum);
		}
	}

	/// <summary>
	/// Shows the UGR table of a luminaire.
	/// </summary>
	public class UGRTableViewModel : SimpleViewModelBase<View.View>
	{
		private readonly IPositionIndexProvider _positionIndexProvider;
		private readonly IUGRTableFactory _factory;
		private readonly double _spacingToHeightRatio;
		private Luminaire _luminaire;
		private TableDataType _tableDataType;

		public UGRTableViewModel(IPositionIndexProvider positionIndexProvider, IUGRTableFactory factory, double spacingToHeightRatio)
		{
			_positionIndexProvider = positionIndexProvider;
			_factory = factory;
			_spacingToHeightRatio = spacingToHeightRatio;
		}

		/// <summary>
		/// True to hide the text saying how the table was made.
		/// </summary>
		public bool HideStatementText { get; set; }

		public TableDataType TableDataType
		{
			get => _tableDataType;
			set
			{
				if (SetValue(nameof(TableDataType), _tableDataType != value, value, ref _tableDataType))
					Update();
			}
		}

		public Luminaire Luminaire
		{
			get => _luminaire;
			set
			{
				if (SetValue(nameof(Luminaire), !ReferenceEquals(_luminaire, value), value, ref _luminaire))
					Update();
			}
		}

		private void Update()
		{
			Model = _luminaire == null || _factory == null ? null : new View.View(_factory.Create(_luminaire, _positionIndexProvider, _spacingToHeightRatio, _tableDataType));
		}

		public override void Clear()
		{
			base.Clear();
			_luminaire = null;
		}
	}

	/// <summary>
	/// The settings of the UGR tables.
	/// </summary>
	public static class Helper
	{
		/// <summary>
		/// The spacing of the luminaires in the rooms of the table, in multiples of their height
		/// above the eye.
		/// </summary>
		public static readonly DynamicProperty SpacingToHeightRatioProperty
			= DynamicProperty.RegisterInitilized<double>("SpacingToHeightRatio", 0.25, false, new ResourceValue<string>("SpacingToHeightRatio"), BuildingDesign.Helper.ComputationGroup, null, "F2");

		/// <summary>
		/// The intensity in cd/klm of the characteristic at the plane <paramref name="c"/> and the
		/// angle <paramref name="gamma"/> (radians), scaled by the ratio of the luminaire.
		/// </summary>
		public static double GetLuminousIntensity(LuminousCharacteristic characteristic, double c, double gamma, double luminaireRatio)
			=> characteristic.Evaluate(c, gamma) * luminaireRatio;
	}
}

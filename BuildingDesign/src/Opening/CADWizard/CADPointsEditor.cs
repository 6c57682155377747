using LorsaRa.Math.LinearAlgebra;
using LorsaRa.UI.WPF;
using BuildingDesign.CAD;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BuildingDesign.Opening.CADWizard
{
	/// <summary>
	/// Control that fills a ValueControl found in its template with points picked in the attached
	/// CAD program. The shape of the pick is chosen by CADPointsGetType.
	/// </summary>
	public class CADPointsEditor : Control
	{
		/// <summary>
		/// CommandBindings command to Get Points From CAD. Is handled in CTORs.
		/// </summary>
		public static readonly RoutedUICommandEx GetPointsFromCADCommand
			= new RoutedUICommandEx(BuildingDesign.CAD.Properties.Resources.GetPointsFromCAD, null, "GetPointsFromCAD",
				typeof(CADPointsEditor));

		/// <summary>
		/// Property End command also when only 1 point is expected.
		/// </summary>
		public static readonly DependencyProperty CADEndCommandProperty
			= DependencyProperty.Register("CADEndCommand", typeof(bool), typeof(CADPointsEditor),
				new PropertyMetadata(false));

		/// <summary>
		/// Property What type of points to get: one point, two opposing corners, or an arbitrary collection.
		/// </summary>
		public static readonly DependencyProperty CADPointsGetTypeProperty
			= DependencyProperty.Register("CADPointsGetType", typeof(CADPointsGetTypes), typeof(CADPointsEditor),
				new PropertyMetadata(CADPointsGetTypes.TwoPoints));


		/// <summary>
		/// If start from CAD is initiated upon loading or clicking applayed to.
		/// </summary>
		public static readonly DependencyProperty AutoGetPointsProperty
			= DependencyProperty.Register("AutoGetPoints", typeof(bool), typeof(CADPointsEditor), new PropertyMetadata(true));

		static CADPointsEditor()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(CADPointsEditor),
				new FrameworkPropertyMetadata(typeof(CADPointsEditor)));
		}

		/// <exclude/>
		[AllowNull]
		private ValueControl _valueControl;

		/// <exclude/>
		public CADPointsEditor()
		{
			CommandBindings.Add(new CommandBinding(GetPointsFromCADCommand, OnGetPointsFromCAD));
			Loaded += OnLoaded;
		}

		/// <summary>
		/// What type of points to get: one point, two opposing corners, or an arbitrary collection.
		/// </summary>
		public CADPointsGetTypes CADPointsGetType
		{
			get => (CADPointsGetTypes)GetValue(CADPointsGetTypeProperty);
			set => SetValue(CADPointsGetTypeProperty, value);
		}

		/// <summary>
		/// If start from CAD is initiated upon loading or clicking applayed to.
		/// </summary>
		public bool AutoGetPoints
		{
			get => (bool)GetValue(AutoGetPointsProperty);
			set => SetValue(AutoGetPointsProperty, value);
		}

		/// <inheritdoc/>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			_valueControl = this.FindChild<ValueControl>();
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			// Unsubscribes first, so the automatic pick runs at most once even if the control is
			// loaded again.
			Loaded -= OnLoaded;
			// The pick starts on its own only when the template holds a ValueControl that has no
			// value yet. An existing value is never overwritten on load.
			if (_valueControl != null && _valueControl.Value == null && AutoGetPoints)
			{
				GetPointsFromCADCommand.Execute(false, this);
			}
		}

		/// <exclude/>
		private async void OnGetPointsFromCAD(object sender, ExecutedRoutedEventArgs e)
		{
			// If CAD cannot be attached, nothing is picked and the value stays as it was.
			if (!CADProvider.Instance.TryAttach(out var d))
			{
				return;
			}
			using (d)
			{
				var cadInterop = CADProvider.Instance.ActiveInterop;

				// Focus stays with CAD for every pick below and is handed back when this block
				// ends, even when a pick throws.
				using (cadInterop.FocusCad())
				{
					switch (CADPointsGetType)
					{
						case CADPointsGetTypes.OnePoint:
							// The blocking CAD calls run on a worker thread, so the UI thread
							// stays free while the user picks.
							var resultOne = await Task.Run(() =>
								cadInterop.GetOnePoint(LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmPoint));
							// A NaN point means the pick was cancelled. In that case the value is
							// left untouched, unlike the other pick types, which write an empty
							// result.
							if (!resultOne.IsNaN())
							{
								OnNewPointsCollection(new Vector3[1] { resultOne });
							}
							break;
						case CADPointsGetTypes.TwoCorners:
							{
								// Not checking if `canceled` because the `OnGetPoints` will set an empty collection, resulting in Empty CADPointsEditor - ok
								OnNewPointsCollection(await Task.Run(() => cadInterop.GetTwoCorners()));
							}
							break;
						case CADPointsGetTypes.TwoPoints:
							{
								// Not checking if `canceled` because the `OnGetPoints` will set an empty collection, resulting in Empty CADPointsEditor - ok
								OnNewPointsCollection(await Task.Run(() => cadInterop.GetTwoPoints()));
							}
							break;
						case CADPointsGetTypes.Polygon:
							{
								// Not checking if `canceled` because the `OnGetPoints` will set an empty collection, resulting in Empty CADPointsEditor - ok
								OnNewPointsCollection(await cadInterop.GetPointsAsync());
							}
							break;
						default:
							break;
					}
				}
			}
		}

		/// <summary>
		/// Can be reached after an await on another thread, so the write is marshalled to the
		/// control's dispatcher.
		/// </summary>
		private void OnNewPointsCollection(Vector3[] points)
		{
			Dispatcher.BeginInvoke(new Action<Vector3[]>((p) =>
			{
				if (_valueControl != null)
				{
					_valueControl.Value = p;
				}

				// Detaches on the UI thread after the value is set. This runs even when there is
				// no ValueControl, so CAD is always released once a result arrives.
				CADProvider.Instance.Detach();
			}), points);
		}
	}
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Computations;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Computations;
using BuildingDesign.Computations.Summary;
using BuildingDesign.Computations.Summary.Results;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;

namespace BuildingDesign.EvaluatedPoints
{
	/// <summary>
	/// Base of the values observed over an evaluated points group. The value of each point is kept
	/// on the point under <see cref="Property"/>; the group's minimum, average and maximum and the
	/// desired values they are judged against are kept on the group under the properties that the
	/// derived class names.
	/// </summary>
	public abstract class EvaluatedPointValue : NotifyPropertyChange, IIlluminationPointValue
	{
		#region Static

		public static readonly IProperty MaterialProperty;
		public static readonly IProperty IsoValuesProperty;

		// The columns of the computation summary that the values providers fill.
		public static readonly DynamicProperty SummaryItemMinimalValueProperty;
		public static readonly DynamicProperty SummaryItemAverageValueProperty;
		public static readonly DynamicProperty SummaryItemMaximalValueProperty;
		public static readonly DynamicProperty SummaryItemUniformityProperty;
		public static readonly DynamicProperty SummaryItemDesiredValueProperty;

		static EvaluatedPointValue()
		{
			MaterialProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<EvaluatedPointValue>(nameof(Material), true, false, new ResourceValue<string>("EvaluatedPointValueMaterial"));
			Metadata.Group[MaterialProperty.Metadata] = BuildingDesign.Properties.Resources.Group_Design;
			IsoValuesProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<EvaluatedPointValue>(nameof(IsoValues), false, false, new ResourceValue<string>("IsoValues"));
			Metadata.Group[IsoValuesProperty.Metadata] = LorsaRa.Common.Properties.Resources.Group_Settings;

			SummaryItemMinimalValueProperty = RegisterSummaryItemProperty("SummaryItemMinimalValue", "MinValue");
			SummaryItemAverageValueProperty = RegisterSummaryItemProperty("SummaryItemAverageValue", "Average");
			SummaryItemMaximalValueProperty = RegisterSummaryItemProperty("SummaryItemMaximalValue", "MaxValue");
			SummaryItemUniformityProperty = RegisterSummaryItemProperty("SummaryItemUniformity", "Uniformity");
			SummaryItemDesiredValueProperty = RegisterSummaryItemProperty("SummaryItemDesiredValue", "DesiredValue");
		}

		private static DynamicProperty RegisterSummaryItemProperty(string name, string resourceName)
		{
			var property = DynamicProperty.Register<object>(name, typeof(Item), null, true);
			Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>(resourceName));
			Report.Helper.InitParagraphAllocator(property.Property);
			return property;
		}

		#endregion

		private readonly string _id;
		private bool _needsUpdate;
		private EvaluatedPointValueMaterial _material;
		private IValuesProvider _valuesProvider;
		private NotifyChangeList<double> _isoValues;

		protected EvaluatedPointValue(string id)
		{
			_id = id;
			_isoValues = new NotifyChangeList<double>();
			RegisterSubChange(true, _isoValues, nameof(IsoValues));
		}

		#region Properties

		public string Id => _id;

		public abstract string Name { get; }

		/// <summary>
		/// The property under which each point keeps its value.
		/// </summary>
		public abstract DynamicProperty Property { get; }

		public abstract double[] DefaultIsoValues { get; }

		public NotifyChangeList<double> IsoValues => _isoValues;

		public bool NeedsUpdate
		{
			get => _needsUpdate;
			set => SetValue(nameof(NeedsUpdate), _needsUpdate != value, value, ref _needsUpdate);
		}

		/// <summary>
		/// Made by <see cref="CreateDefaultMaterial"/> when none was given.
		/// </summary>
		public EvaluatedPointValueMaterial Material
		{
			get
			{
				if (_material == null)
				{
					_material = CreateDefaultMaterial();
					RegisterSubChange(true, _material, nameof(Material));
				}
				return _material;
			}
			set => SetValue(nameof(Material), !ReferenceEquals(_material, value), value, ref _material, true);
		}

		public IValuesProvider ValuesProvider
		{
			get => _valuesProvider;
			set => SetValue(nameof(ValuesProvider), !ReferenceEquals(_valuesProvider, value), value, ref _valuesProvider);
		}

		public virtual IEnumerable<IProperty> AvailableProperties
		{
			get { yield return IsoValuesProperty; }
		}

		public virtual IEnumerable<IProperty> ReportProperties => AvailableProperties;

		/// <summary>
		/// How many properties the group showed when its values were last cleared, so that the
		/// listeners are told only when setting the results changes it.
		/// </summary>
		protected int PreClearAvailablePropertiesCount { get; private set; }

		protected abstract DynamicProperty DesiredValueProperty { get; }

		protected virtual DynamicProperty DesiredSurroundingsValueProperty => null;

		protected abstract DynamicProperty MinValueProperty { get; }

		protected abstract DynamicProperty MidValueProperty { get; }

		protected abstract DynamicProperty MaxValueProperty { get; }

		#endregion

		#region Group values

		public virtual bool IsComputed(IEvaluatedPointsGroup group)
		{
			var property = MidValueProperty;
			return property != null && group.DP.Contains(property);
		}

		/// <summary>
		/// Removes the values of the points and the group's results; the desired values set on the
		/// group go only with <paramref name="clearDesiredValue"/>.
		/// </summary>
		public virtual void Clear(IEvaluatedPointsGroup group, bool clearDesiredValue)
		{
			PreClearAvailablePropertiesCount = group.AvailableProperties.Count();

			var property = Property;
			if (property != null)
			{
				foreach (var point in group.EvaluatedPoints)
				{
					point.DP.ClearValueFast(property);
				}
			}

			ClearGroupValue(group, MinValueProperty);
			ClearGroupValue(group, MidValueProperty);
			ClearGroupValue(group, MaxValueProperty);
			if (clearDesiredValue)
			{
				ClearGroupValue(group, DesiredValueProperty);
				ClearGroupValue(group, DesiredSurroundingsValueProperty);
			}
		}

		private static void ClearGroupValue(IEvaluatedPointsGroup group, DynamicProperty property)
		{
			if (property != null)
			{
				group.DP.ClearValue(property);
			}
		}

		/// <summary>
		/// A group that gets this value is given the default desired value unless it has one.
		/// </summary>
		public virtual void OnObservedValueChanged(IEvaluatedPointsGroup group)
		{
			var property = DesiredValueProperty;
			if (property != null && !group.DP.Contains(property))
			{
				group.DP.SetValue(property, GetDefaultDesiredValue(group));
			}
		}

		public virtual void OnEvaluatedPointsGroupPropertyChanged(IEvaluatedPointsGroup group, PropertyChangedEventArgs e)
		{
		}

		public virtual double GetDefaultDesiredValue(IEvaluatedPointsGroup group) => 0.0;

		public double GetDesiredValue(IEvaluatedPointsGroup group) => GetGroupValue(group, DesiredValueProperty);

		public double GetDesiredMinimalValue(IEvaluatedPointsGroup group) => 0.0;

		public double GetSurroundingsDesiredValue(IEvaluatedPointsGroup group) => GetGroupValue(group, DesiredSurroundingsValueProperty);

		public double GetMinValue(IEvaluatedPointsGroup group) => GetGroupValue(group, MinValueProperty);

		public double GetMidValue(IEvaluatedPointsGroup group) => GetGroupValue(group, MidValueProperty);

		public double GetMaxValue(IEvaluatedPointsGroup group) => GetGroupValue(group, MaxValueProperty);

		public virtual void SetDesiredValue(IEvaluatedPointsGroup group, double value)
		{
			if (DesiredValueProperty != null)
			{
				group.DP.SetValue(DesiredValueProperty, value);
			}
		}

		protected void SetMinValue(IEvaluatedPointsGroup group, double value) => group.DP.SetValueFast(MinValueProperty, value);

		protected void SetMidValue(IEvaluatedPointsGroup group, double value) => group.DP.SetValueFast(MidValueProperty, value);

		protected void SetMaxValue(IEvaluatedPointsGroup group, double value) => group.DP.SetValueFast(MaxValueProperty, value);

		/// <summary>
		/// NaN when the value is not named or not set.
		/// </summary>
		private static double GetGroupValue(IEvaluatedPointsGroup group, DynamicProperty property)
		{
			if (property == null || !group.DP.Contains(property))
			{
				return double.NaN;
			}
			return Convert.ToDouble(group.DP.GetValue(property));
		}

		#endregion

		#region Computation

		public virtual bool IsCompatible(Radiosity.ComputationTypeEnum computationType) => true;

		/// <summary>
		/// Queues the computation of the group over the light calculation of its mode, found on
		/// the nearest node above it that holds one. A value that makes no computation of its own
		/// is updated by <see cref="DoUpdate"/> when the calculator has completed.
		/// </summary>
		public virtual IComputation[] Update(IEvaluatedPointsGroup group, LightCalculator calculator)
		{
			Radiosity radiosity = null;
			var mode = group.ComputationMode();
			if (mode != null)
			{
				for (var ancestor = group.Parent; ancestor != null && radiosity == null; ancestor = ancestor.Parent)
				{
					radiosity = ancestor.LightCalculation(mode);
				}
			}

			var computation = CreateComputation(group, radiosity);
			if (computation != null)
			{
				return new[] { computation };
			}

			EventHandler onCompleted = null;
			onCompleted = (sender, e) =>
			{
				calculator.ComuptationCompleted -= onCompleted;
				DoUpdate(group, false);
			};
			calculator.ComuptationCompleted += onCompleted;
			return null;
		}

		/// <summary>
		/// The computation of the group over <paramref name="radiosity"/>; none by default.
		/// </summary>
		public virtual IComputation CreateComputation(IEvaluatedPointsGroup group, Radiosity radiosity) => null;

		public virtual ComputationResult Compute(Computation computation) => new ComputationResult(true, null);

		/// <summary>
		/// Updates the group's values by the value itself, for values that make no computation.
		/// </summary>
		protected virtual void DoUpdate(IEvaluatedPointsGroup group, bool async)
		{
		}

		protected virtual void UpdateCompleted(object sender, ComputationCompletedEventArgs eventArgs)
		{
			if (sender is Computation computation)
			{
				computation.ComputationCompleted -= UpdateCompleted;
			}
		}

		#endregion

		#region Material

		/// <summary>
		/// A material that shows what the application settings ask for.
		/// </summary>
		protected virtual EvaluatedPointValueMaterial CreateDefaultMaterial()
		{
			var material = new EvaluatedPointValueMaterial();
			material.SetFromSettings(
				BuildingDesign.Helper.ViewEvaluationPointsProperty,
				BuildingDesign.Helper.ViewEvaluationPointsValuesProperty,
				BuildingDesign.Helper.ViewNamesProperty,
				BuildingDesign.Helper.ViewIsoLinesProperty,
				BuildingDesign.Helper.ViewFilledIsoLinesProperty,
				BuildingDesign.Helper.EvaluatedPointsFontRatioProperty);
			return material;
		}

		#endregion

		#region Serialization and cloning

		public virtual void Serialize(ISerializationData data)
		{
			data.Add(Material, nameof(Material), SerializationType.Child);
			if (_valuesProvider != null)
			{
				data.Add(_valuesProvider, nameof(ValuesProvider));
			}
			if (_isoValues.Count > 0)
			{
				data.Add(_isoValues, nameof(IsoValues));
			}
		}

		protected override object DoClone(object context)
		{
			var clone = (EvaluatedPointValue)base.DoClone(context);
			clone._material = _material.CloneOrDefault();
			clone.RegisterSubChange(true, clone._material, nameof(Material));
			clone._isoValues = new NotifyChangeList<double>(_isoValues);
			clone.RegisterSubChange(true, clone._isoValues, nameof(IsoValues));
			return clone;
		}

		public abstract class Activator : IObjectActivator
		{
			public virtual bool CanFillProperties => true;

			public abstract object CreateObject(IDeserializationData data);

			public virtual void FillProperties(IDeserializationData data, object item)
			{
				var value = (EvaluatedPointValue)item;
				value._material = data.GetPropertyValue<EvaluatedPointValueMaterial>(nameof(Material));
				value.RegisterSubChange(true, value._material, nameof(Material));
				value._valuesProvider = data.GetPropertyValue<IValuesProvider>(nameof(ValuesProvider));
				var isoValues = data.GetPropertyValue<IEnumerable<double>>(nameof(IsoValues));
				if (isoValues != null)
				{
					value._isoValues.AddRange(isoValues);
				}
			}
		}

		#endregion
	}
}

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math;

namespace BuildingDesign.Daylight.SolarTubes
{
	/// <summary>
	/// The <see cref="IViewModel"/> for solar tube reduction factor.
	/// </summary>
	public class SolarTubeReductionFactorViewModel : WindowViewModelBase<object>
	{
		/// <summary>
		/// The tube length <see cref="IProperty"/>.
		/// </summary>
		public static IProperty TubeLengthProperty;

		/// <summary>
		/// The tube diameter <see cref="IProperty"/>.
		/// </summary>
		public static IProperty TubeDiameterProperty;

		/// <summary>
		/// The tube reflectance <see cref="IProperty"/>.
		/// </summary>
		public static IProperty TubeReflectanceProperty;

		/// <summary>
		/// The solar tube reduction factor <see cref="IProperty"/> <see cref="IProperty"/>.
		/// </summary>
		public static IProperty SolarTubeReductionFactorProperty;

		/// <summary>
		/// Tube Length.
		/// </summary>
		private double _tubeLength;

		/// <summary>
		/// Tube Diameter.
		/// </summary>
		private double _tubeDiameter;

		/// <summary>
		/// Tube Reflectance.
		/// </summary>
		private double _tubeReflectance;

		/// <summary>
		/// Solar tube reduction factor.
		/// </summary>
		private double _solarTubeReductionFactor;

		/// <summary>
		/// Initializes a new instance of the <see cref="SolarTubeReductionFactorViewModel"/> class.
		/// </summary>
		public SolarTubeReductionFactorViewModel()
			{
			WindowTitle = BuildingDesign.Daylight.Properties.Resources.SolarTubeReductionFactorCalculate;
			WindowIcon = "SolarTubeReductionFactorCalculate";
			}

		/// <summary>
		/// Initializes static members of the <see cref="SolarTubeReductionFactorViewModel"/> type.
		/// </summary>
		static SolarTubeReductionFactorViewModel()
			{
			TubeLengthProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<SolarTubeReductionFactorViewModel>( nameof( TubeLength ), isWritable: true,
				resource: new ResourceValue<string>( nameof( TubeLength ) ) );
			// Values are stored in metres but shown in millimetres.
			LorsaRa.Common.Metadata.Quality[TubeLengthProperty.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
			LorsaRa.Common.Metadata.DisplayQuality[TubeLengthProperty.Metadata] = LorsaRa.Common.Qualities.Units.MilliMeter;
			LorsaRa.Common.WPF.Metadata.ValidationRule[TubeLengthProperty.Metadata] = BuildingDesign.Helper.GreaterThanZeroValidationRule;
			LorsaRa.Common.Metadata.NumberFormat[TubeLengthProperty.Metadata] = "F2";

			TubeDiameterProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<SolarTubeReductionFactorViewModel>( nameof( TubeDiameter ), isWritable: true,
				resource: new ResourceValue<string>( nameof( TubeDiameter ) ) );
			LorsaRa.Common.Metadata.Quality[TubeDiameterProperty.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
			LorsaRa.Common.Metadata.DisplayQuality[TubeDiameterProperty.Metadata] = LorsaRa.Common.Qualities.Units.MilliMeter;
			LorsaRa.Common.WPF.Metadata.ValidationRule[TubeDiameterProperty.Metadata] = BuildingDesign.Helper.GreaterThanZeroValidationRule;
			LorsaRa.Common.Metadata.NumberFormat[TubeDiameterProperty.Metadata] = "F2";

			TubeReflectanceProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<SolarTubeReductionFactorViewModel>( nameof( TubeReflectance ), isWritable: true, 
				resource: new ResourceValue<string>( nameof( TubeReflectance ) ) );
			// Reflectance must be above zero and at most one, matching the guard in the
			// calculation.
			LorsaRa.Common.WPF.Metadata.ValidationRule[TubeReflectanceProperty.Metadata] = BuildingDesign.Helper.GreaterThanZeroToOneValidationRule;
			LorsaRa.Common.Metadata.StepChange[TubeReflectanceProperty.Metadata] = 0.01;

			// Read-only, so the result can only be set by the calculation.
			SolarTubeReductionFactorProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<SolarTubeReductionFactorViewModel>( nameof( SolarTubeReductionFactor ), true, true,
				resource: new ResourceValue<string>( nameof( SolarTubeReductionFactor ) ) );
			LorsaRa.Common.Metadata.NumberFormat[SolarTubeReductionFactorProperty.Metadata] = "F3";
			}

		/// <summary>
		/// Gets/Sets the Tube Length.
		/// </summary>
		public double TubeLength
			{
			get => _tubeLength;
			set => SetValue( nameof( TubeLength ), ( _tubeLength != value ), value, ref _tubeLength );
			}

		/// <summary>
		/// Gets/Sets the Tube Diameter.
		/// </summary>
		public double TubeDiameter
			{
			get => _tubeDiameter;
			set => SetValue( nameof( TubeDiameter ), ( _tubeDiameter != value ), value, ref _tubeDiameter );
			}

		/// <summary>
		/// Gets/Sets the Tube Reflectance.
		/// </summary>
		public double TubeReflectance
			{
			get => _tubeReflectance;
			set => SetValue( nameof( TubeReflectance ), ( _tubeReflectance != value ), value, ref _tubeReflectance );
			}

		/// <summary>
		/// Gets the solar tube reduction factor.
		/// </summary>
		public double SolarTubeReductionFactor
			{
			get => _solarTubeReductionFactor;
			private set => SetValue( nameof( SolarTubeReductionFactor ), ( _solarTubeReductionFactor != value ), value, ref _solarTubeReductionFactor );
			}

		/// <summary>
		/// Calculates the solar tube reduction factor based on the specified parameters.
		/// </summary>
		/// <param name="tubeLength">Length of the tube.</param>
		/// <param name="tubeDiameter">The diameter of the tube.</param>
		/// <param name="tubeReflectance">The reflectance of the tube.</param>
		/// <returns>The calculated solar tube reduction factor.</returns>
		public static double CalculateSolarTubeReductionFactor(double tubeLength, double tubeDiameter, double tubeReflectance)
			{
			// Invalid input returns 0, which also keeps Apply disabled.
			if ( tubeLength <= 0.0 )
				return 0.0;

			if ( tubeDiameter <= 0.0 )
				return 0.0;

			if ( tubeReflectance <= 0.0 || tubeReflectance > 1.0 )
				return 0.0;

			// Fixed number of terms; since reflectance is at most 1, later terms get small, and
			// for reflectance below 1 also through the power term.
			int iteration = 200;
			double tubetRadius = tubeDiameter / 2.0;

			double sumPart1 = 0;
			// Squared radius-to-length ratio, e.g. diameter 0.5 and length 2 give (0.25/2)² =
			// 0.015625.
			double accessPart1 = tubetRadius / tubeLength * (tubetRadius / tubeLength);
			for ( double i = 0; i < iteration; i++ )
				{
				double numerator = Math.Pow( tubeReflectance, i );
				// For i = 0 with the ratio above the denominator is 1.015625; for i = 1 it is 9 ×
				// 0.015625 + 1 = 1.140625.
				double denominator = ( 2 * i  + 1 ) * ( 2 * i + 1 ) * accessPart1 + 1;
				sumPart1 = sumPart1 + ( numerator / denominator );
				}

			double sumPart2 = 0;
			for ( double i = 0; i < iteration; i++ )
				{
				double numerator = Math.Pow( tubeReflectance, i );
				double denominator = ( 2 * i +1 ) * ( 2 * i + 1 ) * accessPart1 + 1;
				sumPart2 = sumPart2 + ( numerator / Math.Pow( denominator, 1.5 ) );
				}

			// Weighted 3:4 blend of both series, scaled by the absorbed share (1 − reflectance)
			// and subtracted from 1.
			return 1.0 - ( 1.0 - tubeReflectance ) / 7.0 * ( 3.0 * sumPart1 + 4.0 * sumPart2 );
			}
		
		/// <summary>
		/// Gets all available <see cref="IProperty"/>s.
		/// </summary>
		/// <value>The enumeration of all properties that are supported.</value>
		public static IEnumerable<IProperty> Properties
			{
			get
				{
				yield return TubeLengthProperty;
				yield return TubeDiameterProperty;
				yield return TubeReflectanceProperty;
				yield return SolarTubeReductionFactorProperty;
				}
			}

		#region IValidatable Overrides

		/// <summary>
		/// Called after the specified <see cref="IProperty"/> has changed. Proper events are invoked by this method already.
		/// </summary>
		/// <param name="propertyName">Name of the property.</param>
		/// <param name="newValue">The new value of the property value.</param>
		/// <param name="oldValue">The previous value of the property value.</param>
		protected override void DoOnPropertyChanged( string propertyName, object newValue = null, object oldValue = null )
			{
			base.DoOnPropertyChanged( propertyName, newValue, oldValue );

			// Each input change recalculates at once, so the shown factor always matches the
			// current inputs.
			if ( propertyName == nameof( TubeLength ) ||
				 propertyName == nameof( TubeDiameter ) ||
				 propertyName == nameof( TubeReflectance ) )
				{
				OnCalculate();
				}
			}

		#endregion

		#region ViewModelBase<object> Overrides

		/// <summary>
		/// Initializes the <see cref="ViewModelBase{T}.Commands"/>.
		/// </summary>
		protected override void InitCommands()
			{
			Commands.Add( OnApply, OnCanApply, "Apply", LorsaRa.Common.Properties.Resources.Apply );
			}

		/// <summary>
		/// Determines whether the <see cref="ViewModelCommands.AddApplyCommand(ViewModelCommands, bool)">Apply</see> command is allowed to execute.
		/// </summary>
		/// <returns>An indication.</returns>
		private bool OnCanApply()
			{
			// A zero result means invalid input or no light passed, so it cannot be applied.
			if ( SolarTubeReductionFactor <= 0.0 )
				return false;

			return true;
			}

		/// <summary>
		/// Called to accept the values.
		/// </summary>
		private void OnApply()
			{
			// Passing true tells the caller to accept, which makes NavigateTo return true and copy
			// the factor into the editor.
			NavigateBack( true );
			}

		/// <summary>
		/// Called to calculate the solar tube reduction factor.
		/// </summary>
		private void OnCalculate()
			{
			double val = CalculateSolarTubeReductionFactor( TubeLength, TubeDiameter, TubeReflectance );
			// Rounded to three decimals to match the F3 display, so the applied value is what the
			// user sees.
			SolarTubeReductionFactor = Math.Round( val, 3 );
			}

		#endregion

		}
	}

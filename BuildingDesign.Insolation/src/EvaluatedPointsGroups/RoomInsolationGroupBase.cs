/*
 * Base for scene node groups that hold a room's evaluated points for insolation and regenerate
 * them automatically. An observed value, accepted or refused by the subclass through
 * IsValidObservedValue, is kept as a sub-object whose changes are re-raised as
 * "ObservedValue.Material". Regenerate is called whenever the group gets a new parent, and
 * PrepareRegeneration refuses while RegenerationEnabled is false. Both the observed value and that
 * flag are serialized with the node.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;

namespace BuildingDesign.Insolation.EvaluatedPointsGroups
{
	public abstract class RoomInsolationGroupBase : SceneNodeFactory<Vector3>, IEvaluatedPointsGroup, IAutomaticalyUpdatedGroup
	{
		#region Static properties

		/// <summary>
		/// Gets or sets the regeneration enabled property.
		/// </summary>
		public static IProperty RegenerationEnabledProperty;

		#endregion

		#region Constructors

		static RoomInsolationGroupBase()
		{
			// Registers the flag as a property of this type with a localized label and files its
			// metadata under the "Group_Design" category.
			RegenerationEnabledProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<RoomInsolationGroupBase>( "RegenerationEnabled", true, false, new ResourceValue<string>( "RoomInsolationGroupBase_RegenerationEnabled" ), null );
			( (IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group ).SetValue( RegenerationEnabledProperty.Metadata, new ResourceValue<string>( "Group_Design" ) );
		}

		/// <summary>
		/// Creates a new group for room insolation.
		/// </summary>
		protected RoomInsolationGroupBase()
		{
			// New groups regenerate unless told otherwise; the Activator likewise defaults to true
			// when no value is stored.
			this._regenerationEnabled = true;
		}

		/// <summary>
		/// Creates a new group for room insolation with given observed value.
		/// </summary>
		/// <param name="observedValue">The value that will represent insolation.</param>
		protected RoomInsolationGroupBase( IEvaluatedPointValue observedValue )
			: this()
		{
			// Unlike the ObservedValue setter, which quietly ignores an invalid value, this
			// throws. The check is a virtual call made before the derived constructor body runs,
			// so overrides must not rely on state that body sets.
			if( !IsValidObservedValue( observedValue ) )
				throw new System.ArgumentException( "Observed value has to be either insolation or insolation balance." );

			this._observedValue = observedValue;
			// Registering lets OnSubChanged turn changes in the observed value into a change
			// notification on this group.
			RegisterSubChange( true, _observedValue, "ObservedValue" );

			observedValue.OnObservedValueChanged( this );
		}

		#endregion

		#region Helpers instance

		protected override void DoOnPropertyChanged( string propertyName, object newValue = null, object oldValue = null )
		{
			base.DoOnPropertyChanged( propertyName, newValue, oldValue );

			// Each change of parent calls Regenerate.
			if( propertyName == "Parent" )
				Regenerate();
		}

		protected override void DoOnPropertyChanged( PropertyChangedEventArgs e )
		{
			base.DoOnPropertyChanged( e );
			BuildingDesign.EvaluatedPoints.Helper.DoOnPropertyChanged( this, e );
		}

		protected override object DoClone( object context )
		{
			RoomInsolationGroupBase clone = base.DoClone( context ) as RoomInsolationGroupBase;
			// The clone holds the result of CloneOrDefault for the observed value and registers
			// for that object's changes, so they are reported by the clone rather than by the
			// original.
			clone._observedValue = LorsaRa.Common.Helper.CloneOrDefault( ObservedValue );

			clone.RegisterSubChange( true, clone._observedValue, "ObservedValue" );

			return clone;
		}

		protected override void OnSubChanged( object sender, System.EventArgs e, object data )
		{
			base.OnSubChanged( sender, e, data );
			if( sender == this._observedValue )
				OnPropertyChanged( "ObservedValue.Material" );
		}

		#endregion

		#region IXmlSerializable instance

		public abstract class Activator : SceneNodeFactory<Vector3>.Activator
		{
			public override void FillProperties( IDeserializationData data, object item )
			{
				// Data with no stored flag loads with regeneration enabled.
				base.FillProperties( data, item );
				( item as RoomInsolationGroupBase )._regenerationEnabled = data.GetPropertyValue( "RegenerationEnabled", true );
			}
		}

		public override void Serialize( ISerializationData data )
		{
			base.Serialize( data );
			// Written under the names the Activator and base class read; the observed value goes
			// as an object, the flag as a value type.
			data.Add( ObservedValue, "ObservedValue" );
			data.AddValueType( RegenerationEnabled, "RegenerationEnabled" );
		}

		#endregion

		#region Properties instance

		public System.Collections.Generic.IEnumerable<IProperty> ReportProperties
		{
			get
			{
				// Each report property of the observed value is wrapped as a sub-property of
				// ObservedValueProperty, so reports reach it through the group.
				return AvailableProperties.Concat( ObservedValue.ReportProperties.Select( p =>
						LorsaRa.Common.PropertyDefinitions.Helper.SubProperty( BuildingDesign.EvaluatedPointsGroups.Helper.ObservedValueProperty, p ) ) );
			}
		}

		public IEnumerable<EvaluatedPoint> EvaluatedPoints
		{
			get { return Children.OfType<EvaluatedPoint>(); }
		}

		protected abstract bool IsValidObservedValue( IEvaluatedPointValue value );

		private IEvaluatedPointValue _observedValue;

		/// <summary>
		/// Gets the value that will be used as darkness/light selection for sunlight testing.
		/// </summary>
		public IEvaluatedPointValue ObservedValue
		{
			get { return _observedValue; }

			set
			{
				// Values the subclass rejects are dropped without an exception or change
				// notification.
				if( !IsValidObservedValue( value ) )
					return;

				SetValue( "ObservedValue", value != _observedValue, value, ref _observedValue );
			}
		}

		private bool _regenerationEnabled;

		/// <summary>
		/// Gets or sets whether the group is regeneration enabled.
		/// </summary>
		public bool RegenerationEnabled
		{
			get { return _regenerationEnabled; }
			set { SetValue( "RegenerationEnabled", _regenerationEnabled != value, value, ref _regenerationEnabled ); }
		}

		public override IEnumerable<IProperty> AvailableProperties
		{
			get
			{
				// Adds the observed value, its material and the regeneration flag to the inherited
				// property list.
				return base.AvailableProperties.Concat( 
					BuildingDesign.EvaluatedPointsGroups.Helper.ObservedValueProperty,
					BuildingDesign.EvaluatedPointsGroups.Helper.ObservedValueMaterialProperty, 
					RegenerationEnabledProperty );
			}
		}

		#endregion

		#region Helpers

		protected override bool PrepareRegeneration()
		{
			// With regeneration disabled this returns false without consulting the base class.
			return RegenerationEnabled && base.PrepareRegeneration();
		}

		/// <summary>
		/// Explicit interface member, so automatic updates go through the same Regenerate that a
		/// parent change calls.
		/// </summary>
		void IAutomaticalyUpdatedGroup.Regenerate()
		{
			Regenerate();
		}

		#endregion
	}
}

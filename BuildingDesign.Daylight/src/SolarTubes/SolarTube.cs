using System;
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.Qualities.SI;
using LorsaRa.Common.XML;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D2;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using Ellipse = LorsaRa.Math.LinearAlgebra.Geometry.D3.Ellipse;

namespace BuildingDesign.Daylight.SolarTubes
{
	/// <summary>
	/// Defines a solar tube as a scene item.
	/// </summary>
	public class SolarTube : GroupNode
	{
		#region Static Fields

		/// <summary>
		/// The property for the 'Base Size' property.
		/// </summary>
		public static readonly IProperty BaseSizeProperty;

		/// <summary>
		/// Holds the base size.
		/// </summary>
		private Size2 _baseSize;

		#endregion

		#region Construction

		/// <summary>
		/// Initializes the static members of the <see cref="SolarTube"/> class.
		/// </summary>
		static SolarTube()
			{
			BaseSizeProperty =
				LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<SolarTube>( nameof( BaseSize ), true,
											 resource: new ResourceValue<string>( "Size" ) );
			// Puts the base size property in the geometry group so the property grid shows it with
			// the other geometric values.
			Metadata.Group[BaseSizeProperty.Metadata] =
				LorsaRa.Math.Properties.Resources.Geometry;
			}

		/// <summary>
		/// Initializes a new instance of the <see cref="SolarTube"/> class.
		/// </summary>
		/// <param name="baseNode">Base Node.</param>
		public SolarTube( GeometryNode<Ellipse> baseNode )
			{
			ValidationHelper.ValidateNonNullArgument( baseNode, nameof( baseNode ) );
			// HalfSize holds half the extents, so doubling gives the full width and height of the
			// base ellipse.
			_baseSize = baseNode.Geometry.HalfSize * 2.0;

			// The cylinder takes the same footprint as the base so both stay aligned; 0.005 is its
			// height in model units.
			Cylinder cylinder = new Cylinder( _baseSize, 0.005, true );
			// Rotates the cylinder axis from E3 onto E2 before it is placed below the base.
			MatrixD3 rot = MatrixD3.RotationFromE3( Vector3.E2 );
			
			GeometryNode<Cylinder> cylNode =
				LorsaRa.Modelling.Scene.Nodes.Helper.Node3D( cylinder, null );
			cylNode.Transform( rot );

			// The normal is taken in global space when the base node is transformed, so the offset
			// follows the base's orientation.
			Vector3 nrm = baseNode.Geometry.PlaneNormal;
			if (baseNode.GlobalTransformation!=null)
				baseNode.GlobalTransformation.TransformVector( ref nrm );

			// Moves the cylinder against the normal by half its height plus 0.01, e.g. 0.0025 +
			// 0.01 = 0.0125, so it sits fully behind the base with a small gap.
			cylNode.Transform( MatrixD3.Translation( nrm * -( cylinder.Height/2.0 + 0.01 ) ) );


			
			// UpdateGeometry finds the children by type, so each kind should appear only once for
			// a resize to stay consistent.
			Children.Add( cylNode );
			Children.Add( baseNode );
			}

		/// <summary>
		/// Prevents a default instance of the <see cref="SolarTube"/> class from being created.
		/// </summary>
		private SolarTube()
			{
			}

		#endregion

		#region IProperty Properties

		/// <summary>
		/// Gets or sets the base size.
		/// </summary>
		/// <value>The Base size.</value>
		public Size2 BaseSize
			{
			get => _baseSize;
			set
				{
				// An unchanged size returns early, so no change event fires and the geometry is
				// not rebuilt.
				if ( _baseSize == value )
					return;

				SetValue( nameof( BaseSize ), value, ref _baseSize );

				// Runs after the stored value changes, so the children read the new size.
				UpdateGeometry();
				}
			}

		#endregion

		#region Methods

		#region SceneItem<Vector3> Overrides

		/// <summary>
		/// Gets an enumeration of all supported properties.
		/// </summary>
		/// <value>All supported properties.</value>
		public override IEnumerable<IProperty> AvailableProperties
			{
			get { return base.AvailableProperties.Concat( BaseSizeProperty ); }
			}

		#endregion

		#region ISerializable Members

		/// <summary>
		/// Called to serialize this instance into the specified serialization data.
		/// </summary>
		/// <param name="data">The <see cref="ISerializationData"/> to store values into.</param>
		public override void Serialize( ISerializationData data )
			{
			base.Serialize( data );

			data.AddValueType( _baseSize, nameof( BaseSize ) );
			}

		#endregion

		/// <summary>
		/// Updates all geometry child nodes.
		/// </summary>
		private void UpdateGeometry()
			{
			foreach ( ISceneNode<Vector3> child in Children )
				{
				// The ellipse stores half extents, while the cylinder takes the full size.
				if ( child is GeometryNode<Ellipse> )
					{
					( child as GeometryNode<Ellipse> ).Geometry.HalfSize = _baseSize / 2.0;
					}
				else if ( child is GeometryNode<Cylinder> )
					{
					( child as GeometryNode<Cylinder> ).Geometry.BaseSize = _baseSize;
					}
				}
			}

		#endregion

		#region Nested Types

		/// <summary>
		/// <see cref="IValueActivator"/> for <see cref="SolarTube"/>.
		/// </summary>
		public class Activator : GroupNode.Activator
			{
			#region IValueActivator Members

			/// <summary>
			/// Called to create an object from the specified Xml.
			/// </summary>
			/// <returns>The created object from the Xml.</returns>
			public override object CreateObject( IDeserializationData data )
				{
				// Uses the private constructor, so no children are made here; they come from the
				// base deserialization.
				return new SolarTube();
				}

			/// <summary>
			/// Called to fill the properties of the specified item with those of the Xml.
			/// </summary>
			public override void FillProperties( IDeserializationData data, Object item )
				{
				// The base class restores children first; the size is written to the field
				// directly so no change event or geometry update runs while loading.
				base.FillProperties( data, item );

				( item as SolarTube )._baseSize = data.GetPropertyValue<Size2>( nameof( BaseSize ), default );
				}

			#endregion
			}

		#endregion
		}
	}

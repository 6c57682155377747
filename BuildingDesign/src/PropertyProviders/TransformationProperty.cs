/*
 * Exposes a 3D scene node's transformation to the property system. An abstract property returns
 * the node's whole transformation, and a rotation property reads or writes a single rotation angle
 * through a TransformationD3 taken from the node. Both ask to be refreshed only when a change
 * event names exactly the "Transformation" property, so edits to other node properties leave their
 * shown values alone.
 */
using System;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using LorsaRa.Math;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;

namespace BuildingDesign.PropertyProviders
{
	public abstract class TransformationProperty: Property
	{
		#region Constructors

		protected TransformationProperty(string name) : base(name, null,
			typeof(ISceneNode<Vector3>), new MetadataCollection())
		{}

		#endregion

		#region Overrides of Property

		public override bool ShouldUpdateItemPropertyValue(EventArgs e)
		{
			return e.SinglePropertyName()=="Transformation";
		}

		#endregion

		#region Overrides of Property

		protected override Type GetValueType(object owner)
		{
			return typeof (ITransformation<Vector3, double>);
		}

		protected override bool GetIsReadOnly(object owner)
		{
			return false;
		}

		protected override bool GetValue(object owner, out object value, bool throwExceptionIfNotFound)
		{
			ISceneNode<Vector3> sceneNode=owner as ISceneNode<Vector3>;

			// Owners that are not 3D scene nodes yield no value: an exception when the caller
			// demands one, otherwise false with a null value.
			if (!TypeHelper.IsNull(sceneNode))
			{
				value=sceneNode.Transformation;
				return true;
			}

			if (throwExceptionIfNotFound) throw new Exception(string.Format("Can't get transformation property from item: {0}", owner.GetType()));

			value=null;
			return false;
		}

		protected override object GetDefaultValue(object owner)
		{
			return null;
		}

		#endregion
	}

	/// <summary>
	/// Edits one rotation angle in radians. The static instances map index 0 to AngleX1 labelled X,
	/// index 1 to AngleX2 labelled Z and index 2 to AngleX3 labelled Y.
	/// </summary>
	public class TransformationRotationProperty: Property
	{
		#region Instances

		public static readonly TransformationRotationProperty InstanceX1_X=new TransformationRotationProperty(0, "X");
		public static readonly TransformationRotationProperty InstanceX2_Z=new TransformationRotationProperty(1, "Z");
		public static readonly TransformationRotationProperty InstanceX3_Y=new TransformationRotationProperty(2, "Y");

		#endregion

		#region Member Variables

		private int _index;

		#endregion

		#region Constructors

		/// <summary>
		/// The internal name comes from the index, so InstanceX2_Z is named
		/// TransformationRotation1. The displayed name joins the "Rotation" resource text and the
		/// axis letter, giving for example "Rotation Z".
		/// </summary>
		private TransformationRotationProperty(int index, string namePart) : base($"TransformationRotation{index}", null,
			typeof(ISceneNode<Vector3>), new MetadataCollection())
		{
			IMultiCulture<string> name=LorsaRa.Common.Collections.Helper.MultiCultureFormat("{0} {1}", new ResourceValue<string>("Rotation"), new InvariantValue<string>(namePart));

			LorsaRa.Common.Metadata.Name.SetValue(Metadata, name);
			LorsaRa.Common.Metadata.Group.SetValue(Metadata, new ResourceValue<string>("Group_General"));
			LorsaRa.Common.Metadata.RowGroup.SetValue(Metadata, "Rotation");
			LorsaRa.Common.Metadata.IsEnabled.SetValue(Metadata, false, null, "Report");

			LorsaRa.Common.Metadata.Quality[Metadata] =SI.Derived.Radian;
			// Each step changes the angle by 5 degrees, stored in radians as about 0.0873.
			LorsaRa.Common.Metadata.StepChange[Metadata] =AngleHelper.DegreeToRadian(5);

			_index=index;
		}

		#endregion

		#region Overrides of Property

		public override bool ShouldUpdateItemPropertyValue(EventArgs e)
		{
			return e.SinglePropertyName()=="Transformation";
		}

		protected override void SetValue(object owner, object value)
		{
			ISceneNode<Vector3> item=owner as ISceneNode<Vector3>;
			double d=(double) value;
			// The angle is changed on a TransformationD3 obtained from the node and then assigned
			// back through item.Transformation, so the node receives one whole new transformation.
			TransformationD3 transformation=item.Transformation.ToTransformationD3();

			if (_index==0)
			{
				// When the incoming angle already equals the current one, the method returns
				// before assigning, which leaves the node's transformation untouched.
				if (transformation.AngleX1.Equal(d)) return;

				transformation.AngleX1=d;
			}
			else if (_index==1)
			{
				if (transformation.AngleX2.Equal(d)) return;

				transformation.AngleX2=d;
			}
			else if (_index==2)
			{
				if (transformation.AngleX3.Equal(d)) return;

				transformation.AngleX3=d;
			}

			item.Transformation=transformation;
		}

		protected override Type GetValueType(object owner)
		{
			return typeof (double);
		}

		protected override bool GetIsReadOnly(object owner)
		{
			return false;
		}

		protected override bool GetValue(object owner, out object value, bool throwExceptionIfNotFound)
		{
			TransformationD3 transformation=(owner as ISceneNode<Vector3>).Transformation.ToTransformationD3();

			if (_index==0)
			{
				value=transformation.AngleX1;
				return true;
			}

			if (_index==1)
			{
				value=transformation.AngleX2;
				return true;
			}

			if (_index==2)
			{
				value=transformation.AngleX3;
				return true;
			}

			// The private constructor only creates indices 0 to 2, so the static instances never
			// reach this false branch.
			value=null;
			return false;
		}

		protected override object GetDefaultValue(object owner)
		{
			return 0.0;
		}

		#endregion
	}
}

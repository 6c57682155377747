/*
 * A one-axis translation row for 3D scene nodes, read from and written to the offset of the node's
 * transformation matrix. Three static instances cover indices 0, 1 and 2, labelled X, Z and Y.
 * Index 2 is shown with its sign flipped: a stored offset of 1.5 reads as -1.5, and entering 2.0
 * stores -2.0. Values are in meters and change in steps of 0.025.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using System;

namespace BuildingDesign.PropertyProviders
{
	public class TransformationOffsetProperty : Property
	{
		int _index;
		public static readonly TransformationOffsetProperty InstanceX1_X = new TransformationOffsetProperty(0, "X");
		public static readonly TransformationOffsetProperty InstanceX2_Z = new TransformationOffsetProperty(1, "Z");
		public static readonly TransformationOffsetProperty InstanceX3_Y = new TransformationOffsetProperty(2, "Y");


		/// <summary>
		/// The name "TransformationOffset" plus the index keeps each instance distinct, while the
		/// shared row group shows the three axes together.
		/// </summary>
		private TransformationOffsetProperty(int index, string namePart) :
			base("TransformationOffset" + index.ToString(), null, typeof(ISceneNode<Vector3>), new MetadataCollection())
		{
			IMultiCulture<string> name = LorsaRa.Common.Collections.Helper.MultiCultureFormat("{0} {1}", new ResourceValue<string>("Translation"), new InvariantValue<string>(namePart));
			LorsaRa.Common.Metadata.Name.SetValue(Metadata, name);
			LorsaRa.Common.Metadata.Group.SetValue(Metadata, new ResourceValue<string>("Group_General"));
			LorsaRa.Common.Metadata.RowGroup.SetValue(Metadata, "TransformationOffset");
			LorsaRa.Common.Metadata.IsEnabled.SetValue(Metadata, false, null, "Report");
			LorsaRa.Common.Metadata.Quality[Metadata] = SI.Base.Meter;
			LorsaRa.Common.Metadata.StepChange[Metadata] = 0.025;
			_index = index;
		}

		/// <summary>
		/// The displayed value is refreshed only when the node reports a change of its
		/// Transformation.
		/// </summary>
		public override bool ShouldUpdateItemPropertyValue(EventArgs e)
		{
			return e.SinglePropertyName() == nameof(SceneNode<Vector3>.Transformation);
		}

		/// <summary>
		/// A null transformation starts from identity, so the first edit yields a matrix whose only
		/// nonzero offset is this axis.
		/// </summary>
		protected override void SetValue(object owner, object value)
		{
			ISceneNode<Vector3> node = owner as ISceneNode<Vector3>;
			ITransformation<Vector3, double> transformation = node.Transformation;
			if (transformation == null) { transformation = MatrixD3.Identity; }
			double newOffset = (double)value;
			MatrixD3 matrix = transformation.ToMatrixD3();
			Vector3 offset = matrix.Offset;
			if (_index == 2)
			{
				newOffset *= -1.0;
			}
			// A value within 1e-12 of the current offset leaves the node untouched, so no
			// Transformation change is raised.
			if (offset[_index].Equal(newOffset, 1e-12))
			{
				return;
			}
			else
			{
				offset[_index] = newOffset;
				matrix.Offset = offset;
				node.Transformation = matrix;
			}
		}

		protected override System.Type GetValueType(object owner)
		{
			return typeof(double);
		}

		protected override bool GetIsReadOnly(object owner)
		{
			return false;
		}

		/// <summary>
		/// Applies the same sign flip as SetValue, so reading back a written value returns what was
		/// entered; it always reports the value as found.
		/// </summary>
		protected override bool GetValue(object owner, out object value, bool throwExceptionIfNotFound)
		{
			MatrixD3 matrix = (owner as ISceneNode<Vector3>).Transformation.ToMatrixD3();
			Vector3 offset = matrix.Offset;
			if (_index == 2)
			{
				value = offset[_index] * (-1.0);
			}
			else
			{
				value = offset[_index];
			}
			return true;
		}

		protected override object GetDefaultValue(object owner)
		{
			return 0.0;
		}
	}
}

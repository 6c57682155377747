using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;

namespace LorsaRa.Modelling.Scene.Nodes.Factories
{
	/// <summary>
	/// Lays copies of the template in a grid: <see cref="WidthCount"/> copies
	/// <see cref="WidthStep"/> apart along <see cref="WidthDirection"/> in each of
	/// <see cref="DepthCount"/> rows <see cref="DepthStep"/> apart along
	/// <see cref="DepthDirection"/>, starting at the origin of the node. Each copy is turned by
	/// <see cref="ItemRotation"/> before it is put in place.
	/// </summary>
	public class GridNodeFactory<V> : SceneNodeFactory<V>
		where V : struct
	{
		public static readonly IProperty WidthCountProperty;
		public static readonly IProperty DepthCountProperty;
		public static readonly IProperty WidthStepProperty;
		public static readonly IProperty DepthStepProperty;
		public static readonly IProperty ItemRotationProperty;

		int _widthCount = 1;
		int _depthCount = 1;
		double _widthStep = 1;
		double _depthStep = 1;
		V _widthDirection;
		V _depthDirection;
		ITransformation<V, double> _itemRotation;

		static GridNodeFactory()
		{
			WidthCountProperty = Property(nameof(WidthCount), "Group_GridNodeFactoryProperties");
			DepthCountProperty = Property(nameof(DepthCount), "Group_GridNodeFactoryProperties");
			WidthStepProperty = Property(nameof(WidthStep), "Group_GridNodeFactoryStepProperties");
			DepthStepProperty = Property(nameof(DepthStep), "Group_GridNodeFactoryStepProperties");
			ItemRotationProperty = Property(nameof(ItemRotation), "Group_GridNodeFactoryProperties");
		}

		static IProperty Property(string name, string group)
		{
			IProperty property = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<GridNodeFactory<V>>(name, true, false, new ResourceValue<string>(name));
			LorsaRa.Common.Metadata.Group[property.Metadata] = new ResourceValue<string>(group);
			return property;
		}

		protected GridNodeFactory()
		{
		}

		public GridNodeFactory(V widthDirection, V depthDirection)
		{
			_widthDirection = widthDirection;
			_depthDirection = depthDirection;
		}

		#region Layout

		public int WidthCount
		{
			get => _widthCount;
			set => SetValue(nameof(WidthCount), value != _widthCount, value, ref _widthCount);
		}

		public int DepthCount
		{
			get => _depthCount;
			set => SetValue(nameof(DepthCount), value != _depthCount, value, ref _depthCount);
		}

		public double WidthStep
		{
			get => _widthStep;
			set => SetValue(nameof(WidthStep), value != _widthStep, value, ref _widthStep);
		}

		public double DepthStep
		{
			get => _depthStep;
			set => SetValue(nameof(DepthStep), value != _depthStep, value, ref _depthStep);
		}

		public V WidthDirection
		{
			get => _widthDirection;
			set => SetValue(nameof(WidthDirection), !value.Equals(_widthDirection), value, ref _widthDirection);
		}

		public V DepthDirection
		{
			get => _depthDirection;
			set => SetValue(nameof(DepthDirection), !value.Equals(_depthDirection), value, ref _depthDirection);
		}

		/// <summary>
		/// The turn of each copy about its own origin; null for none.
		/// </summary>
		public ITransformation<V, double> ItemRotation
		{
			get => _itemRotation;
			set => SetValue(nameof(ItemRotation), !Equals(value, _itemRotation), value, ref _itemRotation);
		}

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[]
		{
			WidthCountProperty, DepthCountProperty, WidthStepProperty, DepthStepProperty, ItemRotationProperty,
		});

		/// <summary>
		/// The transformation of the copy at <paramref name="x"/> along the width and
		/// <paramref name="y"/> along the depth.
		/// </summary>
		public virtual ITransformation<V, double> CreateTransformation(double x, double y)
		{
			var translation = LorsaRa.Modelling.Scene.Helper.Translation(VectorOps.Combine(_widthDirection, x, _depthDirection, y));
			return _itemRotation == null ? translation : _itemRotation.Append(translation);
		}

		protected override void DoRegenerate()
		{
			var context = new SceneNodeCloningContext(false, false);
			for (int j = 0; j < _depthCount; j++)
			{
				for (int i = 0; i < _widthCount; i++)
				{
					var child = CloneTemplate(context);
					child.Transformation = CreateTransformation(i * _widthStep, j * _depthStep);
					Children.Add(child);
				}
			}
		}

		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);
			switch (propertyName)
			{
				case nameof(WidthCount):
				case nameof(DepthCount):
				case nameof(WidthStep):
				case nameof(DepthStep):
				case nameof(WidthDirection):
				case nameof(DepthDirection):
				case nameof(ItemRotation):
					Regenerate();
					break;
			}
		}

		/// <summary>
		/// Sets the counts and steps that spread <paramref name="count"/> copies evenly over a
		/// rectangle of <paramref name="surfaceSize"/> (width along the width direction, height
		/// along the depth direction), each copy in the middle of a cell of its own. With
		/// <paramref name="fitItems"/> a row takes no more copies of
		/// <paramref name="itemSize"/> than fit side by side.
		/// </summary>
		protected void DoDeploy(int count, Size2 surfaceSize, Size2 itemSize, bool fitItems)
		{
			if (count <= 0 || surfaceSize.IsNaN || surfaceSize.Width <= 0 || surfaceSize.Height <= 0)
			{
				return;
			}
			// The columns and rows keep the proportion of the surface: 12 copies on 8 × 6 give 4 × 3.
			int widthCount = System.Math.Max(1, (int)System.Math.Round(System.Math.Sqrt(count * surfaceSize.Width / surfaceSize.Height)));
			widthCount = System.Math.Min(widthCount, count);
			if (fitItems && itemSize.Width > 0)
			{
				while (widthCount > 1 && widthCount * itemSize.Width > surfaceSize.Width)
				{
					widthCount--;
				}
			}
			int depthCount = (count + widthCount - 1) / widthCount;
			bool skip = SkipRegeneration;
			SkipRegeneration = true;
			WidthCount = widthCount;
			DepthCount = depthCount;
			WidthStep = surfaceSize.Width / widthCount;
			DepthStep = surfaceSize.Height / depthCount;
			SkipRegeneration = skip;
		}

		#endregion

		#region Rows and columns

		/// <summary>
		/// One grid of one row for each row of this grid, in the places of the rows.
		/// </summary>
		public virtual GridNodeFactory<V>[] ToRows()
		{
			var rows = new GridNodeFactory<V>[_depthCount];
			for (int j = 0; j < _depthCount; j++)
			{
				var row = (GridNodeFactory<V>)Clone();
				row.DepthCount = 1;
				row.Transformation = LorsaRa.Modelling.Scene.Helper.Translation(VectorOps.Combine(_widthDirection, 0, _depthDirection, j * _depthStep)).AppendIfNotNull(Transformation);
				rows[j] = row;
			}
			return rows;
		}

		/// <summary>
		/// One grid of one column for each column of this grid, in the places of the columns.
		/// </summary>
		public virtual GridNodeFactory<V>[] ToColumns()
		{
			var columns = new GridNodeFactory<V>[_widthCount];
			for (int i = 0; i < _widthCount; i++)
			{
				var column = (GridNodeFactory<V>)Clone();
				column.WidthCount = 1;
				column.Transformation = LorsaRa.Modelling.Scene.Helper.Translation(VectorOps.Combine(_widthDirection, i * _widthStep, _depthDirection, 0)).AppendIfNotNull(Transformation);
				columns[i] = column;
			}
			return columns;
		}

		#endregion

		#region Serialization

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddValueType(_widthCount, nameof(WidthCount));
			data.AddValueType(_depthCount, nameof(DepthCount));
			data.AddValueType(_widthStep, nameof(WidthStep));
			data.AddValueType(_depthStep, nameof(DepthStep));
			data.AddValueType(_widthDirection, nameof(WidthDirection));
			data.AddValueType(_depthDirection, nameof(DepthDirection));
			if (_itemRotation != null)
			{
				data.Add(_itemRotation, nameof(ItemRotation));
			}
		}

		public new abstract class Activator : SceneNodeFactory<V>.Activator
		{
			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var factory = (GridNodeFactory<V>)item;
				factory._widthCount = data.GetPropertyValue(nameof(WidthCount), 1);
				factory._depthCount = data.GetPropertyValue(nameof(DepthCount), 1);
				factory._widthStep = data.GetPropertyValue(nameof(WidthStep), 1.0);
				factory._depthStep = data.GetPropertyValue(nameof(DepthStep), 1.0);
				factory._widthDirection = data.GetPropertyValue(nameof(WidthDirection), factory._widthDirection);
				factory._depthDirection = data.GetPropertyValue(nameof(DepthDirection), factory._depthDirection);
				factory._itemRotation = data.GetPropertyValue<ITransformation<V, double>>(nameof(ItemRotation));
			}
		}

		#endregion
	}
}

namespace LorsaRa.Modelling.Scene.Nodes.Factories.D3
{
	/// <summary>
	/// A node of the space made of copies of a template.
	/// </summary>
	public class SceneNodeFactory : SceneNodeFactory<Vector3>
	{
		public new class Activator : SceneNodeFactory<Vector3>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new SceneNodeFactory();
		}
	}

	/// <summary>
	/// A grid of copies of a node of the space.
	/// </summary>
	public class GridNodeFactory : GridNodeFactory<Vector3>
	{
		/// <summary>
		/// The key of the command that makes a grid of copies of a node (and of its icon).
		/// </summary>
		public const string CreateGridNodeObject = nameof(CreateGridNodeObject);

		protected GridNodeFactory()
			: base(Vector3.E1, Vector3.E3Negated)
		{
		}

		public GridNodeFactory(Vector3 widthDirection, Vector3 depthDirection)
			: base(widthDirection, depthDirection)
		{
		}

		public new class Activator : GridNodeFactory<Vector3>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new GridNodeFactory();
		}
	}
}

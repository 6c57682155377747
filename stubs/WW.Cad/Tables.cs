// Stand-in for the tables part of the WW CAD library (WW.Cad.Model.Tables): layers and blocks
// of a drawing and their collections, keyed by name (case-insensitive, as DXF names are).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using WW.Cad.Model.Entities;
using WW.Math;

namespace WW.Cad.Model.Tables
{
	public class DxfLayer
	{
		public DxfLayer(string name)
		{
			Name = name ?? throw new ArgumentNullException(nameof(name));
		}

		public string Name { get; private set; }

		public Color Color { get; set; } = Color.CreateFromColorIndex(7);

		/// <summary>False when the layer is off (its colour index is written negative).</summary>
		public bool Enabled { get; set; } = true;
	}

	/// <summary>A named group of entities that inserts place, relative to its base point.</summary>
	public class DxfBlock
	{
		public DxfBlock(string name)
		{
			Name = name ?? throw new ArgumentNullException(nameof(name));
			Entities = new List<DxfEntity>();
		}

		public string Name { get; private set; }

		public Point3D BasePoint { get; set; }

		public DrawingUnits BlockUnits { get; set; }

		public List<DxfEntity> Entities { get; private set; }

		public IEnumerable<DxfAttributeDefinition> GetAttributeDefinitions()
		{
			return Entities.OfType<DxfAttributeDefinition>();
		}
	}

	public class DxfLayerCollection : KeyedCollection<string, DxfLayer>
	{
		public DxfLayerCollection() : base(StringComparer.OrdinalIgnoreCase)
		{
		}

		protected override string GetKeyForItem(DxfLayer item)
		{
			return item.Name;
		}
	}

	public class DxfBlockCollection : KeyedCollection<string, DxfBlock>
	{
		public DxfBlockCollection() : base(StringComparer.OrdinalIgnoreCase)
		{
		}

		protected override string GetKeyForItem(DxfBlock item)
		{
			return item.Name;
		}
	}
}

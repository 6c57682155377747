// Stand-in for the model part of the WW CAD library (WW.Cad.Model): a drawing in memory (header,
// layers, blocks, model space entities), its drawing units and colours, and the cloning of
// entities from one drawing into another. Files go in and out through WW.Cad.IO.
using System;
using System.Collections.Generic;
using WW.Cad.Model.Entities;
using WW.Cad.Model.Tables;
using WW.Math;

namespace WW.Cad.Model
{
	/// <summary>The drawing units (the DXF header variable $INSUNITS), by their DXF codes.</summary>
	public enum DrawingUnits
	{
		Unspecified = 0,
		Inches = 1,
		Feet = 2,
		Miles = 3,
		Millimeters = 4,
		Centimeters = 5,
		Meters = 6,
		Kilometers = 7,
		Microinches = 8,
		Mils = 9,
		Yards = 10,
		Angstroms = 11,
		Nanometers = 12,
		Microns = 13,
		Decimeters = 14,
		Decameters = 15,
		Hectometers = 16,
		Gigameters = 17,
		AstronomicalUnits = 18,
		LightYears = 19,
		Parsecs = 20,
	}

	/// <summary>The header variables of a drawing that this library reads and writes.</summary>
	public class DxfHeader
	{
		public DrawingUnits InsUnits { get; set; }

		/// <summary>$LTSCALE, the global line type scale.</summary>
		public double LineTypeScale { get; set; } = 1;

		internal Point3D ExtMin { get; set; }

		internal Point3D ExtMax { get; set; }
	}

	/// <summary>
	/// A colour of a layer: an index into the AutoCAD colour index (1 to 255), or a true colour.
	/// </summary>
	public struct Color
	{
		private readonly short _index;
		private readonly int _rgb;

		private Color(short index, int rgb)
		{
			_index = index;
			_rgb = rgb;
		}

		public static Color CreateFromColorIndex(short index)
		{
			return new Color(index, 0);
		}

		public static Color CreateFromRgb(byte r, byte g, byte b)
		{
			return new Color(-1, (r << 16) | (g << 8) | b);
		}

		/// <summary>True when the colour is an index; then <see cref="ColorIndex"/> holds it.</summary>
		public bool IsIndexed => _index >= 0;

		public short ColorIndex => _index;

		/// <summary>The colour as 0xRRGGBB; an index is looked up in the AutoCAD colour index.</summary>
		public int Rgb => IsIndexed ? IndexToRgb(_index) : _rgb;

		public byte R => (byte)(Rgb >> 16);

		public byte G => (byte)(Rgb >> 8);

		public byte B => (byte)Rgb;

		/// <summary>
		/// The AutoCAD colour index: 1 to 9 the named colours, 10 to 249 24 hues in steps of 15° with
		/// five shades each, full and pale, 250 to 255 greys.
		/// </summary>
		internal static int IndexToRgb(int index)
		{
			switch (index)
			{
				case 1: return 0xFF0000;
				case 2: return 0xFFFF00;
				case 3: return 0x00FF00;
				case 4: return 0x00FFFF;
				case 5: return 0x0000FF;
				case 6: return 0xFF00FF;
				case 7: return 0xFFFFFF;
				case 8: return 0x808080;
				case 9: return 0xC0C0C0;
			}
			if (index >= 250 && index <= 255)
			{
				int g = 51 + (index - 250) * 204 / 5;
				return (g << 16) | (g << 8) | g;
			}
			if (index < 10 || index > 255)
				return 0xFFFFFF;

			double hue = (index / 10 - 1) * 15.0;
			double[] values = { 1.0, 0.8, 0.6, 0.5, 0.3 };
			double value = values[(index % 10) / 2];
			double saturation = index % 2 == 0 ? 1.0 : 0.5;
			double c = value * saturation;
			double x = c * (1 - System.Math.Abs(hue / 60 % 2 - 1));
			double m = value - c;
			double r, gr, b;
			if (hue < 60) { r = c; gr = x; b = 0; }
			else if (hue < 120) { r = x; gr = c; b = 0; }
			else if (hue < 180) { r = 0; gr = c; b = x; }
			else if (hue < 240) { r = 0; gr = x; b = c; }
			else if (hue < 300) { r = x; gr = 0; b = c; }
			else { r = c; gr = 0; b = x; }
			int R = (int)System.Math.Round((r + m) * 255), G = (int)System.Math.Round((gr + m) * 255), B = (int)System.Math.Round((b + m) * 255);
			return (R << 16) | (G << 8) | B;
		}
	}

	/// <summary>A drawing: header, layers, blocks and the entities of model space.</summary>
	public class DxfModel : IDisposable
	{
		public DxfModel()
		{
			Header = new DxfHeader();
			Layers = new DxfLayerCollection();
			Blocks = new DxfBlockCollection();
			Entities = new List<DxfEntity>();
			// Every drawing has layer 0.
			Layers.Add(new DxfLayer("0"));
		}

		public DxfHeader Header { get; private set; }

		/// <summary>The file the drawing was read from; null for a new drawing.</summary>
		public string Filename { get; set; }

		public DxfLayerCollection Layers { get; private set; }

		public DxfBlockCollection Blocks { get; private set; }

		public List<DxfEntity> Entities { get; private set; }

		/// <summary>
		/// Sets the drawing extents to the bounds of the model space entities, so that the view a
		/// written file opens with shows them all.
		/// </summary>
		public void ZoomExtents()
		{
			var bounds = new Bounds();
			foreach (DxfEntity entity in Entities)
				entity.AddToBounds(bounds, new Transformation4D(Matrix4D.Identity));
			if (bounds.IsEmpty)
			{
				Header.ExtMin = new Point3D();
				Header.ExtMax = new Point3D();
				return;
			}
			Header.ExtMin = bounds.Min;
			Header.ExtMax = bounds.Max;
		}

		public void Dispose()
		{
		}
	}

	/// <summary>How the references of cloned entities to layers and blocks are resolved.</summary>
	public enum ReferenceResolutionType
	{
		/// <summary>
		/// Within the target drawing: a layer or block is taken by name from it, and one it lacks
		/// is copied into it by <see cref="CloneContext.ResolveReferences"/>.
		/// </summary>
		InternalOnly,
	}

	/// <summary>The state of cloning entities from one drawing into another.</summary>
	public class CloneContext
	{
		private readonly Dictionary<string, DxfLayer> _newLayers = new Dictionary<string, DxfLayer>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, DxfBlock> _newBlocks = new Dictionary<string, DxfBlock>(StringComparer.OrdinalIgnoreCase);

		public CloneContext(DxfModel sourceModel, DxfModel targetModel, ReferenceResolutionType referenceResolution)
		{
			TargetModel = targetModel;
		}

		internal DxfModel TargetModel { get; private set; }

		/// <summary>Adds the layers and blocks that the clones refer to and the target lacked.</summary>
		public void ResolveReferences()
		{
			foreach (DxfLayer layer in _newLayers.Values)
			{
				if (!TargetModel.Layers.Contains(layer.Name))
					TargetModel.Layers.Add(layer);
			}
			foreach (DxfBlock block in _newBlocks.Values)
			{
				if (!TargetModel.Blocks.Contains(block.Name))
					TargetModel.Blocks.Add(block);
			}
			_newLayers.Clear();
			_newBlocks.Clear();
		}

		internal DxfLayer Map(DxfLayer layer)
		{
			if (layer == null)
				return null;
			if (TargetModel.Layers.TryGetValue(layer.Name, out DxfLayer existing))
				return existing;
			if (!_newLayers.TryGetValue(layer.Name, out DxfLayer copy))
			{
				copy = new DxfLayer(layer.Name) { Color = layer.Color, Enabled = layer.Enabled };
				_newLayers.Add(copy.Name, copy);
			}
			return copy;
		}

		internal DxfBlock Map(DxfBlock block)
		{
			if (block == null)
				return null;
			if (TargetModel.Blocks.TryGetValue(block.Name, out DxfBlock existing))
				return existing;
			if (!_newBlocks.TryGetValue(block.Name, out DxfBlock copy))
			{
				copy = new DxfBlock(block.Name) { BasePoint = block.BasePoint, BlockUnits = block.BlockUnits };
				_newBlocks.Add(copy.Name, copy);
				foreach (DxfEntity entity in block.Entities)
					copy.Entities.Add((DxfEntity)entity.Clone(this));
			}
			return copy;
		}
	}

	/// <summary>An axis-aligned box that grows by points.</summary>
	internal class Bounds
	{
		public Point3D Min = new Point3D(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
		public Point3D Max = new Point3D(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);

		public bool IsEmpty => Min.X > Max.X;

		public void Add(Point3D p)
		{
			Min = new Point3D(System.Math.Min(Min.X, p.X), System.Math.Min(Min.Y, p.Y), System.Math.Min(Min.Z, p.Z));
			Max = new Point3D(System.Math.Max(Max.X, p.X), System.Math.Max(Max.Y, p.Y), System.Math.Max(Max.Z, p.Z));
		}
	}
}

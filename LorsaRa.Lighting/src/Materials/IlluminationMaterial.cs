/*
 * Describes a lighting surface material that carries two per-channel spectra beside its fill
 * brush: a reflectance spectrum and a transparency spectrum. The color constructors build both
 * from the brush color and opacity through UpdateSpectrum. UpdateSpectrum rescales the color to a
 * target average and spreads any channel overflow above 1 onto the other channels. The
 * luminescence constructors instead take the reflectance spectrum from the color with its HSL
 * lightness replaced. Serialize writes both spectra after the base data, and the nested Activator
 * creates an empty instance and reads them back under the same names, so the two must stay in
 * step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Materials;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Common.Colors;
using modelling = LorsaRa.Modelling.Materials;
using LorsaRa.Common.Collections;

namespace LorsaRa.Lighting.Materials
{
	/// <summary>
	/// Both spectra are set once, at construction or in FillProperties, and nothing in this class
	/// changes them afterwards.
	/// </summary>
	public class IlluminationMaterial : SurfaceMaterial<Vector3>, IIlluminationMaterial
	{
		#region Properties

		public static readonly IProperty RefractiveIndexProperty, ShininessProperty;
		public static readonly IProperty ReflectanceProperty, ReflectanceSpectrumProperty;

		#endregion

		#region Fields
		private Vector3 _reflectanceSpectrum;
		private Vector3 _transparencySpectrum;
		#endregion



		static IlluminationMaterial()
		{
			// These descriptors are exposed through AvailableProperties, and ReflectanceSpectrum
			// is registered read-only to match its getter-only property.
			RefractiveIndexProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<IlluminationMaterial>("RefractiveIndex", true, false, new ResourceValue<string>("RefractiveIndex"));
			ShininessProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<IlluminationMaterial>("Shininess", true, false, new ResourceValue<string>("Shininess"));
			ReflectanceProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<IlluminationMaterial>("Reflectance", true, true, new ResourceValue<string>("Reflectance"));
			ReflectanceSpectrumProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOfReadOnly<IlluminationMaterial>("ReflectanceSpectrum", new ResourceValue<string>("ReflectanceSpectrum"));
		}

		/// <summary>
		/// Called only from Activator.CreateObject, and the spectrum fields stay unset until
		/// FillProperties runs.
		/// </summary>
		private IlluminationMaterial() { }

		/// <summary>
		/// Transparency 0 gives a fully opaque brush, since the brush opacity is 1 - transparency.
		/// </summary>
		public IlluminationMaterial(ColorScRGB color, ISurfaceMeshParameters<Vector3> meshParameters, double transparency = 0)
			: this(SurfaceModes.Fill, color, meshParameters, transparency)
		{
		}

		public IlluminationMaterial(SurfaceModes mode, ColorScRGB color, ISurfaceMeshParameters<Vector3> meshParameters, double transparency = 0)
			: base(mode, new ColorBrush(color, 1 - transparency, true), meshParameters, null)
		{
			// Both updates read Color and Opacity back from the brush that the base constructor
			// stored, so they must run after it. Example: a color whose vector is (1,0,0) has
			// reflectance 0.2125, and UpdateSpectrum scales it to (3,0,0)*0.2125 = (0.6375,0,0).
			UpdateTransparencySpectrum();
			UpdateReflectanceSpectrum();
		}

		public IlluminationMaterial(ColorScRGB color, ISurfaceMeshParameters<Vector3> meshParameters, double luminescence, double opacity)
			: base(SurfaceModes.Fill, new ColorBrush(color, opacity, true), meshParameters, null)
		{
			// Luminescence is capped at the opacity, so luminance never exceeds the
			// non-transparent share; for example, opacity 0.6 caps luminescence at 0.6.
			double planarTransparency = 1 - opacity;
			if (planarTransparency > (1 - luminescence))
			{
				luminescence = (1 - planarTransparency);
			}
			// The reflectance spectrum is the color with its HSL lightness set to the capped
			// luminescence, used directly without UpdateSpectrum. The transparency spectrum still
			// comes from the brush color and opacity.
			var cl = UpdateUsingLuminescence(luminescence, color);
			this._reflectanceSpectrum = new Vector3(cl.R, cl.G, cl.B);
			UpdateTransparencySpectrum();
		}

		/// <summary>
		/// Works like the four-argument luminescence constructor, with a chosen mode and an
		/// optional wire passed to the base.
		/// </summary>
		public IlluminationMaterial(SurfaceModes mode, ColorScRGB color, ISurfaceMeshParameters<Vector3> meshParameters, double luminescence, double opacity, CurveMaterial<Vector3> wire = null)
			: base(mode, new ColorBrush(color, opacity, true), meshParameters, wire)
		{
			double planarTransparency = 1 - opacity;
			if (planarTransparency > (1 - luminescence))
			{
				luminescence = (1 - planarTransparency);
			}
			var cl = UpdateUsingLuminescence(luminescence, color);
			this._reflectanceSpectrum = new Vector3(cl.R, cl.G, cl.B);
			UpdateTransparencySpectrum();
		}

		/// <summary>
		/// Stores both spectra exactly as given with no recomputation, so they need not agree with
		/// fill, and CloneWithChange relies on this to keep the source's spectra.
		/// </summary>
		public IlluminationMaterial(SurfaceModes mode, IBrush fill, ISurfaceMeshParameters<Vector3> meshParameters, Vector3 reflectanceSpectrum, Vector3 transparencySpectrum, CurveMaterial<Vector3> wire = null)
			: base(mode, fill, meshParameters, wire)
		{
			this._reflectanceSpectrum = reflectanceSpectrum;
			this._transparencySpectrum = transparencySpectrum;
		}

		#region Properties

		public ColorScRGB Color
		{
			get
			{
				double alpha;
				ColorScRGB color;
				// The brush's alpha is dropped here because Opacity reads it from Fill instead,
				// and this cast needs Fill to be a ColorBrush.
				ColorHelper.ToAScRGB((this.Fill as ColorBrush).Color, out alpha, out color);
				return color;
			}
		}

		public Vector3 ReflectanceSpectrum
		{
			get
			{
				return _reflectanceSpectrum;
			}
		}

		public Vector3 TransparencySpectrum
		{
			get
			{
				return this._transparencySpectrum;
			}
		}

		public double Reflectance
		{
			get
			{
				// Computed from the stored spectrum on each read, so it is the weighted sum of the
				// spectrum, not of Color.
				return IlluminationMaterial.ComputeReflectance(this.ReflectanceSpectrum);
			}
		}

		public double Opacity
		{
			get
			{
				return this.Fill.Opacity;
			}
		}

		public override IEnumerable<IProperty> AvailableProperties
		{
			get
			{
				// The four lighting properties are appended after the base class's properties.
				return LorsaRa.Common.Collections.Helper.Concat<IProperty>(base.AvailableProperties, new IProperty[] { RefractiveIndexProperty, ShininessProperty, ReflectanceProperty, ReflectanceSpectrumProperty });
			}
		}

		#endregion

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			// These names must match the ones read in Activator.FillProperties.
			data.AddValueType(this._reflectanceSpectrum, "ReflectanceSpectrum");
			data.AddValueType(this._transparencySpectrum, "TransparencySpectrum");
		}

		public IlluminationMaterial CloneWithChange(modelling.SurfaceModes mode, CurveMaterial<Vector3> wire)
		{
			// A null wire keeps the current one, the same Fill and MeshParameters are passed on,
			// and the spectra are reused unchanged.
			return new IlluminationMaterial(mode, this.Fill, this.MeshParameters, this._reflectanceSpectrum, this._transparencySpectrum, wire ?? this.Wire);
		}

		private void UpdateTransparencySpectrum()
		{
			// The transparency fraction is 1 - Opacity, so an opaque brush gives ratio 0 and thus
			// an all-zero spectrum.
			this._transparencySpectrum = UpdateSpectrum(1 - this.Opacity, Helper.ToVector(Color));
		}

		private void UpdateReflectanceSpectrum()
		{
			this._reflectanceSpectrum = UpdateSpectrum(IlluminationMaterial.ComputeReflectance(Helper.ToVector(this.Color)), Helper.ToVector(this.Color));
		}

		/// <summary>
		/// Scales color so its components average 1, multiplies by ratio, then pushes any excess
		/// over 1 to the smaller channels in proportion to their size. A zero color gives a gray
		/// spectrum.
		/// </summary>
		public static Vector3 UpdateSpectrum(double ratio, Vector3 color)
		{
			// This early return also avoids dividing by a zero component sum below.
			if (color.IsZero)
			{
				return new Vector3(ratio, ratio, ratio);
			}
			// Example: color (2,1,1) with ratio 0.9 becomes (1.5,0.75,0.75)*0.9 =
			// (1.35,0.675,0.675).
			color *= 3.0 / color.SumComponent();
			color *= ratio;

			var values = new Tuple<int, double>[3];
			for (int i = 0; i < 3; ++i)
			{
				values[i] = new Tuple<int, double>(i, color[i]);
			}

			// Sorting by value while keeping each original index lets the redistribution treat
			// smallest, middle and largest in turn and still write results back to their own
			// channels.
			Array.Sort(values, (x, y) => x.Item2.CompareTo(y.Item2));
			// Continuing the example: the 0.35 excess is split evenly between the two others,
			// giving (1,0.85,0.85) with the sum of 2.7 kept.
			if (values[2].Item2 > 1)
			{
				double rest = values[2].Item2 - 1;
				values[2] = new Tuple<int, double>(values[2].Item1, 1);
				double things = values[1].Item2 + values[0].Item2;
				double value1, value2;
				if (things > 0)
				{
					value1 = values[1].Item2 / things;
					value2 = values[0].Item2 / things;
				}
				else
				{
					// When both smaller channels are zero, the excess is shared equally between
					// them.
					value1 = 0.5;
					value2 = 0.5;
				}

				values[1] = new Tuple<int, double>(values[1].Item1, values[1].Item2 + rest * value1);
				values[0] = new Tuple<int, double>(values[0].Item1, values[0].Item2 + rest * value2);

				// A second overflow goes wholly to the smallest channel. This can still exceed 1
				// only when ratio is above 1.
				if (values[1].Item2 > 1)
				{
					rest = values[1].Item2 - 1;
					values[1] = new Tuple<int, double>(values[1].Item1, 1);
					values[0] = new Tuple<int, double>(values[0].Item1, values[0].Item2 + rest);
				}
			}

			// The indexer initializer puts each value back at its original channel index, which
			// undoes the sort.
			var result = new Vector3()
			{
				[values[0].Item1] = values[0].Item2,
				[values[1].Item1] = values[1].Item2,
				[values[2].Item1] = values[2].Item2
			};
			return result;
		}

		public static double ComputeReflectance(Vector3 color)
		{
			// Luminance weights for the X1, X2, X3 channels, used as the scalar reflectance.
			return 0.2125 * color.X1 + 0.7154 * color.X2 + 0.0721 * color.X3;
		}

		public static Vector3 UpdateSpectrum(double ratio, ColorScRGB color)
		{
			// Converts the color to a vector and defers to the Vector3 overload.
			return IlluminationMaterial.UpdateSpectrum(ratio, Helper.ToVector(color));
		}

		public static ColorScRGB UpdateUsingLuminescence(double luminescence, ColorScRGB color)
		{
			// Only lightness changes while hue and saturation are kept, so in HSL terms
			// luminescence 1 gives white and 0 gives black.
			ColorHSL clHSL = new ColorHSL(color);
			clHSL.L = luminescence;
			return clHSL.ColorScRGB;
		}

		public new class Activator : SurfaceMaterial<Vector3>.Activator
		{
			public override object CreateObject(IDeserializationData data)
			{
				// The private constructor leaves the spectra unset, and FillProperties fills them
				// after base.FillProperties has run.
				return new IlluminationMaterial();
			}

			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var material = item as IlluminationMaterial;
				(item as IlluminationMaterial)._reflectanceSpectrum = data.GetPropertyValue("ReflectanceSpectrum", default(Vector3));
				material._transparencySpectrum = data.GetPropertyValue("TransparencySpectrum", Vector3.Zero);
			}
		}
	}
}

// Part of the renderer stand-in: the viewer of the illuminated meshes, which colours their points
// by the computed illuminance. The range and the channel shown are kept; the stand-in device
// draws nothing.
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;
using SharpDX.Direct3D9;
using VertexDeclaration = LorsaRa.Modelling.Scene.Viewers.VertexDeclaration;

namespace LorsaRa.Lighting.Sharpdx.Direct3D9.Viewers
{
	/// <summary>
	/// Draws the meshes with illuminance values in false colours between <see cref="MinValue"/>
	/// and <see cref="MaxValue"/>.
	/// </summary>
	public class IlluminatedMeshViewer : GeometryViewer<Vector3>
	{
		static readonly EffectHandle MinValueHandle = new EffectHandle("g_MinValue");
		static readonly EffectHandle MaxValueHandle = new EffectHandle("g_MaxValue");
		static readonly EffectHandle DisplayTypeHandle = new EffectHandle("g_DisplayType");

		/// <param name="displayType">What is shown: 0 the illuminance, 2 the intensity.</param>
		/// <param name="showsValues">True when the viewer may label the points with their values.</param>
		public IlluminatedMeshViewer(string effectPath, int sortOrder, int displayType, bool showsValues = false, bool useWithTransparency = false)
			: base(new VertexDeclaration(LorsaRa.Modelling.Sharpdx.Helper.PositionsElement, LorsaRa.Modelling.Sharpdx.Helper.NormalsElement), effectPath, sortOrder, useWithTransparency, null)
		{
			DisplayType = displayType;
			ShowsValues = showsValues;
		}

		public int DisplayType { get; }

		public bool ShowsValues { get; }

		/// <summary>
		/// The channel of the meshes with the values shown.
		/// </summary>
		public string ChannelName { get; set; } = "CompoundIllumination";

		/// <summary>
		/// The value shown in the first colour of the scale.
		/// </summary>
		public Vector3 MinValue { get; set; }

		/// <summary>
		/// The value shown in the last colour of the scale.
		/// </summary>
		public Vector3 MaxValue { get; set; } = new Vector3(1000.0);

		/// <summary>
		/// True labels the points with a positive value with their luminance instead of colouring them.
		/// </summary>
		public bool ShowLuminanceValues { get; set; }

		public override void SetData(Device device, Effect effect, SceneViewer<Vector3> sceneViewer, int pass)
		{
			base.SetData(device, effect, sceneViewer, pass);
			effect.SetValue(MinValueHandle, LorsaRa.Modelling.Sharpdx.Helper.ToSharpDXVector(MinValue));
			effect.SetValue(MaxValueHandle, LorsaRa.Modelling.Sharpdx.Helper.ToSharpDXVector(MaxValue));
			effect.SetValue(DisplayTypeHandle, DisplayType);
		}
	}
}

using System;
using LorsaRa.Common.Events;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.IO.WWCAD;
using LorsaRa.Modelling.Scene.Nodes;
using WW.Cad.Model;

namespace LorsaRa.Modelling.IO
{
	/// <summary>
	/// Brings CAD drawings into scenes and tells when a drawing file changes.
	/// </summary>
	public interface ICADDrawingService
	{
		/// <summary>
		/// Raised with the name of a drawing file that changed on the disk.
		/// </summary>
		event EventHandler<ValueEventArgs<string>> CADDrawingChanged;

		/// <summary>
		/// The drawing of the file <paramref name="path"/> as a scene node placed by
		/// <paramref name="transformation"/>; null when it cannot be read.
		/// </summary>
		/// <param name="colorFactory">Turns the colours of the drawing into scene colours; null keeps them.</param>
		/// <param name="units">The units of the drawing; unspecified takes those the drawing names.</param>
		ISceneNode<Vector3> ImportCADDrawing(string path, ITransformation<Vector3, double> transformation, IColorFactory colorFactory = null, DrawingUnits units = DrawingUnits.Unspecified);

		/// <summary>
		/// Watches the file of the drawing <paramref name="dxfNode"/> (its tag), so that
		/// <see cref="CADDrawingChanged"/> tells when it changes.
		/// </summary>
		void StartObservingDxfFile(ISceneNode<Vector3> dxfNode);

		/// <summary>
		/// Stops watching the drawing files.
		/// </summary>
		void ClearDxfWatchers();
	}
}

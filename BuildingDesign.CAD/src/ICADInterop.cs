using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra;

namespace BuildingDesign.CAD
{
	/// <summary>
	/// A connection to a CAD drawing: a running CAD program (<see cref="CADInterop"/>) or a drawing
	/// file (<see cref="DXFCADInterop"/>). Points go in and out as flat arrays of drawing coordinates
	/// (x, y, z triples).
	/// </summary>
	public interface ICADInterop
	{
		/// <summary>
		/// The length in metres of one drawing unit.
		/// </summary>
		double DimensionScale { get; }

		/// <summary>
		/// The drawing units of one unit of the exported tables and texts.
		/// </summary>
		double DwgScale { get; }

		/// <summary>
		/// The drawing, reached by late binding.
		/// </summary>
		dynamic Document { get; }

		string Name { get; }

		/// <summary>
		/// The placement of the user coordinate system in the world, in model axes.
		/// </summary>
		MatrixD3 UCSTransformation { get; }

		bool TryAttach();

		void Detach();

		IDisposable FocusCad();

		void SwitchToCad();

		void Undo();

		bool IsOrthoCameraRotated();

		object GetVariable(string variableName);

		void SetVariable(string variableName, object value);

		void SendCommand(string command);

		double[] GetPoint(string message);

		double[] GetPoint(double[] point, string message);

		double[] GetCorner(double[] point, string message);

		Vector3 GetOnePoint(string message);

		Vector3[] GetTwoPoints();

		Vector3[] GetTwoCorners();

		Task<Vector3[]> GetPointsAsync();

		Task<Vector3[]> GetPointsFromPolylineAsync();

		double[] AddCADPoint(double[] point, double xplus, double yplus, double zplus);

		double[] CreateCADPoints(IList<Vector3> points);

		object AddLine(double[] p1, double[] p2);

		object AddPolyline(double[] points);

		object AddText(double[] point, double height, string value);

		object AddMText(double[] point, double width, double height, string value);

		object InsertBlock(double[] point, string name, double xScale, double yScale, double zScale, double rotation);

		void SetInsertAttribute(object insert, int attributeIndex, string value, double height, double scaleFactor);

		void SetActiveLayer(string layerName);

		void SetColor(IColor color);

		void ZoomWindow(double[] p1, double[] p2);

		void ZoomScaled(double x, double y);
	}
}

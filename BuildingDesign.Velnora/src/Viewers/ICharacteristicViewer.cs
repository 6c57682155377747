using System.ComponentModel;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Viewers;

namespace BuildingDesign.Velnora.Viewers
{
	/// <summary>
	/// A viewer of the luminous intensity characteristics of luminaires; the characteristic is
	/// drawn enlarged by <see cref="Scale"/>, and a change of it is told through PropertyChanged.
	/// </summary>
	public interface ICharacteristicViewer : IGeometryViewer<Vector3>, INotifyPropertyChanged
	{
		double Scale { get; set; }
	}
}

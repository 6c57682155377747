namespace LorsaRa.Math.LinearAlgebra
{
	/// <summary>
	/// An object that can be moved by a transformation of its points.
	/// </summary>
	public interface ITransformable<V>
	{
		void Transform(ITransformation<V, double> transformation);
	}
}

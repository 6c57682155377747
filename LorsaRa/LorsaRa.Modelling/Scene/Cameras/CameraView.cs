namespace LorsaRa.Modelling.Scene
{
	/// <summary>
	/// The standard directions a camera looks from.
	/// </summary>
	public enum CameraView
	{
		Top,
		Bottom,
		Front,
		Back,
		Left,
		Right,
		Iso,
		Isometric,
		Axonometric1,
	}
}

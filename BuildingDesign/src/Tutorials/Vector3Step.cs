/*
 * A tutorial step that moves the cursor onto a fixed 3D point through the chapter's tutorial,
 * always reporting success.
 */
using LorsaRa.Math.LinearAlgebra;

namespace BuildingDesign.Tutorials
{
	public class Vector3Step : IStep
	{
		public Vector3Step(Vector3 position)
		{
			Position = position;
		}

		public Vector3 Position { get; private set; }

		public bool DoTheStep(Chapter chapter)
		{
			chapter.Tutorial.MoveCursorToPoint(Position);
			return true;
		}
	}
}

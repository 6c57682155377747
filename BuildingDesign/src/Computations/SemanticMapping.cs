namespace BuildingDesign.Computations
{
	/// <summary>
	/// The semantics of the model nodes that the light computation looks for.
	/// </summary>
	public static class SemanticMapping
	{
		public static readonly Semantic Room = new Semantic("Room");
		public static readonly Semantic Opening = new Semantic("Opening");
		public static readonly Semantic LuminescentGeometry = new Semantic(Project.Helper.LuminescentGeometrySemantic);
		public static readonly Semantic EvaluatedPointsGroup = new Semantic("EvaluatedPointsGroup");
		public static readonly Semantic EvaluatedPoint = new Semantic("EvaluatedPoint");

		/// <summary>
		/// A semantic, known by the name the nodes carry.
		/// </summary>
		public sealed class Semantic
		{
			public Semantic(string name)
			{
				Name = name;
			}

			public string Name { get; }
		}
	}
}

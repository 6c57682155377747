namespace LorsaRa.Modelling.Scene.Factories
{
	/// <summary>
	/// A way a factory takes the points of a node, such as the two opposite corners of a
	/// rectangle or two of its edges.
	/// </summary>
	public class FactoryMode
	{
		/// <summary>
		/// The first point is one corner, the second the opposite corner.
		/// </summary>
		public static readonly FactoryMode TwoCornersMode = new FactoryMode(nameof(TwoCornersMode), LorsaRa.Modelling.Properties.Resources.FactoryMode_TwoCorners);

		/// <summary>
		/// The first two points are the ends of an edge, the third sets the other edge.
		/// </summary>
		public static readonly FactoryMode TwoEdgesMode = new FactoryMode(nameof(TwoEdgesMode), LorsaRa.Modelling.Properties.Resources.FactoryMode_TwoEdges);

		public FactoryMode(string id, string name)
		{
			Id = id;
			Name = name;
		}

		public string Id { get; }

		public string Name { get; }

		public override string ToString() => Name;
	}
}

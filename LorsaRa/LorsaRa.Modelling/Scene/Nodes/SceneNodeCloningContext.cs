using System;
using LorsaRa.Common;

namespace LorsaRa.Modelling.Scene.Nodes
{
	/// <summary>
	/// How scene nodes are cloned: whether the clones get copies of the geometries and materials
	/// or share them with the originals, and how many levels of children are cloned. One context
	/// may serve many clones, such as the copies of one template.
	/// </summary>
	public class SceneNodeCloningContext
	{
		int _level;

		/// <param name="cloneGeometries">False lets the clones share the geometries of the originals.</param>
		/// <param name="cloneMaterials">False lets the clones share the materials of the originals.</param>
		/// <param name="childrenDepth">The number of levels of children cloned; negative clones all.</param>
		public SceneNodeCloningContext(bool cloneGeometries = true, bool cloneMaterials = true, int childrenDepth = -1)
		{
			CloneGeometries = cloneGeometries;
			CloneMaterials = cloneMaterials;
			ChildrenDepth = childrenDepth;
		}

		/// <summary>
		/// A context cloning the geometries and materials when <paramref name="clone"/> holds and
		/// sharing them otherwise.
		/// </summary>
		public static SceneNodeCloningContext with(bool clone) => new SceneNodeCloningContext(clone, clone);

		public bool CloneGeometries { get; }

		public bool CloneMaterials { get; }

		public int ChildrenDepth { get; }

		/// <summary>
		/// True when the children of the node being cloned are cloned too.
		/// </summary>
		public bool CloneChildren => ChildrenDepth < 0 || _level < ChildrenDepth;

		/// <summary>
		/// Marks the cloning of the children of a node until the result is disposed.
		/// </summary>
		public IDisposable EnterChildren()
		{
			_level++;
			return new Level(this);
		}

		/// <summary>
		/// The value for the clone: a copy when <paramref name="clone"/> holds, the value itself otherwise.
		/// </summary>
		public T CloneOrShare<T>(T value, bool clone) => clone ? value.CloneOrDefault() : value;

		sealed class Level : IDisposable
		{
			SceneNodeCloningContext _context;

			public Level(SceneNodeCloningContext context)
			{
				_context = context;
			}

			public void Dispose()
			{
				if (_context != null)
				{
					_context._level--;
					_context = null;
				}
			}
		}
	}
}

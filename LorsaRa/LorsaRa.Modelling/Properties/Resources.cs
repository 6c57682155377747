/*
 * Gives typed access to the strings in the embedded resource set named
 * LorsaRa.Modelling.Properties.Resources. Each static property fetches one key through a
 * ResourceManager that is made lazily, in the culture held by Culture. The other part of this
 * partial class adds more keys in the same way. ResourceRegistration hands the same
 * ResourceManager to ResourceValue<string>.AddResourceSet when the module initializes, so lookups
 * through ResourceValue see these keys as well.
 */
namespace LorsaRa.Modelling.Properties
{
	/// <summary>
	/// The strings of LorsaRa.Modelling, looked up in Resources.resx.
	/// </summary>
	public partial class Resources
	{
		/// <summary>
		/// This is built on the first read of ResourceManager and kept for the life of the process.
		/// The null check takes no lock, so two threads reading at once may each build one; the
		/// later assignment is the one that stays.
		/// </summary>
		private static global::System.Resources.ResourceManager resourceMan;

		/// <summary>
		/// The constructor is internal and the class holds no instance state, so outside code
		/// reaches only the static members.
		/// </summary>
		internal Resources()
		{
		}

		/// <summary>
		/// The base name must match the manifest name of the embedded resources, which is the
		/// namespace plus the file name. If it does not match, the first lookup by any getter
		/// throws MissingManifestResourceException.
		/// </summary>
		public static global::System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
				{
					resourceMan = new global::System.Resources.ResourceManager("LorsaRa.Modelling.Properties.Resources", typeof(Resources).Assembly);
				}
				return resourceMan;
			}
		}

		/// <summary>
		/// This is null by default, which makes GetString use the thread's CurrentUICulture.
		/// Setting it changes the result of every property in both parts of the class at once. A
		/// key missing from that culture falls back to its parent cultures and then to the neutral
		/// set.
		/// </summary>
		public static global::System.Globalization.CultureInfo Culture { get; set; }

		/// <summary>
		/// A key that is absent from every resource set returns null here. Callers that format or
		/// display the result should allow for that.
		/// </summary>
		public static string CameraView_Back
		{
			get { return ResourceManager.GetString("CameraView_Back", Culture); }
		}

		public static string CameraView_Bottom
		{
			get { return ResourceManager.GetString("CameraView_Bottom", Culture); }
		}

		public static string CameraView_Front
		{
			get { return ResourceManager.GetString("CameraView_Front", Culture); }
		}

		public static string CameraView_Left
		{
			get { return ResourceManager.GetString("CameraView_Left", Culture); }
		}

		public static string CameraView_Right
		{
			get { return ResourceManager.GetString("CameraView_Right", Culture); }
		}

		public static string CameraView_Top
		{
			get { return ResourceManager.GetString("CameraView_Top", Culture); }
		}

		public static string Cone
		{
			get { return ResourceManager.GetString("Cone", Culture); }
		}

		public static string Description
		{
			get { return ResourceManager.GetString("Description", Culture); }
		}

		public static string Fill
		{
			get { return ResourceManager.GetString("Fill", Culture); }
		}

		public static string Geometry
		{
			get { return ResourceManager.GetString("Geometry", Culture); }
		}

		public static string Group
		{
			get { return ResourceManager.GetString("Group", Culture); }
		}

		public static string Group_GridNodeFactoryProperties
		{
			get { return ResourceManager.GetString("Group_GridNodeFactoryProperties", Culture); }
		}

		public static string Group_GridNodeFactoryStepProperties
		{
			get { return ResourceManager.GetString("Group_GridNodeFactoryStepProperties", Culture); }
		}

		public static string IsEnabled
		{
			get { return ResourceManager.GetString("IsEnabled", Culture); }
		}

		public static string IsVisible
		{
			get { return ResourceManager.GetString("IsVisible", Culture); }
		}

		public static string Layer
		{
			get { return ResourceManager.GetString("Layer", Culture); }
		}

		public static string Material
		{
			get { return ResourceManager.GetString("Material", Culture); }
		}

		public static string Model
		{
			get { return ResourceManager.GetString("Model", Culture); }
		}

		public static string Name
		{
			get { return ResourceManager.GetString("Name", Culture); }
		}

		public static string Node
		{
			get { return ResourceManager.GetString("Node", Culture); }
		}

		public static string PointSize
		{
			get { return ResourceManager.GetString("PointSize", Culture); }
		}

		public static string SceneNodeFactory_ConfirmFirstPoint
		{
			get { return ResourceManager.GetString("SceneNodeFactory_ConfirmFirstPoint", Culture); }
		}

		public static string SceneNodeFactory_ConfirmHeight
		{
			get { return ResourceManager.GetString("SceneNodeFactory_ConfirmHeight", Culture); }
		}

		public static string SceneNodeFactory_ConfirmPoint
		{
			get { return ResourceManager.GetString("SceneNodeFactory_ConfirmPoint", Culture); }
		}

		public static string SceneNodeFactory_ConfirmSecondPoint
		{
			get { return ResourceManager.GetString("SceneNodeFactory_ConfirmSecondPoint", Culture); }
		}

		public static string SceneNodeFactory_ConfirmThirdPoint
		{
			get { return ResourceManager.GetString("SceneNodeFactory_ConfirmThirdPoint", Culture); }
		}

		public static string SurfaceMode
		{
			get { return ResourceManager.GetString("SurfaceMode", Culture); }
		}

		public static string Text
		{
			get { return ResourceManager.GetString("Text", Culture); }
		}

		public static string Transformation
		{
			get { return ResourceManager.GetString("Transformation", Culture); }
		}

		public static string Wire
		{
			get { return ResourceManager.GetString("Wire", Culture); }
		}

		public static string UnknownDXFFile
		{
			get { return ResourceManager.GetString("UnknownDXFFile", Culture); }
		}

		public static string DXFVersionsInfo
		{
			get { return ResourceManager.GetString("DXFVersionsInfo", Culture); }
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using GeometryBase = LorsaRa.Math.LinearAlgebra.Geometry.D3.IGeometry;

namespace LorsaRa.Modelling
{
	/// <summary>
	/// Registration of the XML activators, parsers and writers of the scene types.
	/// </summary>
	public static partial class Helper
	{
		/// <summary>
		/// Registers the activators and parsers of the scene types for reading a document.
		/// </summary>
		public static void AddXMLActivators(int version, IDictionary<string, IObjectActivator> activators, IDictionary<string, IXmlParser> parsers)
		{
			AddSpaceActivators<Vector3>(activators);
			AddSpaceActivators<Vector2>(activators);

			activators[typeof(Scene.Nodes.D3.GroupNode).ToString()] = new Scene.Nodes.D3.GroupNode.Activator();
			activators[typeof(Scene.Nodes.D3.TextNode).ToString()] = new Scene.Nodes.D3.TextNode.Activator();
			activators[typeof(Scene.Nodes.D2.TextNode).ToString()] = new Scene.Nodes.D2.TextNode.Activator();
			activators[typeof(Scene.Nodes.D3.PerspectiveCameraNode).ToString()] = new Scene.Nodes.D3.PerspectiveCameraNode.Activator();
			activators[typeof(Scene.Nodes.D3.OrthographicCameraNode).ToString()] = new Scene.Nodes.D3.OrthographicCameraNode.Activator();
			activators[typeof(Scene.Nodes.D2.CameraNode).ToString()] = new Scene.Nodes.D2.CameraNode.Activator();
			activators[typeof(SceneNodeLayer).ToString()] = new SceneNodeLayer.Activator();
			activators[typeof(ColorBrush).ToString()] = new ColorBrush.Activator();
			activators[typeof(CurveDashStyle).ToString()] = new CurveDashStyle.Activator();
			activators.AddNotifyChangeListActivator<ISceneNodeLayer>();
			AddFactoriesActivators(activators);

			// A geometry node is written under the type of the geometry it was made for: one
			// activator is registered for each geometry type of the mathematics.
			foreach (var geometryType in GeometryTypes())
			{
				var nodeType = typeof(Scene.Nodes.D3.GeometryNode<>).MakeGenericType(geometryType);
				activators[nodeType.ToString()] = (IObjectActivator)System.Activator.CreateInstance(nodeType.GetNestedType("Activator").MakeGenericType(geometryType));
				var planeNodeType = typeof(GeometryNode<,>).MakeGenericType(geometryType, typeof(Vector2));
				activators[planeNodeType.ToString()] = (IObjectActivator)System.Activator.CreateInstance(planeNodeType.GetNestedType("Activator").MakeGenericType(geometryType, typeof(Vector2)));
			}

			parsers.AddEnumParser<SurfaceModes>();
			parsers.AddEnumParser<Alignment>();
			parsers.AddEnumParser<FontWeights>();
			parsers.AddEnumParser<FontStyles>();
			parsers.AddEnumParser<FontStretches>();
			parsers.AddEnumParser<TextDecorations>();
			parsers.AddEnumParser<RelativePositions>();
		}

		/// <summary>
		/// Registers the value writers of the scene types for writing a document.
		/// </summary>
		public static void AddXMLSerializators(IWriter writer)
		{
			writer.AddEnumXmlWriter<SurfaceModes>();
			writer.AddEnumXmlWriter<Alignment>();
			writer.AddEnumXmlWriter<FontWeights>();
			writer.AddEnumXmlWriter<FontStyles>();
			writer.AddEnumXmlWriter<FontStretches>();
			writer.AddEnumXmlWriter<TextDecorations>();
			writer.AddEnumXmlWriter<RelativePositions>();
		}

		static void AddSpaceActivators<V>(IDictionary<string, IObjectActivator> activators)
			where V : struct
		{
			activators[typeof(SceneNode<V>).ToString()] = new SceneNode<V>.Activator();
			activators[typeof(TextNode<V>).ToString()] = new TextNode<V>.Activator();
			activators[typeof(GroupNode<V>).ToString()] = new GroupNode<V>.Activator();
			activators[typeof(SurfaceMaterial<V>).ToString()] = new SurfaceMaterial<V>.Activator();
			activators[typeof(CurveMaterial<V>).ToString()] = new CurveMaterial<V>.Activator();
			activators[typeof(PointMaterial<V>).ToString()] = new PointMaterial<V>.Activator();
			activators[typeof(TextMaterial<V>).ToString()] = new TextMaterial<V>.Activator();
			activators[typeof(ContentBox<V>).ToString()] = new ContentBox<V>.Activator();
			activators.AddArrayActivator<ISceneNode<V>>();
		}

		/// <summary>
		/// The geometry types, classes and interfaces, of the mathematics that a node may be made for.
		/// </summary>
		static IEnumerable<Type> GeometryTypes()
		{
			return typeof(GeometryBase).Assembly.GetExportedTypes()
				.Where(t => typeof(GeometryBase).IsAssignableFrom(t) && !t.ContainsGenericParameters);
		}
	}
}

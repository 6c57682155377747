using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using Polyline = LorsaRa.Math.LinearAlgebra.Geometry.D3.Polyline;

namespace BuildingDesign.Geolocation
{
	/// <summary>
	/// Reads the map data of OpenStreetMap (its XML form) into scene nodes: a polyline node for
	/// each way (building outline, road, ...) that comes within the range of the middle of the
	/// area, placed around the origin.
	/// </summary>
	public class OSMXmlParser
	{
		/// <summary>
		/// The nodes of the ways in <paramref name="osmXml"/> that have a point closer to the middle
		/// of the area than the root of <paramref name="maxDistanceSquared"/>; null when the data
		/// cannot be read.
		/// </summary>
		/// <param name="convert">Maps latitude and longitude (degrees) to the scene.</param>
		public List<ISceneNode<Vector3>> LoadFile(string osmXml, double maxDistanceSquared, Func<double, double, Vector3> convert)
		{
			if (string.IsNullOrEmpty(osmXml) || convert == null)
			{
				return null;
			}

			XElement root;
			try
			{
				root = XDocument.Parse(osmXml).Root;
			}
			catch (Exception exception)
			{
				ApplicationLog.Instance.AddException(exception);
				return null;
			}
			if (root == null)
			{
				return null;
			}

			var points = new Dictionary<string, Vector3>();
			var latitudes = new List<double>();
			var longitudes = new List<double>();
			foreach (XElement node in root.Elements("node"))
			{
				string id = (string)node.Attribute("id");
				if (id != null && TryRead(node, "lat", out double latitude) && TryRead(node, "lon", out double longitude))
				{
					points[id] = convert(latitude, longitude);
					latitudes.Add(latitude);
					longitudes.Add(longitude);
				}
			}
			if (points.Count == 0)
			{
				return new List<ISceneNode<Vector3>>();
			}

			// The middle of the requested area, or of the points when the data gives no bounds.
			XElement bounds = root.Element("bounds");
			Vector3 middle = bounds != null && TryRead(bounds, "minlat", out double minLatitude) && TryRead(bounds, "maxlat", out double maxLatitude)
				&& TryRead(bounds, "minlon", out double minLongitude) && TryRead(bounds, "maxlon", out double maxLongitude)
				? convert((minLatitude + maxLatitude) / 2, (minLongitude + maxLongitude) / 2)
				: convert((latitudes.Min() + latitudes.Max()) / 2, (longitudes.Min() + longitudes.Max()) / 2);

			var result = new List<ISceneNode<Vector3>>();
			foreach (XElement way in root.Elements("way"))
			{
				var wayPoints = new List<Vector3>();
				foreach (XElement reference in way.Elements("nd"))
				{
					string id = (string)reference.Attribute("ref");
					if (id != null && points.TryGetValue(id, out Vector3 point))
					{
						wayPoints.Add(point - middle);
					}
				}
				if (wayPoints.Count < 2 || !wayPoints.Any(p => p.X1 * p.X1 + p.X3 * p.X3 <= maxDistanceSquared))
				{
					continue;
				}

				var tags = way.Elements("tag").Where(t => t.Attribute("k") != null)
					.GroupBy(t => (string)t.Attribute("k")).ToDictionary(g => g.Key, g => (string)g.First().Attribute("v"));
				var wayNode = new GeometryNode<Polyline>(new Polyline(wayPoints));
				wayNode.Name = tags.TryGetValue("name", out string name) ? name
					: tags.ContainsKey("building") ? "building"
					: tags.TryGetValue("highway", out string highway) ? highway
					: tags.Keys.FirstOrDefault() ?? (string)way.Attribute("id");
				result.Add(wayNode);
			}
			return result;
		}

		static bool TryRead(XElement element, string attribute, out double value)
		{
			return double.TryParse((string)element.Attribute(attribute), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
		}
	}
}

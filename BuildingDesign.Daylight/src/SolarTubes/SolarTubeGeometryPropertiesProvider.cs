using System.Collections.Generic;
using LorsaRa.Common.PropertyDefinitions;

namespace BuildingDesign.Daylight.SolarTubes
{
	/// <summary>
	/// Defines a property provider for <see cref="SolarTube"/>s.
	/// </summary>
	public class SolarTubeGeometryPropertiesProvider : PropertyProvider
	{
		/// <summary>
		/// Determines whether the specified item is accepted by this provider.
		/// </summary>
		/// <param name="item">The item to check. Guaranteed to be not null.</param>
		/// <returns>An indication.</returns>
		/// <remarks>The default implementation returns false always.</remarks>
		protected override bool DoIsValid( object item )
			{
			// Only solar tubes are accepted, so the base size property is offered for no other
			// item.
			return item is SolarTube;
			}

		/// <summary>
		/// Called to collect and add <see cref="IProperty"/> instances for the specified item.
		/// </summary>
		/// <param name="item">The item to add properties for.</param>
		/// <param name="properties">The list to add <see cref="IProperty"/> instances to.</param>
		/// <remarks>The default implementation adds all <see cref="IPropertyProvider.AllProperties"/> for which the <see cref="IPropertyProvider.Metadata">meta data <i>CanDisplay</i> quality</see> does <i>not</i> fail and when <see cref="IPropertyProvider.IsValid"/> for the <paramref name="item"/>.</remarks>
		protected override void DoPropertiesOf( object item, List<IProperty> properties )
			{
			// Adds only the base size, whatever the metadata says.
			properties.Add( SolarTube.BaseSizeProperty );
			}
		}
	}

/*
 * Fills one summary row with an insolation verdict for an evaluated points group and makes sure
 * the insolation column is listed. Room groups are judged by total insolation time against a
 * required duration, other groups by a percentage against a fixed limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using BuildingDesign.Computations.Summary;
using BuildingDesign.Computations.Summary.Results;
using BuildingDesign.EvaluatedPointsGroups;

namespace BuildingDesign.Insolation.EvaluatedPoints.ObservedValues
{
	public class InsolationValuesProvider : IValuesProvider
	{
		#region Fields

		public static readonly InsolationValuesProvider Instance = new InsolationValuesProvider();

		#endregion

		#region Helpers

		#region IValuesProvider

		public void AddValues( Item item, IList<IProperty> properties, IEvaluatedPointsGroup group )
		{
			// Groups whose value is not computed get no cell value, but the column is still added
			// at the end.
			if( group.ObservedValue.IsComputed( group ) )
			{
				if( group is Insolation.EvaluatedPointsGroups.RoomInsolationGroupBase )
				{
					InsolationInterval insolation = group.Value<InsolationInterval>( group.ObservedValue.Property );

					double actualInsolation;
					// The threshold is the group's own desired insolation when it defines one,
					// else Helper.MinimalRoomInsolation; zero or less shows the interval as passed
					// with no limit.
					if( group.DP.Contains( InsolationBase.DesiredInsolationProperty ) )
						actualInsolation = group.Value<double>( InsolationBase.DesiredInsolationProperty );
					else
						actualInsolation = Helper.MinimalRoomInsolation;

					if( actualInsolation > 0 )
					{
						// E.g. a threshold of 5400 s and spans totalling 6000 s pass.
						bool success = insolation.InsolationLength >= actualInsolation;
						item.SetValue( InsolationBase.SummaryItemInsolationProperty, new ItemValueWithLimit( insolation, Helper.FormatTime( actualInsolation ), null, success ) );
					}
					else
						item.SetValue( InsolationBase.SummaryItemInsolationProperty, new ItemValue( insolation, null, true ) );
				}
				else
				{
					double value = group.Value<double>( InsolationBase.InsolationPercentageProperty );
					// The percentage passes when it is at least 50, through the >= comparison
					// passed last.
					double limit = 50;
					ItemValueWithLimit iva = ItemValueWithLimit.Create( value, limit, LorsaRa.Common.Metadata.Quality[ InsolationBase.InsolationPercentageProperty.Metadata ], InsolationBase.InsolationPercentageProperty.Metadata, InsolationBase.InsolationPercentageProperty.Metadata, group, ( a, b ) => a >= b );
					item.SetValue( InsolationBase.SummaryItemInsolationProperty, iva );
				}
			}

			properties.AddNotContained( InsolationBase.SummaryItemInsolationProperty.Property );
		}

		#endregion

		#endregion
	}
}

/*
 * Keeps a set of time spans in seconds as one flat sorted list of boundaries, where each even
 * index is a start and the next odd index is its end. Length, containment and text are all read
 * from that list. Spans are appended in time order with Add or combined with Merge, and both join
 * spans that touch or overlap. Instances convert to numbers, compare and format by their total
 * length, while the static AddIntersections helpers work separately on a List of Interval and cut
 * it at every new boundary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;

namespace BuildingDesign.Insolation.EvaluatedPoints.ObservedValues
{
	/// <summary>
	/// Represents one or more interval of time in seconds. One interval has to have its start time lower than its end time.
	/// Intervals have to either not intersect at all or have single common start and end time. 
	/// </summary>
	public class InsolationInterval : IFormattable, IConvertible, ISerializable, ICloneable, IComparable, IComparable<InsolationInterval>
	{
		/// <summary>
		/// Gets the empty instance of <see cref="InsolationInterval"/>.
		/// </summary>
		public static readonly InsolationInterval Empty = new InsolationInterval();

		/// <summary>
		/// Represents one interval for insolation.
		/// </summary>
		[System.Diagnostics.DebuggerDisplay("{Start}:{End}")]
		public struct Interval
		{
			#region Constructors

			/// <summary>
			/// Creates a new instance ot <see cref="Interval"/>.
			/// </summary>
			public Interval(double start, double end)
			{
				// Equal start and end are rejected too, so every Interval built here has positive
				// length; the Start and End setters below do no such check.
				if (start >= end)
					throw new ArgumentException("Start values has to be lower than end value. start:" + start + " end:" + end);

				this.Start = start;
				this.End = end;
			}

			#endregion

			#region Interface

			public double Start { get; set; }

			public double End { get; set; }

			#endregion
		}

		#region Fields

		/// <summary>
		/// Flat boundary list in which indices 2k and 2k+1 form one span; Add and Merge keep spans
		/// ordered and apart, so the sorted order matches the pair order.
		/// </summary>
		private AlwaysSortedList<double> _intevals;

		#endregion

		#region Constructors

		private InsolationInterval(double[] values)
		{
			_intevals = new AlwaysSortedList<double>(Comparer<double>.Default, false);
			_intevals.Add(values);
		}

		/// <summary>
		/// Creates a new empty insolation.
		/// </summary>
		public InsolationInterval()
		{
			_intevals = new AlwaysSortedList<double>(Comparer<double>.Default, false);
		}

		#endregion

		#region Interface

		/// <summary>
		/// Gets the insolation length in seconds.
		/// </summary>
		public double InsolationLength
		{
			get
			{
				double sum = 0;
				// Sums end minus start over each pair; e.g. boundaries 8, 10, 12, 15 give 2 + 3 =
				// 5.
				for( int i = 0; i < _intevals.Count; i += 2 )
					sum += _intevals[ i + 1 ] - _intevals[ i ];

				return sum;
			}
		}

		/// <summary>
		/// Gets all the time intervals.
		/// </summary>
		public Interval[] Intervals
		{
			get
			{
				if( _intevals.Count == 0 )
					return new Interval[ 0 ];

				Interval[] intervals = new Interval[ _intevals.Count / 2 ];

				int j = 0;
				for( int i = 0; i < _intevals.Count; i += 2 )
					intervals[ j++ ] = new Interval( _intevals[ i ], _intevals[ i + 1 ] );

				return intervals;
			}
		}

		/// <summary>
		/// Gets the text representation of the insolation.
		/// </summary>
		public string InsolationPartsText
		{
			get
			{
				return "(" + Intervals.ToText( ( i ) => Helper.FormatTime( i.Start ) + " - " + Helper.FormatTime( i.End ), ", " ) + ")";
			}
		}

		/// <summary>
		/// Adds an interval which can begin or intersect with prior interval.
		/// </summary>
		/// <param name="start">The start of the interval in seconds from the start of the day.</param>
		/// <param name="end">The end of the interval in seconds from the start of the day.</param>
		public void Add( double start, double end )
		{
			if( start >= end )
				throw new InvalidOperationException( "End value must be greater than start value." );

			// Spans must arrive in time order: a start before the last end throws, and a start
			// equal to it stretches the last span instead of adding a touching one. E.g. after
			// Add(8, 10), Add(10, 12) leaves one span 8-12, while Add(9, 12) throws.
			if( _intevals.Count > 0 )
			{
				double lastEnd = _intevals[ _intevals.Count - 1 ];
				if( lastEnd > start )
					throw new InvalidOperationException();

				if( lastEnd == start )
					_intevals[ _intevals.Count - 1 ] = end;
				else
				{
					_intevals.Add( start );
					_intevals.Add( end );
				}
			}
			else
			{
				_intevals.Add( start );
				_intevals.Add( end );
			}
		}

		/// <summary>
		/// Merge another insolation interval to this insolation interval.
		/// </summary>
		/// <param name="interval">The interval to merge.</param>
		public void Merge( InsolationInterval interval )
		{
			// With no own spans the other instance's boundaries are copied as they are, skipping
			// the joining pass below.
			if( _intevals.Count == 0 )
			{
				_intevals.Add( interval._intevals );
				return;
			}

			// Both sets become (start, end) pairs sorted by start, shorter span first on equal
			// starts, so a single left-to-right pass can join them.
			List<KeyValuePair<double, double>> pairs = new List<KeyValuePair<double, double>>( ( _intevals.Count + interval._intevals.Count ) / 2 );

			for( int i = 0; i < _intevals.Count; i += 2 )
				pairs.Add( new KeyValuePair<double, double>( _intevals[ i ], _intevals[ i+1 ] ) );

			for( int i = 0; i < interval._intevals.Count; i += 2 )
				pairs.Add( new KeyValuePair<double, double>( interval._intevals[ i ], interval._intevals[ i + 1 ] ) );

			pairs.Sort( ( a, b ) =>
			{
				int result = a.Key.CompareTo( b.Key );
				if( result == 0 )
					result = ( a.Value - a.Key ).CompareTo( b.Value - b.Key );

				return result;
			} );

			_intevals.Clear();

			foreach( var pair in pairs )
			{
				if( _intevals.Count == 0 )
				{
					_intevals.Add( pair.Key );
					_intevals.Add( pair.Value );
				}
				else
				{
					double lastEnd = _intevals[ _intevals.Count - 1 ];
					// A pair ending before the last end lies inside the last span and is dropped;
					// one starting after it opens a new span; otherwise it overlaps or touches and
					// only moves the last end. E.g. 8-10 merged with 9-12 and 14-15 gives 8-12 and
					// 14-15.
					if( lastEnd <= pair.Value )
					{
						if( lastEnd < pair.Key )
						{
							_intevals.Add( pair.Key );
							_intevals.Add( pair.Value );
						}
						else
							_intevals[ _intevals.Count - 1 ] = pair.Value;
					}
				}
			}
		}

		/// <summary>
		/// Checks if the insolation contains particular time instance.
		/// </summary>
		public bool Contains( double value )
		{
			// Both ends are inclusive, so a time equal to a boundary counts as contained.
			for( int i = 0; i < _intevals.Count; i += 2 )
				if( _intevals[ i ] <= value && _intevals[ i + 1 ] >= value )
					return true;

			return false;
		}

		/// <summary>
		/// Format and provider are ignored; the result is the formatted total length, the same as
		/// ToString().
		/// </summary>
		public string ToString( string format, IFormatProvider formatProvider )
		{
			return Helper.FormatTime( InsolationLength );
		}

		#endregion

		#region IConvertible

			TypeCode IConvertible.GetTypeCode()
			{
				return Type.GetTypeCode( typeof( InsolationInterval ) );
			}

			bool IConvertible.ToBoolean( IFormatProvider provider )
			{
				throw new InvalidCastException();
			}

			char IConvertible.ToChar( IFormatProvider provider )
			{
				throw new InvalidCastException();
			}

			sbyte IConvertible.ToSByte( IFormatProvider provider )
			{
				throw new InvalidCastException();
			}

			byte IConvertible.ToByte( IFormatProvider provider )
			{
				throw new InvalidCastException();
			}

			/// <summary>
			/// Integer conversions return the total length in seconds with the fraction dropped;
			/// the float, double and decimal ones keep it.
			/// </summary>
			short IConvertible.ToInt16( IFormatProvider provider )
			{
				return (short)InsolationLength;
			}

			ushort IConvertible.ToUInt16( IFormatProvider provider )
			{
				return (ushort)InsolationLength;
			}

			int IConvertible.ToInt32( IFormatProvider provider )
			{
				return (int)InsolationLength;
			}

			uint IConvertible.ToUInt32( IFormatProvider provider )
			{
				return (uint)InsolationLength;
			}

			long IConvertible.ToInt64( IFormatProvider provider )
			{
				return (long)InsolationLength;
			}

			ulong IConvertible.ToUInt64( IFormatProvider provider )
			{
				return (ulong)InsolationLength;
			}

			float IConvertible.ToSingle( IFormatProvider provider )
			{
				return (float)InsolationLength;
			}

			double IConvertible.ToDouble( IFormatProvider provider )
			{
				return (double)InsolationLength;
			}

			decimal IConvertible.ToDecimal( IFormatProvider provider )
			{
				return (decimal)InsolationLength;
			}

			DateTime IConvertible.ToDateTime( IFormatProvider provider )
			{
				throw new InvalidCastException();
			}

			string IConvertible.ToString( IFormatProvider provider )
			{
				throw new InvalidCastException();
			}

			object IConvertible.ToType( Type conversionType, IFormatProvider provider )
			{
				throw new InvalidCastException();
			}

			#endregion

		#region ISerializable

		/// <summary>
		/// Stores the raw boundary list under "_intervals", the key the Activator reads back.
		/// </summary>
		public void Serialize( ISerializationData data )
		{
			data.AddArray( _intevals.ToArray(), "_intervals" );
		}

		/// <summary>
		/// Rebuilds an instance by passing the stored array to the private constructor;
		/// CanFillProperties is false, so all state comes through CreateObject.
		/// </summary>
		public class Activator : IObjectActivator
		{
			#region IObjectActivator

			public bool CanFillProperties
			{
				get { return false; }
			}

			public object CreateObject( IDeserializationData data )
			{
				return new InsolationInterval( data.GetPropertyValue( "_intervals", (double[])null ) );
			}

			public void FillProperties( IDeserializationData data, object item )
			{
				throw new NotSupportedException();
			}

			#endregion
		}

		#endregion

		#region ICloneable

		public object Clone()
		{
			return new InsolationInterval( _intevals.ToArray() );
		}

		#endregion

		#region Overrides

		public override string ToString()
		{
			return Helper.FormatTime( InsolationLength );
		}

		#endregion

		#region IComparable

		/// <summary>
		/// Anything that is not an InsolationInterval, null included, yields 1 and so sorts before
		/// every instance.
		/// </summary>
		public int CompareTo( object obj )
		{
			InsolationInterval other = obj as InsolationInterval;
			if( other != null )
				return CompareTo( other );

			return 1;
		}

		/// <summary>
		/// Orders by total length only, so different spans with equal total length compare as
		/// equal.
		/// </summary>
		public int CompareTo( InsolationInterval other )
		{
			return this.InsolationLength.CompareTo( other.InsolationLength );
		}

		#endregion

		#region Helpers

		/// <summary>
		/// Adds an already correctly created interval to the correct place with intersection.
		/// </summary>
		public static void AddIntersections( List<Interval> intervals, Interval newInterval )
		{
			if( intervals.Count == 0 )
			{
				intervals.Add( newInterval );
			}
			else
			{
				Interval currentInterval = intervals[0];

				// A new interval ending at or before the first piece's start goes in front
				// unchanged; the next check does the same at the back.
				if( currentInterval.Start >= newInterval.End )
				{
					intervals.Insert( 0, new Interval( newInterval.Start, newInterval.End ) );
					return;
				}

				currentInterval = intervals.Last();
				if( currentInterval.End <= newInterval.Start )
				{
					intervals.Add( new Interval( newInterval.Start, newInterval.End ) );
					return;
				}

				// Otherwise a piece strictly containing the new start or end is split there; each
				// call returns true only when it split a piece, not when the value lands on a
				// boundary.
				bool startInIntersection = AddIntersections( intervals, newInterval.Start );
				bool endInIntersection = AddIntersections( intervals, newInterval.End );

				if( !startInIntersection &&!endInIntersection )
				{
					bool added = false;

					// When neither end split a piece, the new interval may fit whole in a gap
					// between two neighbours; the search runs from the last pair backwards and
					// inserts it there.
					for( int i = intervals.Count - 2; i >= 0; i-- )
					{
						currentInterval = intervals[ i ];
						if( currentInterval.End <= newInterval.Start )
						{
							currentInterval = intervals[ i + 1 ];
							if( currentInterval.Start >= newInterval.End )
							{
								intervals.Insert( i + 1, newInterval );
								added = true;
								break;
							}
						}
					}

					// If no gap holds it, it spans existing pieces with both ends outside them, so
					// AddStart and AddEnd add the leading and trailing parts; when only one end
					// split a piece, only the other end's part is added.
					if( !added )
					{
						AddStart( intervals, newInterval );
						AddEnd( intervals, newInterval );
					}
				}
				else if( !startInIntersection )
					AddStart( intervals, newInterval );
				else if( !endInIntersection )
					AddEnd( intervals, newInterval );

				// Prevent gaps in intervals, this should never happen, because exactly the same gap should appear somewhere
				for( int i = 0; i < intervals.Count - 1; i++ )
				{
					// Example: pieces 8-10 and 12-14 with new 9-13 become 8-9, 9-10, 12-13, 13-14;
					// the gap 10-12 lies within 9-13, so 10-12 is inserted, leaving adjacent
					// pieces from 8 to 14.
					Interval ic = intervals[ i ];
					Interval ic2 = intervals[ i + 1 ];
					if( ic.End != ic2.Start )
						if( ic.End >= newInterval.Start && ic2.Start <= newInterval.End )
							intervals.Insert( i + 1, new Interval( ic.End, ic2.Start ) );
				}
			}
		}

		/// <summary>
		/// Adds the span from the new start to the start of the first piece after it, unless the
		/// start is already a boundary. E.g. pieces 10-11 and 11-12 with new 8-11 get 8-10 in
		/// front.
		/// </summary>
		private static void AddStart( List<Interval> intervals, Interval newInterval )
		{
			for( int i = 0; i < intervals.Count; i++ )
				if( intervals[ i ].Start == newInterval.Start || intervals[ i ].End == newInterval.Start )
					return;

			for( int i = 0; i < intervals.Count; i++ )
			{
				if( intervals[ i ].Start > newInterval.Start )
				{
					intervals.Insert( i, new Interval( newInterval.Start, intervals[ i ].Start ) );
					return;
				}
			}
		}

		/// <summary>
		/// Mirror of AddStart: scans from the back for the last piece ending before the new end and
		/// inserts the span from that end to the new end right after it.
		/// </summary>
		private static void AddEnd( List<Interval> intervals, Interval newInterval )
		{
			for( int i = 0; i < intervals.Count; i++ )
				if( intervals[ i ].Start == newInterval.End || intervals[ i ].End == newInterval.End )
					return;

			for( int i = intervals.Count - 1; i >= 0; i-- )
			{
				if( intervals[ i ].End < newInterval.End )
				{
					intervals.Insert( i + 1, new Interval( intervals[ i ].End, newInterval.End ) );
					return;
				}
			}
		}

		/// <summary>
		/// Adds an intersection in the liest.
		/// </summary>
		/// <param name="intervals">The intervals.</param>
		/// <param name="value">The value to intersect.</param>
		/// <returns>True, if the value was already into some interval.</returns>
		private static bool AddIntersections( List<Interval> intervals, double value )
		{
			// Only the first piece strictly containing the value is split, in place, into
			// start-to-value and value-to-end.
			for( int i = 0; i < intervals.Count; i++ )
			{
				Interval currentInterval = intervals[ i ];
				if( currentInterval.Start < value && currentInterval.End > value )
				{
					intervals[ i ] = new Interval( currentInterval.Start, value );
					intervals.Insert( i + 1, new Interval( value, currentInterval.End ) );
					return true;
				}
			}

			return false;
		}

		#endregion
	}
}

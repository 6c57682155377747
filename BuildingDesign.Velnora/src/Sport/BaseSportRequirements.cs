using System;
using System.Collections.Generic;
using LorsaRa.Common.XML;

namespace BuildingDesign.Velnora.Sport
{
	/// <summary>
	/// Where a sport is played; a reference area may be valid in both.
	/// </summary>
	[Flags]
	public enum SportLocation
	{
		Indoor = 1,
		Outdoor = 2
	}

	/// <summary>
	/// Lighting class of a sport facility: I for top level competition, III for training and
	/// recreation.
	/// </summary>
	public enum SportLightingClass
	{
		I,
		II,
		III
	}

	/// <summary>
	/// The lighting requirements of one sport: its reference areas and the values they must reach
	/// in the chosen location and lighting class.
	/// </summary>
	public interface ISportRequirements : ISerializable
	{
		string Name { get; }

		string Note { get; }

		bool HasTA { get; }

		SportLocation SportLocation { get; set; }

		SportLightingClass SportLightingClass { get; set; }

		IEnumerable<SportLocation> AvailableSportLocations { get; }

		IList<ReferenceArea> ReferenceAreas { get; }

		double HorizontalIlluminance { get; }

		double HorizontalUniformity { get; }

		double GRatio { get; }

		double ColorRenderingIndex { get; }
	}

	public abstract class BaseSportRequirements : ISportRequirements
	{
		private readonly List<ReferenceArea> _referenceAreas = new List<ReferenceArea>();

		public abstract string Name { get; }

		public virtual string Note => null;

		/// <summary>
		/// Whether the sport has training areas (TA) with requirements of their own.
		/// </summary>
		public virtual bool HasTA => false;

		public SportLocation SportLocation { get; set; } = SportLocation.Indoor;

		public SportLightingClass SportLightingClass { get; set; } = SportLightingClass.I;

		public abstract IEnumerable<SportLocation> AvailableSportLocations { get; }

		public IList<ReferenceArea> ReferenceAreas => _referenceAreas;

		public abstract double HorizontalIlluminance { get; }

		public abstract double HorizontalUniformity { get; }

		/// <summary>
		/// The glare rating limit; 0 where the rules set none.
		/// </summary>
		public virtual double GRatio => 0;

		public abstract double ColorRenderingIndex { get; }

		/// <summary>
		/// The reference areas are made by the constructor, so only the choices are stored.
		/// </summary>
		public virtual void Serialize(ISerializationData data)
		{
			data.AddValueType(SportLocation, "SportLocation");
			data.AddValueType(SportLightingClass, "SportLightingClass");
		}

		/// <summary>
		/// Makes the requirements through <see cref="Initialize"/> and sets the stored choices on
		/// them.
		/// </summary>
		public abstract class Activator : IObjectActivator
		{
			public abstract ISportRequirements Initialize();

			public bool CanFillProperties => true;

			public object CreateObject(IDeserializationData data) => Initialize();

			public void FillProperties(IDeserializationData data, object item)
			{
				var requirements = (ISportRequirements)item;
				requirements.SportLocation = data.GetPropertyValue("SportLocation", requirements.SportLocation);
				requirements.SportLightingClass = data.GetPropertyValue("SportLightingClass", requirements.SportLightingClass);
			}
		}
	}
}

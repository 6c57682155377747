/*
 * Describes a plugin in the available state. It holds per-culture name and texts, a colour, a
 * version, a free flag and prerequisite ids, and it reports no group. Serialize writes these
 * fields out, and the nested Activator rebuilds the object in two steps. CreateObject calls the
 * constructor with the stored values, then FillProperties assigns the stored prerequisite list.
 * Equality compares Id alone.
 */
namespace BuildingDesign.Plugin
{
	using LorsaRa.Common;
	using LorsaRa.Common.Colors;
	using LorsaRa.Common.Collections;
	using LorsaRa.Common.XML;
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// Defines plugin in available state
	/// </summary>
	public class AvailablePlugin : IPluginDescription, ISerializable
	{
		/// <summary>
		/// Prerequisities
		/// </summary>
		private List<string> _prerequisities;

		/// <summary>
		/// Multi culture name
		/// </summary>
		private MultiCulture<string> _name;

		/// <summary>
		/// Multi culture description
		/// </summary>
		private MultiCulture<string> _description;

		/// <summary>
		/// Info Path
		/// </summary>
		private MultiCulture<string> _infoPath;

		/// <summary>
		/// Short description
		/// </summary>
		private MultiCulture<string> _shortDescription;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="id">Id</param>
		/// <param name="name">Multi language name</param>
		/// <param name="description">Multi language description</param>
		/// <param name="shortDescription">Multi language short description</param>
		/// <param name="color">Color</param>
		/// <param name="infoPath">InfoPath</param>
		/// <param name="isFree">Defines whether plugin is free or not</param>
		/// <param name="version">Version</param>
		/// <param name="prerequisities">Prerequisities</param>
		public AvailablePlugin(string id, MultiCulture<string> name, MultiCulture<string> description, MultiCulture<string> shortDescription, MultiCulture<string> infoPath, IColor color, bool isFree, Version version = null, params string[] prerequisities)
		{
			// Only id and name are validated here; the other texts and the colour are stored as
			// given.
			ValidationHelper.ValidateNonNullOrEmptyArgument(id, nameof(Id));
			ValidationHelper.ValidateNonNullOrEmptyArgument(name, nameof(Name));

			// ToList copies the params array, so later changes to the caller's array are not seen.
			// A call with no prerequisites yields an empty list.
			this._prerequisities = prerequisities.ToList();

			Id = id;
			this._name = name;
			this._description = description;
			this._shortDescription = shortDescription;
			this._infoPath = infoPath;
			Color = color;
			// A missing version becomes 1.0.0.0. Serialize does not write Version and the
			// Activator passes none, so a deserialized plugin reports 1.0.0.0.
			Version = version ?? new Version(1, 0, 0, 0);
			IsFree = isFree;
		}

		/// <inheritdoc/>
		public IColor Color { get; }

		/// <inheritdoc/>
		public string Id { get; }

		/// <inheritdoc/>
		public string Name { get => this._name.Current; }

		/// <inheritdoc/>
		public string Description { get => this._description.CurrentOrDefault(); }

		/// <inheritdoc/>
		public string ShortDescription { get => this._shortDescription.CurrentOrDefault(); }

		/// <inheritdoc/>
		public string InfoPath { get => this._infoPath.CurrentOrDefault(); }

		/// <inheritdoc/>
		public IEnumerable<string> Prerequisities => this._prerequisities;

		/// <inheritdoc/>
		public string Group => null;

		/// <inheritdoc/>
		public Version Version { get; }

		/// <inheritdoc/>
		public bool IsFree { get; }

		/// <inheritdoc/>
		public State State => State.Available;

		/// <inheritdoc/>
		public bool Equals(IId<string> other)
		{
			// Two plugins with the same Id compare equal even when their names, versions or
			// colours differ.
			return this.Id == other.Id;
		}

		/// <inheritdoc/>
		public void Serialize(ISerializationData data)
		{
			data.AddReferenceType(this.Id, nameof(Id));
			data.AddReferenceType(this._name, nameof(Name));
			data.AddReferenceType(this._description, nameof(Description));
			data.AddReferenceType(this._infoPath, nameof(InfoPath));
			data.AddReferenceType(this._shortDescription, nameof(ShortDescription));
			// Prerequisites are written as an array, and FillProperties reads them back as a
			// List<string>.
			data.AddArray(this._prerequisities, nameof(Prerequisities), false);

			data.Add(Color, nameof(Color));
			data.Add(IsFree, nameof(IsFree));
		}

		/// <summary>
		/// Object activator
		/// </summary>
		public class Activator : IObjectActivator
		{
			/// <inheritdoc/>
			public bool CanFillProperties => true;

			/// <inheritdoc/>
			public object CreateObject(IDeserializationData data)
			{
				var color = data.GetPropertyValue<IColor>(nameof(Color));
				// When no Color is stored, a stored SolidColorBrush named Brush is converted from
				// its red, green and blue channels, and alpha is dropped. If neither is present,
				// color stays null.
				if (color is null)
				{
					var brush = data.GetPropertyValue("Brush") as System.Windows.Media.SolidColorBrush;
					if (brush is not null)
					{
						color = new ColorSRGB(brush.Color.R, brush.Color.G, brush.Color.B);
					}
				}

				// Prerequisites are not passed, so the new object starts with an empty list until
				// FillProperties runs, which CanFillProperties enables. IsFree falls back to false
				// when absent.
				return new AvailablePlugin((string)data.GetPropertyValue(nameof(Id)),
					(MultiCulture<string>)data.GetPropertyValue(nameof(Name)),
					(MultiCulture<string>)data.GetPropertyValue(nameof(Description)),
					(MultiCulture<string>)data.GetPropertyValue(nameof(ShortDescription)),
					(MultiCulture<string>)data.GetPropertyValue(nameof(InfoPath)),
					color,
					data.GetPropertyValue(nameof(IsFree), false));
			}

			/// <inheritdoc/>
			public void FillProperties(IDeserializationData data, object item)
			{
				var plugin = item as AvailablePlugin;
				// Replaces the constructor's empty list with the deserialized list object,
				// assigned directly rather than copied.
				plugin._prerequisities = (List<string>)data.GetPropertyValue(nameof(Prerequisities));
			}
		}
	}
}

using System;
using System.Collections.Generic;
using LorsaRa.Common.PropertyDefinitions;

namespace LorsaRa.Common.Factories
{
	/// <summary>
	/// Makes the services that suggest values of a property to the user as he enters one
	/// (see <see cref="Metadata.SuggestionsServiceFactory"/>).
	/// </summary>
	public interface IPropertyValueSuggestionsServiceFactory
	{
	}

	/// <summary>
	/// Suggests the values of a property that other items of the same group hold: the owner types
	/// registered together share their values.
	/// </summary>
	public class PropertyValueSuggestionsServiceFactory : IPropertyValueSuggestionsServiceFactory
	{
		private static readonly Dictionary<IProperty, List<Type[]>> Groups = new Dictionary<IProperty, List<Type[]>>();

		/// <summary>
		/// The values of <paramref name="property"/> on items of any of <paramref name="ownerTypes"/>
		/// are suggested to the items of the others.
		/// </summary>
		public static void RegisterGroup(IProperty property, params Type[] ownerTypes)
		{
			ValidationHelper.ValidateNonNullArgument(property, nameof(property));
			lock (Groups)
			{
				if (!Groups.TryGetValue(property, out List<Type[]> groups))
				{
					Groups[property] = groups = new List<Type[]>();
				}
				groups.Add(ownerTypes);
			}
		}
	}
}

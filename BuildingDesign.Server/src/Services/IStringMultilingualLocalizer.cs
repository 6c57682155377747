/*
 * Extends IStringLocalizer with a Language property that can be read and changed.
 */
using Microsoft.Extensions.Localization;

namespace BuildingDesign.Server.Services {
	public interface IStringMultilingualLocalizer : IStringLocalizer
	{
		string Language { get; set; }
	}
}

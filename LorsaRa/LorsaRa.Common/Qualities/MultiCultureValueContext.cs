using LorsaRa.Common.Collections;

namespace LorsaRa.Common.Qualities
{
	/// <summary>
	/// A named context that carries a value and a symbol, such as the SI prefix kilo (1000, "k").
	/// </summary>
	public class MultiCultureValueContext<T> : MultiCultureContext<string>
	{
		public MultiCultureValueContext(string id, IMultiCulture<string> name, T value, string shortcut)
			: base(id, name)
		{
			Value = value;
			Shortcut = shortcut;
		}

		public T Value { get; }

		public string Shortcut { get; }
	}
}

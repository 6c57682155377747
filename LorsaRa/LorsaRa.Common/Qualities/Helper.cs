using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using LorsaRa.Common.Collections;

namespace LorsaRa.Common.Qualities
{
	public static class Helper
	{
		/// <summary>
		/// The quality the values of each quantity are shown in where a property sets none, such as
		/// the length unit the user chose; the application fills it.
		/// </summary>
		public static Dictionary<MultiCultureContext<string>, IQuality> ContextToDisplayQuality { get; } = new Dictionary<MultiCultureContext<string>, IQuality>();

		/// <summary>
		/// The qualities offered to the user for each quantity; the application fills it.
		/// </summary>
		public static Dictionary<MultiCultureContext<string>, Quality<double>[]> ContextToQualities { get; } = new Dictionary<MultiCultureContext<string>, Quality<double>[]>();

		/// <summary>
		/// The quality whose values are <paramref name="factor"/> times the coherent unit plus
		/// <paramref name="offset"/>.
		/// </summary>
		internal static Quality<double> Linear(MultiCultureContext<string> context, string shortcut, double factor, double offset = 0)
		{
			return new Quality<double>(context, shortcut, v => v * factor + offset, v => (v - offset) / factor);
		}

		/// <summary>
		/// Makes the qualities of <see cref="SI.Base"/>, <see cref="SI.Derived"/> and <see cref="Units"/>
		/// known before a quality is looked up by name.
		/// </summary>
		internal static void InitKnownQualities()
		{
			RuntimeHelpers.RunClassConstructor(typeof(SI.Base).TypeHandle);
			RuntimeHelpers.RunClassConstructor(typeof(SI.Derived).TypeHandle);
			RuntimeHelpers.RunClassConstructor(typeof(Units).TypeHandle);
		}

		/// <summary>
		/// Converts <paramref name="value"/> given in <paramref name="from"/> to <paramref name="to"/>.
		/// The value stays as it is when either quality is missing or they are the same.
		/// </summary>
		/// <exception cref="ArgumentException">The qualities measure different quantities.</exception>
		public static T Convert<T>(this T value, IQuality from, IQuality to)
		{
			if (from == null || to == null || from.Equals(to))
			{
				return value;
			}
			if (from.Context.Id != to.Context.Id)
			{
				throw new ArgumentException($"A value in '{from.Shortcut}' ({from.Context.Id}) cannot be converted to '{to.Shortcut}' ({to.Context.Id}).");
			}
			if (from is IQuality<T> source && to is IQuality<T> target)
			{
				return target.FromCoherent(source.ToCoherent(value));
			}
			throw new ArgumentException($"The qualities '{from.Shortcut}' and '{to.Shortcut}' do not hold values of type {typeof(T)}.");
		}

		/// <summary>
		/// The quality <paramref name="quality"/> times the prefix <paramref name="prefix"/>, such as the
		/// kilogram from the gram and kilo.
		/// </summary>
		/// <param name="quality">The unit to multiply.</param>
		/// <param name="prefix">The prefix.</param>
		/// <param name="name">Not used: the unit is named by its shortcut.</param>
		/// <param name="shortcut">The symbol; null for the prefix symbol before the unit symbol.</param>
		/// <param name="offset">Added to the value in the coherent unit.</param>
		public static Quality<double> Multiply(Quality<double> quality, MultiCultureValueContext<double> prefix, IMultiCulture<string> name = null, string shortcut = null, double offset = 0d)
		{
			ValidationHelper.ValidateNonNullArgument(quality, nameof(quality));
			ValidationHelper.ValidateNonNullArgument(prefix, nameof(prefix));

			shortcut ??= prefix.Shortcut + quality.Shortcut;
			return Quality<double>.Find(quality.Context.Id, shortcut) ??
				new Quality<double>(quality.Context, shortcut,
					v => quality.ToCoherent(v * prefix.Value) + offset,
					v => quality.FromCoherent(v - offset) / prefix.Value);
		}

		/// <summary>
		/// The quality <paramref name="quality"/> followed by its multiples by each of <paramref name="prefixes"/>.
		/// </summary>
		public static Quality<double>[] Multiply(Quality<double> quality, MultiCultureValueContext<double>[] prefixes)
		{
			ValidationHelper.ValidateNonNullArgument(prefixes, nameof(prefixes));

			var qualities = new List<Quality<double>> { quality };
			foreach (var prefix in prefixes)
			{
				qualities.Add(Multiply(quality, prefix));
			}
			return qualities.ToArray();
		}

		/// <summary>
		/// The shortcut as it is shown: a power after a unit is written raised, so "cd/m2" reads "cd/m²".
		/// </summary>
		public static string FormatQualityShortcut(this string shortcut)
		{
			if (string.IsNullOrEmpty(shortcut))
			{
				return shortcut;
			}

			var text = new StringBuilder(shortcut.Length);
			for (int i = 0; i < shortcut.Length; i++)
			{
				char c = shortcut[i];
				if (i > 0 && char.IsLetter(shortcut[i - 1]) && (c == '2' || c == '3') && (i + 1 == shortcut.Length || !char.IsDigit(shortcut[i + 1])))
				{
					text.Append(c == '2' ? '²' : '³');
				}
				else
				{
					text.Append(c);
				}
			}
			return text.ToString();
		}
	}
}

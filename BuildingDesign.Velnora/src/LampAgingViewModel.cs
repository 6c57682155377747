using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Products.Electrical;
using LorsaRa.UI.WPF.MVVM;

namespace BuildingDesign.Velnora
{
	/// <summary>
	/// The ageing of the lamps of a luminaire: the share of the initial luminous flux (%) left after
	/// a number of burning hours, falling to 70 % at the rated lifetime.
	/// </summary>
	public class LampAging
	{
		public LampAging(double lifetime)
		{
			Lifetime = lifetime;
			// Eleven points from 0 to the lifetime: X in hours, Y in % of the initial flux.
			Points = Enumerable.Range(0, 11).Select(i => new Point(lifetime * i / 10.0, 100.0 * Math.Pow(0.7, i / 10.0))).ToArray();
		}

		/// <summary>
		/// The rated lifetime, in hours.
		/// </summary>
		public double Lifetime { get; }

		public IList<Point> Points { get; }
	}

	/// <summary>
	/// Shows the lamp ageing characteristic of a luminaire.
	/// </summary>
	public class LampAgingViewModel : SimpleViewModelBase<LampAging>
	{
	}

	public static partial class Helper
	{
		/// <summary>
		/// The lamp ageing of the luminaire, from its lifetime or else the shortest lifetime of its
		/// lamps; null where no lifetime is known.
		/// </summary>
		public static LampAging GetLampAging(this Luminaire luminaire)
		{
			double lifetime = luminaire.Value<double>(LorsaRa.Products.Helper.LifetimeProperty);
			if (lifetime <= 0 && luminaire.Lamps != null)
			{
				lifetime = luminaire.Lamps.Where(l => l.Item != null).Select(l => l.Item.Value<double>(LorsaRa.Products.Helper.LifetimeProperty)).Where(v => v > 0).DefaultIfEmpty(0).Min();
			}
			return lifetime > 0 ? new LampAging(lifetime) : null;
		}
	}
}

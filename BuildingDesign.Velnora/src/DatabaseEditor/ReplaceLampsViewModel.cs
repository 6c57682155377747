/*
 * Modal dialog that picks the producer whose lamps will replace those of the given luminaires. It
 * does not change the luminaires itself: OK is enabled only once a producer is chosen, and it
 * closes with true so the caller can read Producer, while Cancel closes with false.
 */
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Data;
using LorsaRa.Products.Electrical;
using LorsaRa.UI.WPF.MVVM;

namespace BuildingDesign.Velnora.DatabaseEditor
{
	/// <summary>
	/// Asks for the producer (one of <see cref="AvailableProducers"/>) whose lamps replace the lamps
	/// of the luminaires (<see cref="SimpleViewModelBase{T}.Model"/>).
	/// </summary>
	public class ReplaceLampsViewModel : WindowViewModelBase<IList<Luminaire>>
	{
		/// <summary>
		/// Describes Producer for the property grid, with the "Producer" resource as its caption.
		/// </summary>
		public static readonly IProperty ProducerIProperty
			= LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ReplaceLampsViewModel>(nameof(Producer), true, false, new ResourceValue<string>("Producer"));

		private Subject _producer;

		public ReplaceLampsViewModel(IList<Luminaire> luminaires, Subject producer, Subject[] availableProducers)
		{
			// Null arguments become empty arrays, so Model and AvailableProducers are never null.
			Model = luminaires ?? new Luminaire[0];
			AvailableProducers = availableProducers ?? new Subject[0];
			_producer = producer;
			NavigationConfiguration.NavigationType = NavigationType.Modal;
		}

		public IReadOnlyList<Subject> AvailableProducers { get; }

		public Subject Producer
		{
			get => _producer;
			set => SetValue(nameof(Producer), !ReferenceEquals(_producer, value), value, ref _producer);
		}

		/// <summary>
		/// Creates a new one-element array on each read.
		/// </summary>
		public IProperty[] Properties => new[] { ProducerIProperty };

		protected override void InitCommands()
		{
			LorsaRa.Common.MVVM.Helper.AddCancelCommand(Commands, () => NavigateBack(false));
			LorsaRa.Common.MVVM.Helper.AddOKCommand(Commands, () => NavigateBack(true), () => Producer != null);
		}
	}
}

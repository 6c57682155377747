/*
 * Edits a luminaire's lamps and their quantities in a modal view. Model holds new copies of the
 * luminaire's entries, so Cancel leaves the luminaire untouched, and OK replaces its lamp list
 * with the rows that have a lamp. The lamps offered for selection are gathered once: the
 * luminaire's own lamps, then those read from each usable lamp supplier's local database.
 */
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Data;
using LorsaRa.Products.Electrical;
using LorsaRa.UI.WPF;

namespace BuildingDesign.Velnora.DatabaseEditor;

/// <summary>
/// Edits the lamps of a luminaire: a copy of its list is edited and written back on OK.
/// </summary>
public class LuminaireLampsViewModel : ListEditorViewModel
{
	private readonly Luminaire _luminaire;
	private Lamp[] _availableLamps;

	public LuminaireLampsViewModel(Luminaire luminaire)
	{
		ValidationHelper.ValidateNonNullArgument(luminaire, nameof(luminaire));
		_luminaire = luminaire;
		// Each entry is copied into a new writable pair, so edits do not reach the luminaire
		// before OK. A null lamp list gives an empty Model.
		Model = new NotifyChangeList<ItemQuantityWritable<Lamp, int>>(
			(luminaire.Lamps ?? Enumerable.Empty<ItemQuantityWritable<Lamp, int>>()).Select(l => new ItemQuantityWritable<Lamp, int>(l.Item, l.Quantity)), true);

		// The columns are the lamp itself, its name and type as sub-properties, and the quantity.
		IProperty item = ItemQuantity<Lamp, int>.ItemProperty;
		LampProperties = new ObservableCollectionEx<IProperty>
		{
			item,
			item.SubProperty(ItemWithNameDescription.NameProperty),
			item.SubProperty(LorsaRa.Products.Product.TypeProperty),
			LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ItemQuantityWritable<Lamp, int>>(nameof(ItemQuantityWritable<Lamp, int>.Quantity)),
		};
		NavigationConfiguration.NavigationType = NavigationType.Modal;
	}

	/// <summary>
	/// The columns of the lamps.
	/// </summary>
	public ObservableCollectionEx<IProperty> LampProperties { get; }

	/// <summary>
	/// The lamps the lamp column offers: those of the luminaire, then those of the local lamp
	/// databases.
	/// </summary>
	public Lamp[] AvailableLamps => _availableLamps ??= Model.OfType<ItemQuantityWritable<Lamp, int>>().Select(l => l.Item).Where(l => l != null)
		.Concat(BuildingDesign.Velnora.Helper.FindUsableLampSuppliers().SelectMany(producer =>
		{
			// Each supplier's data source is disposed once its lamps have been read into an array.
			using var dataSource = BuildingDesign.Velnora.Helper.OpenLampsDataSource(producer.VelnoraId());
			return dataSource.Query<Lamp>().ToArray();
		}))
		.Distinct().ToArray();

	protected override void InitCommands()
	{
		base.InitCommands();
		LorsaRa.Common.MVVM.Helper.AddCancelCommand(Commands, () => NavigateBack());
		LorsaRa.Common.MVVM.Helper.AddOKCommand(Commands, OnOK, () => Model != null);
	}

	protected override bool OnCanAdd(object parameter) => Model != null;

	protected override void OnAdd(object parameter)
	{
		// A new row starts with no lamp and quantity 1; OK drops it if no lamp is chosen.
		Model?.Add(new ItemQuantityWritable<Lamp, int>(null, 1));
	}

	private void OnOK()
	{
		// Builds a new list rather than changing the old one.
		_luminaire.Lamps = new NotifyChangeList<ItemQuantityWritable<Lamp, int>>(Model.OfType<ItemQuantityWritable<Lamp, int>>().Where(l => l.Item != null), true);
		NavigateBack(true);
	}
}

/*
 * View model for picking an RTable. It exposes the Helper.RTables list as a bindable property,
 * opens in a new window and defines no commands.
 */
using LorsaRa.Common.MVVM;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;

namespace BuildingDesign.Velnora.Roads
{
	public class RoadwayClassSelectorViewModel : SimpleViewModelBase<RTable>
	{
		private RTable[] _availableRTables;

		public RoadwayClassSelectorViewModel()
		{
			_availableRTables = Helper.RTables;

			NavigationConfiguration.NavigationType = NavigationType.NewWindow;
		}

		public RTable[] AvailableRTables
		{
			get => _availableRTables;
			// A change is detected by array reference only, so editing elements in place is not
			// signalled.
			set => SetValue(nameof(AvailableRTables), _availableRTables != value, value, ref _availableRTables);
		}

		protected override void InitCommands()
		{
		}
	}
}

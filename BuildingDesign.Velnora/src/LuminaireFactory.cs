/*
 * Lets the user pick a luminaire from a filtered database view and returns a copy of it.
 * CreateViewModel builds the filter view model, wires a luminaire data source to the current
 * project and to OldValue, seeds default user settings when none are stored, applies the stored
 * settings and then starts loading. GetSelectedObject takes the data source's selected item, and
 * CreateObject clones that result and swaps lamp placeholders for writable lamp entries.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.Factories;
using LorsaRa.Common.MVVM;
using LorsaRa.Products.Electrical;
using LorsaRa.Products;
using BuildingDesign.Project;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.IO;
using System.IO;
using LorsaRa.Common.UserSettings;
using BuildingDesign.Plugin;
using LorsaRa.Common.PropertyDefinitions;
using static BuildingDesign.Velnora.LuminairesDataSourceFilter;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;
using BuildingDesign.Velnora.Room;
using LorsaRa.Data;
using LorsaRa.Common.Conditions;

namespace BuildingDesign.Velnora
{
    public class LuminaireFactory : UIFactoryMVVM<LuminaireDataSourceFilterViewModel, Luminaire>
	{
		#region fields 

		private ILuminaireDatabaseUpdateService _luminaireDatabaseUpdateService;
		private IPositionIndexProvider _positionIndexProvider;
		private UGRTable.IUGRTableFactory _ugrTableFactory;

		#endregion fields

		/// <summary>
		/// The luminaire factory of the services of the current project.
		/// </summary>
		public static IFactory<Luminaire> Instance
			=> ((AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.CurrentProjectViewModel as ProjectViewModel)?.ServiceProvider?.GetService(typeof(IFactory<Luminaire>))) as IFactory<Luminaire>;

		public LuminaireFactory(ILuminaireDatabaseUpdateService luminaireDatabaseUpdateService, IPositionIndexProvider positionIndexProvider, UGRTable.IUGRTableFactory ugrTableFactory) : base(nameof(LuminaireFactory))
        {
			// Only the UGR table factory is checked for null; the other two services are stored as
			// given.
			ugrTableFactory.ValidateNonNullArgument(nameof(ugrTableFactory));

			_luminaireDatabaseUpdateService = luminaireDatabaseUpdateService;
			_positionIndexProvider = positionIndexProvider;
			_ugrTableFactory = ugrTableFactory;
		}

		/// <summary>
		/// Create cloned copy of created object and replace placeholders with regular lamps.
		/// </summary>
		/// <returns>Copied luminaire with regular lamps.</returns>
		public override Luminaire CreateObject()
		{
			var createdObject = base.CreateObject();
			if (createdObject is not null)
			{
				// Placeholders are replaced on the clone, not on the object the base factory
				// returned.
				createdObject = createdObject.Clone() as Luminaire;
				if (createdObject.Lamps is not null)
				{
					for (int i = 0; i < createdObject.Lamps.Count; i++)
					{
						var lamp = createdObject.Lamps[i];
						if (lamp is LampPlaceHolder)
						{
							// Replaced by index, so lamp order and each entry's item and quantity
							// stay the same.
							createdObject.Lamps[i] = new ItemQuantityWritable<Lamp, int>(lamp.Item, lamp.Quantity);
						}
					}
				}
			}

			return createdObject;
		}

		protected override LuminaireDataSourceFilterViewModel CreateViewModel()
        {
            var currentProjectViewModel = ((LorsaRa.Data.Project.ProjectsViewModel)LorsaRa.Common.AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel).CurrentProjectViewModel as ProjectViewModel;
            var project = currentProjectViewModel?.Model;
			

			var model = new LuminaireDataSourceFilterViewModel(_positionIndexProvider, _ugrTableFactory);

			// Without a current room or area no room type is looked up and the recommended colour
			// rendering index stays unset.
			RoomType roomType = currentProjectViewModel?.CurrentRoomOrArea is not null ? Helper.RoomType(currentProjectViewModel.CurrentRoomOrArea) : null;
			if (roomType is not null)
			{
				model.RecomendedColorRenderingIndex = $"{BuildingDesign.Properties.Resources.DesiredValue}: {roomType.ColorRenderingIndex}";
			}

			var dataSource = new LuminairesDataSourceFilter(
				LorsaRa.Common.AppInitialization<BuildingDesignInitialization>.Instance.BackgroundTaskScheduler,
				LorsaRa.Common.AppInitialization<BuildingDesignInitialization>.Instance.MainThreadTaskScheduler,
				_luminaireDatabaseUpdateService);

			// OldValue is the luminaire being replaced, set by the caller before CreateObject.
			dataSource.Init(project, OldValue);
			model.Model = dataSource;

			// Defaults are only seeded the first time the filter view model's id has no stored
			// settings; later runs keep what the user stored.
			if (!LorsaRa.Common.AppInitialization.Instance.UserSettings.TryGetValue(model.Id, out IEnumerable<IUserSettings> userSettings))
			{
				var initialSelectedProducerId = TryReadInitialSelectedProducerId();

				var userSettingsList = new List<IUserSettings>();
				var pinnedSupplierIds = new List<int>()
				{
					9997,
					9998,
					9999,
				};
				// A producer id from the data file is pinned as well and preselected; the -1
				// returned when there is none skips this.
				if (initialSelectedProducerId > 0)
				{
					pinnedSupplierIds.Add(initialSelectedProducerId);
					userSettingsList.Add(new ValueUserSettings<int>(nameof(model.SelectedProducer), initialSelectedProducerId));
				}

				userSettingsList.Add(new ValueUserSettings<int[]>(nameof(model.PinnedSupplierIds), pinnedSupplierIds.ToArray()));

				LorsaRa.Common.AppInitialization.Instance.UserSettings[model.Id] = userSettingsList;
			}

			// Settings are applied to the view model, including any defaults seeded above, before
			// loading starts, so the first load sees the pinned suppliers and selected producer.
			LorsaRa.Common.UserSettings.Helper.LoadUserSettings(model);

			dataSource.StartLoading();

			return model;
		}

		protected override Luminaire GetSelectedObject(LuminaireDataSourceFilterViewModel viewModel)
		{
			return viewModel?.Model?.SelectedItem;
		}

		/// <summary>
		/// Reads a producer id from the first line of a file in the plugin data folder and deletes
		/// the file, so the id is used for one session only. A missing file, an empty file, a
		/// non-numeric first line or a failing delete all give -1.
		/// </summary>
		private static int TryReadInitialSelectedProducerId()
		{
			var filePath = Path.Combine(PluginBase.GetDataPath("Velnora"), "InitialLuminaireProducerId");
			if (File.Exists(filePath))
			{
				try
				{
					var content = File.ReadAllLines(filePath);
					var result = int.Parse(content[0]);

					File.Delete(filePath);

					return result;
				}
				catch
				{ }
			}

			return -1;
		}
	}
}

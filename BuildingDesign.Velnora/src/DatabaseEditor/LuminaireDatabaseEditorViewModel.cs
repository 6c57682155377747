/*
 * Edits the luminaires of one producer. Loading reads the luminaire groups first (flattened so any
 * group can be chosen), then the producer's luminaires and database information from the folder
 * named by the producer's Velnora id, which is also the lock path. Saving stamps the information,
 * drops items marked Removed or Replaced, uploads the rest and can reload. Extra commands open the
 * producer and group editors, each on a fresh data source, and import the Talratix catalogue into
 * the loaded list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Data;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;
using LorsaRa.Products;
using LorsaRa.Products.Electrical;
using BuildingDesign.Plugin;

namespace BuildingDesign.Velnora.DatabaseEditor
{
	/// <summary>
	/// Edits the luminaires of one producer (<see cref="ItemsEditorViewModelBase{T}.Producer"/>) in
	/// the shared luminaire database.
	/// </summary>
	public class LuminaireDatabaseEditorViewModel : ItemsEditorViewModelBase<Luminaire>
	{
		/// <summary>
		/// Every group at every depth, without duplicates; replaced on each load.
		/// </summary>
		private NotifyChangeList<Group> _allLuminaireGroups;
		/// <summary>
		/// Called once per opened sub-editor, so each sub-editor's lock is separate from this
		/// editor's lock.
		/// </summary>
		private readonly Func<ILuminaireDataSource> _createDataSource;

		/// <param name="createDataSource">Makes a data source for the editors of the producers and
		/// the luminaire groups, each of which locks its own part of the database.</param>
		public LuminaireDatabaseEditorViewModel(string userName, Company producer, ILuminaireDataSource dataSource, Func<ILuminaireDataSource> createDataSource)
			: base(userName, producer, dataSource)
		{
			_createDataSource = createDataSource;
			// The columns of the luminaire grid, in display order.
			Properties = new ObservableCollectionEx<IProperty>(new IProperty[]
			{
				BuildingDesign.Velnora.Helper.VelnoraIdProperty,
				Product.TypeProperty,
				ItemWithNameDescription.NameProperty,
				Luminaire.LampsProperty,
				Luminaire.ImageProperty,
				Helper.GroupProperty
			});
			ItemsType = typeof(Luminaire);
			WindowTitle = producer.Name.CurrentOrDefault() + " - " + BuildingDesign.Velnora.Properties.Resources.Luminaires;
		}

		public override bool CanBreakDatabaseLock => false;

		/// <summary>
		/// The luminaire groups of the database, their children at all depths included.
		/// </summary>
		public NotifyChangeList<Group> AllLuminaireGroups
		{
			get => _allLuminaireGroups;
			private set => SetValue(nameof(AllLuminaireGroups), !ReferenceEquals(_allLuminaireGroups, value), value, ref _allLuminaireGroups);
		}

		/// <summary>
		/// Copies the image <paramref name="localImage"/> into the images of the producer
		/// <paramref name="producerId"/> and gives it to the luminaire.
		/// </summary>
		public static void CopyAndSetLuminaireImage(Luminaire luminaire, string localImage, int producerId)
		{
			string producerSid = producerId.ToString();
			// For example, producer 12 and "C:\in\a.png" give the folder `{data path}\12\Images`
			// and the relative image address `12\Images\a.png`.
			string directoryPath = Path.Combine(PluginBase.GetDataPath("Velnora"), producerSid, "Images");
			string imageFileName = Path.GetFileName(localImage);
			string toPath = Path.Combine(directoryPath, imageFileName);

			Directory.CreateDirectory(directoryPath);
			// An image with the same file name already there is kept, not overwritten, and the
			// luminaire then points to that existing file.
			if (!File.Exists(toPath))
			{
				File.Copy(localImage, toPath);
			}
			luminaire.Image = new Uri(Path.Combine(producerSid, "Images", imageFileName), UriKind.Relative);
		}

		/// <summary>
		/// Makes an imported luminaire a new item of the database: its Velnora id, the file it was
		/// read from and invariant name and type.
		/// </summary>
		public static void SanitizeImportedLuminaire(Luminaire luminaire, string ldt, int velnoraId)
		{
			ConvertNameAndTypeToInvariantString(luminaire);
			BuildingDesign.Velnora.Helper.SetVelnoraIdFast(luminaire, velnoraId);
			luminaire.SetValueFast(BuildingDesign.Velnora.Helper.SourceFileNameProperty, ldt);
			// Marking the luminaire New lets the state filters find it, and saving keeps it
			// because only Removed and Replaced items are dropped.
			luminaire.SetValueFast(Helper.ItemStateProperty, State.New);
		}

		protected override void InitCommands()
		{
			base.InitCommands();
			// Each editor gets a new data source from `_createDataSource`, so locking Subjects or
			// the groups does not change this editor's `LockedPath`.
			Commands.Add(() => ShowEditor(new ProducersEditorViewModel(UserName, _createDataSource())), () => !IsLoading, "EditProducers", BuildingDesign.Velnora.Properties.Resources.Producers);
			Commands.Add(() => ShowEditor(new LuminaireGroupsEditorViewModel(UserName, _createDataSource())), () => !IsLoading, "EditLuminaireGroups", BuildingDesign.Velnora.Properties.Resources.LuminaireGroups);
			// Enabled only after loading, since the computation needs the loaded DatabaseInfo and
			// the import adds into Model.
			Commands.Add(OnImportTalratix, () => !IsLoading && Model != null && DatabaseInfo != null, "ImportTalratix", TalratixComputationProgressViewModel.Title);
		}

		private static void ShowEditor<T>(ItemsEditorViewModelBase<T> editor) where T : DynamicProperties
		{
			// The refresh starts the editor loading before it is shown.
			editor.ExecuteCommand("Refresh", null);
			NavigationService.Current.NavigateTo(editor, false);
		}

		/// <summary>
		/// Reads the luminaires of the Talratix catalogue into the producer's luminaires, as new
		/// items, while its progress shows.
		/// </summary>
		private void OnImportTalratix()
		{
			var computation = new TalratixImport.TalratixImportComputation(AppInitialization.Instance.BackgroundTaskScheduler, AppInitialization.Instance.MainThreadTaskScheduler, DatabaseInfo, Producer.VelnoraId());
			computation.ComputationCompleted += (sender, e) =>
			{
				// A canceled run or a result that is not a luminaire list changes nothing.
				// Imported luminaires get the change handler before they join Model, like loaded
				// ones.
				if (!e.Canceled && e.Result is List<Luminaire> luminaires && Model != null)
				{
					foreach (var luminaire in luminaires)
					{
						luminaire.PropertyChanged += OnItemPropertyChanged;
						Model.Add(luminaire);
					}
					// Recomputed from the whole Model, imported items included.
					DatabaseInfo.SetLastUsedIdFromItems(Model);
				}
			};
			computation.ComputeAsync();
			NavigationService.Current.NavigateTo(new TalratixComputationProgressViewModel { Computation = computation }, false);
		}

		protected override string GetLockPath()
		{
			// The producer's Velnora id serves as both the lock folder and the folder of its
			// files, for example "12".
			return Producer.VelnoraId().ToString();
		}

		protected override void ClearItem(Luminaire item)
		{
			// DoSave detaches every item this way before storing it.
			item.PropertyChanged -= OnItemPropertyChanged;
		}

		protected override async void DoLoadItems()
		{
			var groups = await DataSource.ReadLuminaireGroups();
			// A failed groups download gives null and is treated as no groups.
			AllLuminaireGroups = new NotifyChangeList<Group>((groups.Item2 ?? new List<Group>()).SelectMany(g => g.ThisAndAllChildren()).Distinct(), false);

			var result = await DataSource.ReadLuminaires(GetLockPath());
			var luminaires = result.Item2 ?? new List<Luminaire>();
			DatabaseInfo = result.Item1;
			// Null means the info file could not be read. A fresh DatabaseInfo is then derived
			// from the loaded luminaires, so saving still has one to upload.
			if (DatabaseInfo == null)
			{
				DatabaseInfo = new DatabaseInfo();
				DatabaseInfo.SetLastUsedIdFromItems(luminaires);
			}

			AttachLoadedItems(luminaires);

			Model = new NotifyChangeList<Luminaire>(luminaires, true);
			IsLoading = false;
		}

		protected override async Task DoSave(bool refreshWhenDone)
		{
			IsLoading = true;

			// Stamped before upload, so the info file stored with the luminaires carries the time
			// and writer version of this save.
			DatabaseInfo.LastEditDate = DateTime.Now;
			DatabaseInfo.XmlWriterVersion = LorsaRa.Common.XML.Writer.CurrentVersion;

			var storedItems = new List<Luminaire>();
			foreach (Luminaire item in Model)
			{
				ClearItem(item);
				var itemState = item.Value<State>(Helper.ItemStateProperty);
				// Items marked Removed or Replaced are left out of the upload; every other state
				// is stored.
				if (itemState != State.Removed && itemState != State.Replaced)
				{
					storedItems.Add(item);
				}
			}

			if (!await DataSource.StoreLuminaires(GetLockPath(), storedItems, DatabaseInfo))
			{
				// A failed store is reported but does not stop the refresh below.
				NavigationService.Current.ShowErrorMessageBox(LorsaRa.Common.Properties.Resources.Documents_SaveFailed);
			}

			if (refreshWhenDone)
			{
				await DoRefresh();
			}
			IsLoading = false;
		}
	}
}

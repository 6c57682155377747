/*
 * Lets the user pick a producer company from a list loaded on demand from a remote luminaire data
 * source. The LoadProducers command writes the producers to a temporary compressed XML file, reads
 * them back into the model sorted by their current name, and then deletes the file. OK is enabled
 * only once a producer is selected.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Data;
using LorsaRa.Data.FTP;
using LorsaRa.UI.WPF.MVVM;
using BuildingDesign.Services;
using BuildingDesign.Velnora.DatabaseEditor;

namespace BuildingDesign.Velnora
{
	/// <summary>
	/// Chooses the producer of a luminaire from the producers of the remote luminaire database,
	/// which the command "LoadProducers" reads through the data source it is given.
	/// </summary>
	public class ProducerSelectorViewModel : SimpleViewModelBase<NotifyChangeList<Company>>
	{
		private readonly IFTPBasedFileTransferService _fileTransferService;
		private readonly IUserService _userService;
		private Company _selectedItem;

		public ProducerSelectorViewModel(string id, IFTPBasedFileTransferService fileTransferService, IUserService userService)
		{
			Id = id;
			_fileTransferService = fileTransferService;
			_userService = userService;
			NavigationConfiguration.NavigationType = NavigationType.Modal;
		}

		public string Id { get; }

		public Company SelectedItem
		{
			get => _selectedItem;
			set => SetValue(nameof(SelectedItem), !ReferenceEquals(_selectedItem, value), value, ref _selectedItem);
		}

		/// <summary>
		/// Runs the command <paramref name="name"/> with <paramref name="parameter"/>.
		/// </summary>
		public Task ExecuteCommandTask(string name, object parameter)
		{
			// A command that is not a RelayCommandBase, or a null entry, gives an already
			// completed task instead of running anything.
			return (Commands[name] as RelayCommandBase)?.ExecuteTask(parameter) ?? Task.CompletedTask;
		}

		public override void Clear()
		{
			base.Clear();
			SelectedItem = null;
		}

		protected override void InitCommands()
		{
			Commands.Add<FTPLuminaireDataSource>(LoadProducers, null, "LoadProducers");
			LorsaRa.Common.MVVM.Helper.AddCancelCommand(Commands, () => NavigateBack(false));
			LorsaRa.Common.MVVM.Helper.AddOKCommand(Commands, () => NavigateBack(true), () => SelectedItem != null);
		}

		private async Task LoadProducers(FTPLuminaireDataSource dataSource)
		{
			string fileName = Path.GetTempFileName();
			try
			{
				// A non-null string is the error text; the model is then left as it was and only
				// the message is shown.
				string error = await dataSource.StoreLuminairesProducersToFile(fileName);
				if (error != null)
				{
					NavigationService.Current.ShowErrorMessageBox($"{Properties.Resources.FailedToLoadProducers}\n{error}");
					return;
				}
				// The using declaration disposes the reader when the try block ends, which is
				// before the finally block deletes the file.
				using var producers = new CompressedXmlDataSource(XMLDataSourceBase.WriteFormat.Compressed, fileName);
				producers.Reader.Initializators.Add(Helper.SetupSubjectDataSourceReaders);
				Model = new NotifyChangeList<Company>(producers.Query<Company>().OrderBy(c => c.Name.CurrentOrDefault()), false);
			}
			finally
			{
				// This runs after success, after the error return and after an exception, so the
				// temporary file is removed whatever the load's outcome.
				File.Delete(fileName);
			}
		}
	}
}

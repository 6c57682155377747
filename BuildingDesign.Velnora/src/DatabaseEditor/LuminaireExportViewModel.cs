using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.UserSettings;
using LorsaRa.Products.Electrical;
using LorsaRa.UI.WPF;
using BuildingDesign;
using BuildingDesign.Velnora;
using BuildingDesign.Velnora.Properties;
using LorsaRa.Data;

namespace BuildingDesign.Velnora.DatabaseEditor
{
  /// <summary>
  /// Provides logic for exporting of luminaire to LDT or IES file format.
  /// </summary>
  public class LuminaireExportViewModel : WindowViewModelBase<Luminaire[]>, IHaveUserSettings
  {
    private IList<CultureInfo> _availableCultures;
    private IList<CultureInfo> _exportedCultures;
    private UriEditorViewModel _uriViewModel;
    private ExportFileType _exportType;
    private string _exportFileFormat;
    private int _maxFileNameLength;

    /// <summary>
    /// Creates a new instance of <see cref="LuminaireExportViewModel"/>
    /// </summary>
    public LuminaireExportViewModel(IList<Luminaire> luminaires, Company producer)
    {
      ValidationHelper.ValidateNonNullArgument(luminaires, "luminaires");
      ValidationHelper.ValidateNonNullArgument(producer, "producer");

      var luminairesClone = new Luminaire[luminaires.Count];
      for (int i = 0; i < luminaires.Count; i++)
      {
        // Every luminaire is cloned before the producer is set, so the export changes no caller's
        // instance.
        luminairesClone[i] = LorsaRa.Common.Helper.CloneOrDefault(luminaires[i]);
        luminairesClone[i].Producer = producer;
      }
      Model = luminairesClone;

      WindowTitle = BuildingDesign.Properties.Resources.Export;
      // Default limit of 160 characters for the composed name without extension and folder; user
      // settings may replace it.
      _maxFileNameLength = 160;

      _uriViewModel = new UriEditorViewModel()
      {
        SelectFolderUri = true
      };

      // '_exportFileFormat' is set later by user settings.
      _exportFileFormat = "{Type}_{Name}";
      AvailableCultures = CultureSelector.Instance.UsableCultures.ToArray();
      ExportedCultures = new NotifyChangeList<CultureInfo>(false);

      // Loaded last so the stored values override the defaults set above.
      LorsaRa.Common.UserSettings.Helper.LoadUserSettings(this);
    }

    /// <summary>
    /// Gets or sets cultures to which elements will be exported.
    /// </summary>
    public IList<CultureInfo> ExportedCultures
    {
      get
      {
        return _exportedCultures;
      }

      set
      {
        SetValue(nameof(ExportedCultures), _exportedCultures != value, value, ref _exportedCultures);
      }
    }

    /// <summary>
    /// Gets cultures that can be selected for export.
    /// </summary>
    public IList<CultureInfo> AvailableCultures
    {
      get
      {
        return _availableCultures;
      }

      set
      {
        SetValue(nameof(AvailableCultures), _availableCultures != value, value, ref _availableCultures);
      }
    }

    /// <summary>
    /// Gets or sets name of file format. Name format can contain substrings {name} and {type} or {ProductLine}
    /// that will be replaced by substrings from filtered elements.
    /// </summary>
    public string ExportFileFormat
    {
      get
      {
        return _exportFileFormat;
      }

      set
      {
        SetValue(nameof(ExportFileFormat), _exportFileFormat != value, value, ref _exportFileFormat);
      }
    }

    /// <summary>
    /// Gets view model of path editor.
    /// </summary>
    public UriEditorViewModel UriViewModel
    {
      get
      {
        return _uriViewModel;
      }
    }

    /// <summary>
    /// Gets or sets type of file to export.
    /// </summary>
    public ExportFileType ExportType
    {
      get
      {
        return _exportType;
      }

      set
      {
        SetValue(nameof(ExportType), _exportType != value, value, ref _exportType);
      }
    }

    /// <summary>
    /// Gets available types of export file.
    /// </summary>
    public Array AvailableExportTypes
    {
      get
      {
        return Enum.GetValues(typeof(ExportFileType));
      }
    }

    /// <summary>
    /// Gets or sets maximal file name length. If composed file name will be longer the file name will be shortened to
    /// this value.
    /// </summary>
    public int MaxFileNameLength
    {
      get
      {
        return _maxFileNameLength;
      }

      set
      {
        SetValue(nameof(MaxFileNameLength), _maxFileNameLength != value, value, ref _maxFileNameLength);
      }
    }

    #region Clear

    /// <summary>
    /// Clear UI.
    /// </summary>
    public override void Clear()
    {
      // Settings are stored before the base clear and before the path editor is dropped, because
      // they read the path editor's model.
      LorsaRa.Common.UserSettings.Helper.StoreSettings(this);
      base.Clear();

      if (_uriViewModel != null)
      {
        _uriViewModel.Clear();
        _uriViewModel = null;
      }
    }

    #endregion

    #region Helper methods

    #region Export

    /// <summary>
    /// Changes file format so that string.Format will work on it.
    /// </summary>
    public static string PrepareFileNameFormat(string fileFormat)
    {
      // Null passes through; PrepareFileName would then fail in string.Format and the export
      // reports failure.
      if (fileFormat == null)
      {
        return null;
      }
      // Only these exact spellings are mapped; "{TYPE}" or "{productLine}" stay as they are and
      // make string.Format throw. "{Type}_{Name}" becomes "{0}_{1}".
      fileFormat = fileFormat.Replace("{Type}", "{0}");
      fileFormat = fileFormat.Replace("{type}", "{0}");
      fileFormat = fileFormat.Replace("{Name}", "{1}");
      fileFormat = fileFormat.Replace("{name}", "{1}");
      fileFormat = fileFormat.Replace("{ProductLine}", "{2}");
      fileFormat = fileFormat.Replace("{productline}", "{2}");
      return fileFormat;
    }

    /// <summary>
    /// Prepares file name from 'fileFormat', substitutes '{type}' and '{name}' in 'fileFormat' with 'type' and 'name'
    /// and replaces invalid characters of generated file name with '_'.
    /// </summary>
    /// <param name="fileFormat">File format will be replaced with actual file name, for example "{type}_{name}" for
    /// example results in file name: VDI_PMI21_1200_5300_840.</param>
    /// <param name="type">Type that will replace '{type}' in file format.</param>
    /// <param name="name">Name that will replace '{name}' in file format.</param>
    /// <param name="productLine">Product line that will replace '{ProductLine}' in file format.</param>
    /// <param name="maxLength">Maximum length of file name without extension and folder path. If composed name will
    /// be longer it will be shortened to this value.</param>
    /// <returns>Returns prepared file name.</returns>
    public static string PrepareFileName(string fileFormat, string type, string name, string productLine, int maxLength)
    {
      // Missing type, name or product line in a culture format as empty text, so "{0}_{1}" with no
      // type gives "_" plus the name.
      string fileName = string.Format(fileFormat, type, name, productLine);
      fileName = LorsaRa.Common.IO.Helper.ReplaceInvalidFileNameChars(fileName, '_');
      // Cut after invalid characters are replaced, so the limit counts the final characters. A
      // limit of 5 turns "ABC_DEFGH" into "ABC_D"; a negative limit makes Substring throw.
      if (fileName.Length > maxLength)
      {
        fileName = fileName.Substring(0, maxLength);
      }
      return fileName;
    }

    #endregion

    #endregion

    /// <summary>
    /// Initializes commands available on toolbar.
    /// </summary>
    protected override void InitCommands()
    {
      Commands.Add(OnExport, OnCanExport, "Export", LorsaRa.UI.WPF.Properties.Resources.ReportExportCommand);
      LorsaRa.Common.MVVM.Helper.AddCloseCommand(Commands, OnClose);
    }

    private void OnClose()
    {
      NavigateBack(false);
    }

    private bool OnCanExport()
    {
      if (LorsaRa.Common.Collections.Helper.IsNullOrEmpty(Model)
        || LorsaRa.Common.Collections.Helper.IsNullOrEmpty(ExportedCultures))
      {
        return false;
      }

      Uri uri = UriViewModel?.Model;
      if (uri == null)
      {
        return false;
      }

      // A relative path has no local folder, so export waits for an absolute one.
      return uri.IsAbsoluteUri;
    }

    private async void OnExport()
    {
      // The chosen folder is created when missing; the culture subfolders are created per file
      // during export.
      try
      {
        if (!System.IO.Directory.Exists(UriViewModel.Model.LocalPath))
        {
          System.IO.Directory.CreateDirectory(UriViewModel.Model.LocalPath);
        }
      }
      catch (Exception ex)
      {
        ApplicationLog.Instance.AddException(ex);
        NavigationService.Current.ShowErrorMessageBox(Resources.LuminaireExportFailed);
        return;
      }
      string fileFormat = PrepareFileNameFormat(ExportFileFormat);

      // A returned text is an error or warning to show; null means success or cancellation.
      string messageText = await DoExport(Model, ExportType, fileFormat, UriViewModel.Model.LocalPath, ExportedCultures, MaxFileNameLength);

      if (!string.IsNullOrEmpty(messageText))
      {
        NavigationService.Current.ShowErrorMessageBox(messageText);
      }
    }

    private static System.Threading.Tasks.Task<string> DoExport(Luminaire[] luminaires, ExportFileType exportType, string fileFormat, string folderPath, IList<CultureInfo> exportedCultures, int maxLength)
    {
      var cancellationToken = new System.Threading.CancellationTokenSource();
      var task = new System.Threading.Tasks.Task<string>
      (
        o =>
        {
          // Set when any file had to take a numbered name, so the user is warned once after all
          // files are written.
          bool duplicitFileNames = false;
          var param = o as Tuple<Luminaire[], string, string, IList<CultureInfo>, System.Threading.CancellationTokenSource, ExportFileType>;

          foreach (var luminaire in param.Item1)
          {
            // Cancellation is checked once per luminaire, so the cultures of the current luminaire
            // finish first.
            if (param.Item5.IsCancellationRequested)
            {
              return null;
            }

            foreach (var culture in param.Item4)
            {
              string type = luminaire.Type?[culture, null];
              string name = luminaire.Name?[culture, null];
              string productLine = luminaire.Value(BuildingDesign.Velnora.Helper.ProductLineProperty)?[culture, null];

              try
              {
                // Add culture folder; a folder that cannot be created fails the export like a file.
                string culturePath = System.IO.Path.Combine(param.Item3, culture.TwoLetterISOLanguageName);

                if (!System.IO.Directory.Exists(culturePath))
                {
                  System.IO.Directory.CreateDirectory(culturePath);
                }

                string fileName = PrepareFileName(fileFormat, type, name, productLine, maxLength);
                string basePath = System.IO.Path.Combine(culturePath, fileName);

                if (param.Item6 == ExportFileType.LDT)
                {
                  int iDuplicit = 2;
                  string fullFileName = basePath + ".ldt";
                  // Existing files are never overwritten: "name.ldt" is taken, so "name_2.ldt",
                  // then "name_3.ldt" and so on.
                  while (System.IO.File.Exists(fullFileName))
                  {
                    fullFileName = $"{basePath}_{iDuplicit++}.ldt";
                    duplicitFileNames = true;
                  }
                  luminaire.ExportToEulumdatFile(fullFileName, null, culture);
                }
                else
                {
                  int iDuplicit = 2;
                  string fullFileName = basePath + ".ies";
                  while (System.IO.File.Exists(fullFileName))
                  {
                    fullFileName = $"{basePath}_{iDuplicit++}.ies";
                    duplicitFileNames = true;
                  }
                  luminaire.ExportToIESFile(fullFileName, null, culture);
                }
              }
              catch (Exception ex)
              {
                ApplicationLog.Instance.AddException(ex);
                return Resources.LuminaireExportFailed;
              }
            }
          }
          // Reported only when no file failed, since a failure returns earlier.
          if(duplicitFileNames)
          {
            return Resources.SomeLuminairesHaveDuplicitFileNames;
          }
          return null;
        },
        Tuple.Create(luminaires, fileFormat, folderPath, exportedCultures, cancellationToken, exportType),
        cancellationToken.Token
      );

      //UI is Frozen if a background task is not used.
      NavigationService.Current.NavigateTo(BuildingDesign.Helper.CreateBackgroundTaskViewModel(ref task, LorsaRa.UI.WPF.Properties.Resources.ReportExportCommand, cancellationToken));
      return task;
    }

    /// <summary>
    /// Export file type.
    /// </summary>
    public enum ExportFileType
    {
      LDT,
      IES
    }

    #region Implementation Of IUserSettings

    /// <summary>
    /// Gets user setting id used to distinguish settings in database.
    /// </summary>
    public string Id
    {
      get
      {
        return "BuildingDesign.Velnora.DatabaseEditor.ExportViewModel";
      }
    }

    /// <summary>
    /// Adds the export settings to the user settings.
    /// </summary>
    public void GetUserSettings(List<IUserSettings> userSettings)
    {
      // A missing path is not stored, so on load the current value is kept.
      if (UriViewModel.Model != null)
      {
        LorsaRa.Common.UserSettings.Helper.Add(userSettings, "Uri", UriViewModel.Model);
      }

      if (!string.IsNullOrEmpty(ExportFileFormat))
      {
        LorsaRa.Common.UserSettings.Helper.Add(userSettings, "ExportFileFormat", ExportFileFormat);
      }

      LorsaRa.Common.UserSettings.Helper.Add(userSettings, "ExportType", ExportType);
      LorsaRa.Common.UserSettings.Helper.Add(userSettings, "MaxFileNameLength", MaxFileNameLength);

      if (ExportedCultures != null)
      {
        // Cultures are stored by LCID, since CultureInfo itself is not kept in the settings.
        LorsaRa.Common.UserSettings.Helper.Add(userSettings, "ExportedCultures", ExportedCultures.Select(c => c.LCID).ToArray());
      }
    }

    /// <summary>
    /// Applies the export settings from the user settings.
    /// </summary>
    public void ProcessUserSettings(IEnumerable<IUserSettings> userSettings)
    {
      UriViewModel.Model = LorsaRa.Common.UserSettings.Helper.GetSettingsValue(userSettings, "Uri", UriViewModel.Model);
      ExportFileFormat = LorsaRa.Common.UserSettings.Helper.GetSettingsValue(userSettings, "ExportFileFormat", ExportFileFormat);
      ExportType = LorsaRa.Common.UserSettings.Helper.GetSettingsValue(userSettings, "ExportType", ExportType);
      // The default is 160 rather than the current value, matching the constructor.
      MaxFileNameLength = LorsaRa.Common.UserSettings.Helper.GetSettingsValue(userSettings, "MaxFileNameLength", 160);

      var exportedLcids = LorsaRa.Common.UserSettings.Helper.GetSettingsValue<int[]>(userSettings, "ExportedCultures", null);
      // Without stored LCIDs the current selection stays as it is.
      if (exportedLcids != null
        && AvailableCultures != null)
      {
        if (ExportedCultures == null)
        {
          ExportedCultures = new NotifyChangeList<CultureInfo>(false);
        }
        else
        {
          ExportedCultures.Clear();
        }
        foreach (var lcid in exportedLcids)
        {
          // Stored LCIDs not among the usable cultures are skipped, so the selection can only hold
          // cultures offered for export.
          var culture = AvailableCultures.FirstOrDefault(c => c.LCID == lcid);
          if(culture!=null)
          {
            ExportedCultures.Add(culture);
          }
        }
      }
    }
    #endregion
  }
}

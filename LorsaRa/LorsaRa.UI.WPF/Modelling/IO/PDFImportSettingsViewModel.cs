using System;
using System.Globalization;
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.Qualities;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using UIResources = LorsaRa.UI.WPF.Properties.Resources;
using CommonResources = LorsaRa.Common.Properties.Resources;

namespace LorsaRa.Modelling.IO
{
	/// <summary>
	/// The import of the drawing of a PDF file: the file chosen (<see cref="SelectFile"/>), its page
	/// and the width the page takes in the scene; "OK" reads the drawing into
	/// <see cref="SceneNode"/>.
	/// </summary>
	public class PDFImportSettingsViewModel : WindowViewModelBase<string>
	{
		readonly IPDFDrawingService _drawingService;
		int _pageCount;
		int _pageNumber = 1;
		double _contentWidth;
		ISceneNode<Vector3> _sceneNode;

		public PDFImportSettingsViewModel(IPDFDrawingService drawingService)
		{
			ValidationHelper.ValidateNonNullArgument(drawingService, nameof(drawingService));
			_drawingService = drawingService;
		}

		/// <summary>
		/// The filter of the file dialog.
		/// </summary>
		public string FilesFilter { get; set; }

		/// <summary>
		/// The context of the render window that shows the drawing.
		/// </summary>
		public string RenderWindowFactoryContext { get; set; }

		/// <summary>
		/// The unit the width is shown and typed in (an <see cref="IQuality{T}"/> of lengths); null
		/// for meters.
		/// </summary>
		public object ContentSizeQuality { get; set; }

		/// <summary>
		/// The number format of the width.
		/// </summary>
		public string ContentSizeNumberFormat { get; set; }

		/// <summary>
		/// The file chosen.
		/// </summary>
		public string FileName => Model;

		public int PageCount
		{
			get => _pageCount;
			private set => SetValue(nameof(PageCount), _pageCount != value, value, ref _pageCount);
		}

		/// <summary>
		/// The page imported, from 1.
		/// </summary>
		public int PageNumber
		{
			get => _pageNumber;
			set => SetValue(nameof(PageNumber), _pageNumber != value, System.Math.Clamp(value, 1, System.Math.Max(1, _pageCount)), ref _pageNumber);
		}

		/// <summary>
		/// The width of the page in the scene, in meters.
		/// </summary>
		public double ContentWidth
		{
			get => _contentWidth;
			set
			{
				if (SetValue(nameof(ContentWidth), _contentWidth != value, value, ref _contentWidth))
				{
					OnPropertyChanged(nameof(ContentWidthText));
				}
			}
		}

		/// <summary>
		/// <see cref="ContentWidth"/> in <see cref="ContentSizeQuality"/>, written in
		/// <see cref="ContentSizeNumberFormat"/>.
		/// </summary>
		public string ContentWidthText
		{
			get
			{
				double value = ContentSizeQuality is IQuality<double> quality ? quality.FromCoherent(_contentWidth) : _contentWidth;
				return value.ToString(ContentSizeNumberFormat, CultureInfo.CurrentCulture);
			}
			set
			{
				if (double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out double typed) && typed > 0)
				{
					ContentWidth = ContentSizeQuality is IQuality<double> quality ? quality.ToCoherent(typed) : typed;
				}
			}
		}

		/// <summary>
		/// The unit of <see cref="ContentWidthText"/>.
		/// </summary>
		public string ContentSizeUnit => (ContentSizeQuality as IQuality)?.Shortcut ?? "m";

		/// <summary>
		/// The drawing read by "OK"; null before.
		/// </summary>
		public ISceneNode<Vector3> SceneNode
		{
			get => _sceneNode;
			private set => SetValue(nameof(SceneNode), _sceneNode != value, value, ref _sceneNode);
		}

		/// <summary>
		/// Lets the user choose the file and reads its pages, the width being that of the first page
		/// as printed: null when no file was chosen, false when it cannot be read.
		/// </summary>
		public bool? SelectFile()
		{
			string[] files = NavigationService.Current.ShowOpenDialog(new OpenDialogData(WindowTitle, FilesFilter, false));
			if (files == null || files.Length == 0)
			{
				return null;
			}
			try
			{
				PageCount = _drawingService.GetPageCount(files[0]);
				Model = files[0];
				OnPropertyChanged(nameof(FileName));
				PageNumber = 1;
				ContentWidth = _drawingService.GetPageSize(files[0], 0).X1;
				return PageCount > 0;
			}
			catch (Exception exception)
			{
				ApplicationLog.Instance.AddException(exception);
				return false;
			}
		}

		protected override void InitCommands()
		{
			base.InitCommands();
			Commands.Add(OnOK, () => FileName != null && ContentWidth > 0, "OK", UIResources.OK);
			Commands.Add(() => NavigateBack(false), null, "Cancel", CommonResources.Cancel);
			RefreshCommandsOnPropertyChange(nameof(ContentWidth));
		}

		void OnOK()
		{
			try
			{
				SceneNode = _drawingService.ImportPDFDrawing(FileName, PageNumber - 1, ContentWidth);
			}
			catch (Exception exception)
			{
				ApplicationLog.Instance.AddException(exception);
				SceneNode = null;
			}
			NavigateBack(SceneNode != null);
		}

		public override void Clear()
		{
			SceneNode = null;
			Model = null;
			base.Clear();
		}
	}
}

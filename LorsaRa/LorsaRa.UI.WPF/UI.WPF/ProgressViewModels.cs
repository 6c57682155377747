using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using Settings = LorsaRa.UI.WPF.Properties.Settings;

namespace LorsaRa.UI.WPF
{
	/// <summary>
	/// Shows the progress of a work the user may cancel: its header and percentage.
	/// </summary>
	public class CancelProgresViewModel : WindowViewModelBase<object>
	{
		object _header;
		int _progressPercentage;
		bool _isCancellationRequested;

		public object Header
		{
			get => _header;
			set => SetValue(nameof(Header), !Equals(_header, value), value, ref _header);
		}

		/// <summary>
		/// The part of the work done, from 0 to 100.
		/// </summary>
		public int ProgressPercentage
		{
			get => _progressPercentage;
			set => SetValue(nameof(ProgressPercentage), _progressPercentage != value, value, ref _progressPercentage);
		}

		/// <summary>
		/// True once the user cancelled the work.
		/// </summary>
		public bool IsCancellationRequested
		{
			get => _isCancellationRequested;
			private set => SetValue(nameof(IsCancellationRequested), _isCancellationRequested != value, value, ref _isCancellationRequested);
		}

		protected override void InitCommands()
		{
			base.InitCommands();
			Commands.AddCancelCommand(Cancel, () => !IsCancellationRequested);
		}

		/// <summary>
		/// Asks the work to stop.
		/// </summary>
		public virtual void Cancel()
		{
			IsCancellationRequested = true;
			Commands.RaiseCanExecuteChanged();
		}
	}

	/// <summary>
	/// Shows the progress of the downloads of a web client and closes when they end (true when
	/// they succeeded); the user may cancel them.
	/// </summary>
	public class DownloadProgressViewModel : CancelProgresViewModel
	{
		readonly SynchronizationContext _context = SynchronizationContext.Current;
		WebClientEx _webClient;

		/// <summary>
		/// The client downloading.
		/// </summary>
		public WebClientEx WebClient
		{
			get => _webClient;
			set
			{
				if (_webClient == value)
				{
					return;
				}
				if (_webClient != null)
				{
					_webClient.DownloadProgressChanged -= OnDownloadProgressChanged;
					_webClient.DownloadFileCompleted -= OnDownloadFileCompleted;
				}
				_webClient = value;
				if (_webClient != null)
				{
					_webClient.DownloadProgressChanged += OnDownloadProgressChanged;
					_webClient.DownloadFileCompleted += OnDownloadFileCompleted;
				}
				OnPropertyChanged(nameof(WebClient));
			}
		}

		void Post(Action action)
		{
			if (_context == null || _context == SynchronizationContext.Current)
			{
				action();
			}
			else
			{
				_context.Post(_ => action(), null);
			}
		}

		void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			Post(() => ProgressPercentage = e.ProgressPercentage);
		}

		void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			Post(() => OnDownloadCompleted(sender, e));
		}

		/// <summary>
		/// Called on the thread of the view model when the downloads ended; closes the view.
		/// </summary>
		protected virtual void OnDownloadCompleted(object sender, AsyncCompletedEventArgs e)
		{
			ProgressPercentage = 100;
			NavigateBack(!e.Cancelled && e.Error == null);
		}

		public override void Cancel()
		{
			base.Cancel();
			_webClient?.CancelAsync();
		}

		public override void Clear()
		{
			WebClient = null;
			base.Clear();
		}
	}

	/// <summary>
	/// Finds images of <see cref="Query"/> (on <see cref="Site"/>) with the image search service
	/// of the settings (<see cref="Settings.ImageSearchAddress"/>), which answers a JSON list of
	/// images with their title, address, width and height; the images are downloaded into the
	/// temporary folder. The items are (title, local path, address, width, height); the user
	/// chooses <see cref="SelectedItem"/>.
	/// </summary>
	public class ImageListViewModel : WindowViewModelBase<IList<Tuple<string, string, Uri, int?, int?>>>
	{
		static readonly HttpClient _client = new HttpClient();

		object _selectedItem;
		bool _isLoading;
		string _query;
		string _site;

		public ImageListViewModel()
			: base(new List<Tuple<string, string, Uri, int?, int?>>())
		{
			NavigationConfiguration.NavigationType = NavigationType.Modal;
		}

		public string Query
		{
			get => _query;
			set
			{
				if (SetValue(nameof(Query), _query != value, value, ref _query))
				{
					_ = LoadAsync();
				}
			}
		}

		public string Site
		{
			get => _site;
			set
			{
				if (SetValue(nameof(Site), _site != value, value, ref _site))
				{
					_ = LoadAsync();
				}
			}
		}

		public object SelectedItem
		{
			get => _selectedItem;
			set => SetValue(nameof(SelectedItem), _selectedItem != value, value, ref _selectedItem);
		}

		public bool IsLoading
		{
			get => _isLoading;
			private set => SetValue(nameof(IsLoading), _isLoading != value, value, ref _isLoading);
		}

		protected override void InitCommands()
		{
			base.InitCommands();
			RefreshCommandsOnPropertyChange(nameof(SelectedItem));
			Commands.AddOKCommand(() => NavigateBack(true), () => SelectedItem != null);
			Commands.AddCancelCommand(() => NavigateBack(false));
		}

		async Task LoadAsync()
		{
			if (string.IsNullOrWhiteSpace(_query) || string.IsNullOrEmpty(Settings.Default.ImageSearchAddress))
			{
				return;
			}
			string query = string.IsNullOrWhiteSpace(_site) ? _query : $"{_query} site:{new Uri(_site, UriKind.RelativeOrAbsolute).GetHostOrText()}";
			IsLoading = true;
			try
			{
				var address = new Uri(Settings.Default.ImageSearchAddress + "?q=" + Uri.EscapeDataString(query));
				using JsonDocument answer = JsonDocument.Parse(await _client.GetStringAsync(address));
				var items = new List<Tuple<string, string, Uri, int?, int?>>();
				string folder = Path.Combine(Path.GetTempPath(), "ImageList");
				Directory.CreateDirectory(folder);
				foreach (JsonElement image in answer.RootElement.EnumerateArray())
				{
					if (!image.TryGetProperty("url", out JsonElement url) || !Uri.TryCreate(url.GetString(), UriKind.Absolute, out Uri source))
					{
						continue;
					}
					string localPath = Path.Combine(folder, Guid.NewGuid().ToString("N") + Path.GetExtension(source.AbsolutePath));
					try
					{
						await File.WriteAllBytesAsync(localPath, await _client.GetByteArrayAsync(source));
					}
					catch (Exception exception)
					{
						ApplicationLog.Instance.AddException(exception);
						continue;
					}
					string title = image.TryGetProperty("title", out JsonElement t) ? t.GetString() : Path.GetFileName(source.AbsolutePath);
					items.Add(Tuple.Create(title, localPath, source, Number(image, "width"), Number(image, "height")));
				}
				Model = items;
			}
			catch (Exception exception)
			{
				ApplicationLog.Instance.AddException(exception);
			}
			finally
			{
				IsLoading = false;
			}
		}

		static int? Number(JsonElement image, string name)
		{
			return image.TryGetProperty(name, out JsonElement value) && value.TryGetInt32(out int number) ? number : null;
		}
	}

	static class UriHelper
	{
		/// <summary>
		/// The host of an absolute address, else the text.
		/// </summary>
		public static string GetHostOrText(this Uri uri) => uri.IsAbsoluteUri ? uri.Host : uri.OriginalString;
	}
}

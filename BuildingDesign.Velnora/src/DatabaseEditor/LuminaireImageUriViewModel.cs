/*
 * Edits the image URI of a luminaire, with a small preview. Absolute file URIs given through
 * SetSelectedValue are copied and replaced by a relative URI. An absolute non-file URI set as
 * Model is first downloaded to the temp folder; its completion callback copies the file and sets
 * Model again to a relative URI, which then reaches the preview. When the producer or luminaire is
 * not set, they are found by walking up from this view model's ViewHost. The producer comes from
 * the parent ViewHost's LuminaireDatabaseEditorViewModel, and the luminaire from the enclosing
 * DataGridRow's DataContext.
 */
using BuildingDesign.Plugin;
using BuildingDesign.Velnora.Properties;
using System;
using LorsaRa.Products.Electrical;
using LorsaRa.Common;
using LorsaRa.Common.Documents;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using LorsaRa.Data;
using System.Windows.Controls;
using System.Windows;
using BuildingDesign;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.MVVM;
using System.IO;
using LorsaRa.Common.Collections;

namespace BuildingDesign.Velnora.DatabaseEditor
{
	/// <summary>
	/// Picks luminaire images; local and downloaded files are copied under the Velnora data path, in a
	/// folder per producer, and stored as relative URIs.
	/// </summary>
	public class LuminaireImageUriViewModel : UriEditorViewModel
	{
		/// <summary>
		/// Sets up the preview with the plugin name, the remote and local path prefixes and a
		/// decode width of 20, and restricts the file dialog to common image extensions.
		/// </summary>
		public LuminaireImageUriViewModel()
		{
			_imageViewModel = new RemoteImageAppearanceViewModel();

			_imageViewModel.PluginName = "Velnora";
			_imageViewModel.RemoteImagesPathPrefix = Velnora.RemoteImagePathPrefix;
			_imageViewModel.LocalImagesPathPrefix = PluginBase.GetDataPath( "Velnora" );
			_imageViewModel.DecodePixelWidth = 20;

			Filter = BuildingDesign.Properties.Resources.ImageFiles + "|*.bmp;*.jpg;*.jpeg;*.gif;*.png;*.tif";
		}

		public Luminaire Luminaire
		{
			get { return _luminaire; }
			// Change detection compares references, so an equal but different Luminaire instance
			// still counts as a change.
			set { SetValue( "Luminaire", !ReferenceEquals( _luminaire, value ), value, ref _luminaire ); }
		}

		public Company LuminaireProducer
		{
			get { return _luminaireProducer; }
			set { SetValue( "LuminaireProducer", _luminaireProducer != value, value, ref _luminaireProducer ); }
		}

		public RemoteImageAppearanceViewModel ImageViewModel
		{
			get { return _imageViewModel; }
		}

		/// <summary>
		/// The preview view model is cleared and released before the base clear runs.
		/// </summary>
		public override void Clear()
		{
			_imageViewModel.Clear();
			_imageViewModel = null;

			base.Clear();
		}

		/// <summary>
		/// Example: "C:\pics\a.png" with producerId "12" is copied to &lt;data
		/// path&gt;\12\Images\a.png, and the relative URI "12\Images\a.png" is returned. An
		/// existing file of the same name is kept and not overwritten. Any exception is logged and
		/// gives null.
		/// </summary>
		public static Uri CopyImageAndCreateUri( string imagePath, string producerId )
		{
			try
			{
				string imageFileName = Path.GetFileName( imagePath );
				string toDirectoryPath = Path.Combine( PluginBase.GetDataPath( "Velnora" ), producerId, "Images" );
				string toPath = Path.Combine( toDirectoryPath, imageFileName );

				if( !Directory.Exists( toDirectoryPath ) )
					Directory.CreateDirectory( toDirectoryPath );

				if( !File.Exists( toPath ) )
					File.Copy( imagePath, toPath );

				// Läggom till pakets sökväg sätter vi om vi startar om programmet
				return new Uri( Path.Combine( producerId, "Images", imageFileName ), UriKind.Relative );
			}
			catch( Exception ex )
			{
				ApplicationLog.Instance.AddException( ex );
				return null;
			}
		}


		/// <summary>
		/// Only absolute file URIs are copied, and only when a producer is known; anything else
		/// passes through unchanged. A failed copy passes null on to the base.
		/// </summary>
		protected override void SetSelectedValue( Uri uri )
		{
			EnsureLuminaireProducer();

			if( LuminaireProducer != null && uri.IsAbsoluteUri && uri.IsFile )
				uri = CopyImageAndCreateUri( uri.LocalPath, LuminaireProducer.VelnoraId().ToString() );

			base.SetSelectedValue( uri );
		}

		protected override void InitCommands()
		{
			base.InitCommands();
			
			Commands.Add( SelectFromWeb, null, "SelectFromWeb", Resources.FindImageOnWeb );
		}

		protected override void DoOnPropertyChanged( string propertyName, object newValue = null, object oldValue = null )
		{
			base.DoOnPropertyChanged( propertyName, newValue, oldValue );
	
			switch( propertyName )
			{
				case "Model":

					// A remote URI is not shown here. It is downloaded, and the callback's
					// relative Model comes back through this switch to update the preview. Without
					// a producer, nothing happens.
					if( Model != null && Model.IsAbsoluteUri && !Model.IsFile )
					{
						EnsureLuminaireProducer();

						if( LuminaireProducer != null )
							DownloadImageAndSetAsAppearance( Model );
					}
					else
					{
						// Null, relative and file URIs go straight to the preview.
						_imageViewModel.ImageUri = Model;
					}
					break;
			}
		}

		/// <summary>
		/// Runs only when no producer is set, and leaves it null if the view tree lookup finds
		/// nothing.
		/// </summary>
		private void EnsureLuminaireProducer()
		{
			if( LuminaireProducer == null )
			{
				// Hitta producent genom LuminaireDatabaseEditorViewModel
				ViewHost viewHost = LorsaRa.UI.WPF.Helper.FindViewHost( this, true );
				var parentViewHost = viewHost != null ? LorsaRa.UI.WPF.Helper.FindParent<ViewHost>( viewHost ) : null;
				var luminaireDataBaseEditorViewModel = parentViewHost?.ViewModel as LuminaireDatabaseEditorViewModel;
				LuminaireProducer = luminaireDataBaseEditorViewModel?.Producer;
			}
		} 

		private void DownloadImageAndSetAsAppearance( Uri uri )
		{
			try
			{
				// AbsolutePath excludes the query string, so the temp file is named after the last
				// path segment.
				string fileName = Path.GetFileName( uri.AbsolutePath );
				string tempFilePath = Path.Combine( Path.GetTempPath(), fileName );

				// Ladda ner remote bilden och sätt som ny appearance
				FileProvider.Instance.DownloadFileAsync( uri.OriginalString, tempFilePath, OnFileDownloadCompleted );
			}
			catch( Exception ex )
			{
				ApplicationLog.Instance.AddException( ex );
			}
		}

		/// <summary>
		/// Follows the same copy-and-relative-URI steps as CopyImageAndCreateUri, then sets Model,
		/// which passes back through DoOnPropertyChanged.
		/// </summary>
		private void OnFileDownloadCompleted( string imagePath, bool succeded )
		{
			if( !succeded )
				return;

			// Kopiera bilden till paketet
			if( LuminaireProducer == null )
				return;

			string toDirectoryPath = PluginBase.GetDataPath( "Velnora" );
			string producerSid = LuminaireProducer.VelnoraId().ToString();
			toDirectoryPath = Path.Combine( toDirectoryPath, producerSid, "Images" );

			// Write img
			string imageFileName = Path.GetFileName( imagePath );
			string toPath = Path.Combine( toDirectoryPath, imageFileName );

			if( !Directory.Exists( toDirectoryPath ) )
				Directory.CreateDirectory( toDirectoryPath );

			if( !File.Exists( toPath ) )
				File.Copy( imagePath, toPath );

			// Läggom till pakets sökväg sätter vi om vi startar om programmet
			Model = new Uri( Path.Combine( producerSid, "Images", imageFileName ), UriKind.Relative );
		}

		private void SelectFromWeb()
		{
			// Kolla om denna view model är bunden på en product i Luminaire grid
			if( Luminaire == null )
			{
				ViewHost viewHost = LorsaRa.UI.WPF.Helper.FindViewHost( this, true );
				var dataGridRow = viewHost != null ? LorsaRa.UI.WPF.Helper.FindParent<DataGridRow>( viewHost ) : null;
				Luminaire = dataGridRow?.DataContext as Luminaire;
			}

			// Hitta producent genom LuminaireDatabaseEditorViewModel
			if( LuminaireProducer == null )
			{
				ViewHost viewHost = LorsaRa.UI.WPF.Helper.FindViewHost( this, true );
				var parentViewHost = viewHost != null ? LorsaRa.UI.WPF.Helper.FindParent<ViewHost>( viewHost ) : null;
				var luminaireDataBaseEditorViewModel = parentViewHost?.ViewModel as LuminaireDatabaseEditorViewModel;
				LuminaireProducer = luminaireDataBaseEditorViewModel?.Producer;
			}

			if( Luminaire == null || LuminaireProducer == null )
				return;

			string type = Luminaire.Type.CurrentOrDefault();
			string name = Luminaire.Name.CurrentOrDefault();

			// The query combines type and name with a space, and falls back to whichever one is
			// non-null. Example: type "T5" with name "Line" gives "T5 Line".
			string query = type;
			if( query == null )
				query = name;
			else if( name != null )
				query = $"{type} {name}";

			if( string.IsNullOrEmpty( query ) )
				return;

			// The producer's web site may be null and is passed on as is.
			string site = LuminaireProducer?.WebSite?.Value;

			var secondViewModel = new ImageListViewModel() { Query = query, Site = site };
			if( NavigationService.Current.NavigateTo( secondViewModel ) == true )
			{
				// Item2 of the selected tuple is taken as the image path to copy. Any other item
				// type leaves Model unchanged.
				var tuple = secondViewModel.SelectedItem as Tuple<string, string, Uri, int?, int?>;

				if( tuple != null )
					Model = CopyImageAndCreateUri( tuple.Item2, LuminaireProducer.VelnoraId().ToString() );
			}
		}

		private Luminaire _luminaire;
		private Company _luminaireProducer;
		private RemoteImageAppearanceViewModel _imageViewModel;
	}
}

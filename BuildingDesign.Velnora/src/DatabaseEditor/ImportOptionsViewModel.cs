/*
 * Holds the options chosen before a luminaire import and checks whether two luminaires count as
 * the same under the chosen rule. The struct pairs an equality rule with a text encoding, and the
 * view model edits it in both directions. Changing either selection rebuilds the struct as the
 * Model. Assigning a Model copies its values back into the selections, matching the encoding by
 * code page. Typing a number into the search text looks up that code page and selects it, and OK
 * navigates back with true.
 */
using LorsaRa.Common.Collections;
using LorsaRa.Common.Documents;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.WPF;
using LorsaRa.Common.WPF.Converters;
using LorsaRa.Products.Electrical;
using BuildingDesign.Velnora.Properties;
using System;
using System.Linq;
using System.Text;
using System.Windows.Data;

namespace BuildingDesign.Velnora.DatabaseEditor
{
	/// <summary>
	/// Immutable value: both properties are set only by the constructor, so a change means building
	/// a new instance.
	/// </summary>
	public struct LuminaireImportOptions
	{
		public LuminaireImportOptions( LuminaireEqualityOptions luminaireEqualityOptions, EncodingInfo encodingInfo )
		{
			LuminaireEqualityOptions = luminaireEqualityOptions;
			EncodingInfo = encodingInfo;
		}

		public LuminaireEqualityOptions LuminaireEqualityOptions { get; }
		public EncodingInfo EncodingInfo { get; }
	}

	public class LuminaireImportOptionsViewModel : SimpleViewModelBase<LuminaireImportOptions>
	{
		/// <summary>
		/// Åberopas i XAML.
		/// </summary>
		public static readonly IValueConverter LuminaireEqualityOptionsToTextConverter =
			EnumToTextConverter.Create<LuminaireEqualityOptions>(
				name => new ResourceValue<string>( name ) );

		/// <summary>
		/// Each read builds a new array of new EncodingInfo objects, which is why UpdateFromModel
		/// matches entries by CodePage.
		/// </summary>
		public EncodingInfo[] AvailableEncodingInfo
		{
			get { return GetSupportedEncodings(); }
		}

		public Array AvailableLuminaireEqualityOptions
		{
			get { return Enum.GetValues( typeof( LuminaireEqualityOptions ) ); }
		}

		public string EncodingInfoSearchText
		{
			get { return _encodingInfoSearchText; }
			// SetValue receives the property name, whether the value differs, the new value and
			// the backing field.
			set { SetValue( "EncodingInfoSearchText", _encodingInfoSearchText != value, value, ref _encodingInfoSearchText ); }
		}

		public EncodingInfo SelectedEncodingInfo
		{
			get { return _selectedEncodingInfo; }
			set { SetValue( "SelectedEncodingInfo", _selectedEncodingInfo != value, value, ref _selectedEncodingInfo ); }
		}

		public LuminaireEqualityOptions SelectedLuminaireEqualityOptions
		{
			get { return _selectedLuminaireEqualityOptions; }
			set { SetValue( "SelectedLuminaireEqualityOptions", _selectedLuminaireEqualityOptions != value, value, ref _selectedLuminaireEqualityOptions ); }
		}

		public bool ImportLampsAsDriver
		{
			get { return _iImportLampsAsDriver; }
			set { SetValue( "ImportLampsAsDriver", _iImportLampsAsDriver != value, value, ref _iImportLampsAsDriver ); }
		}

		/// <summary>
		/// Empty or null values never match, so two luminaires without names are not equal by name.
		/// Example for ByNameAndType: names "A"/"A" with types null/null gives true, because the
		/// name is non-empty; names and types all null gives false.
		/// </summary>
		public static bool LuminaireEqual( Luminaire first, Luminaire second, LuminaireEqualityOptions options )
		{
			string firstName = first.Name.CurrentOrDefault();
			string secondName = second.Name.CurrentOrDefault();
			string firstType = first.Type.CurrentOrDefault();
			string secondType = second.Type.CurrentOrDefault();

			switch( options )
			{
				case LuminaireEqualityOptions.ByNameAndType:
					return firstName == secondName && firstType == secondType && (!string.IsNullOrEmpty( firstName ) || !string.IsNullOrEmpty( firstType ));

				case LuminaireEqualityOptions.ByName:
					return firstName == secondName && !string.IsNullOrEmpty( firstName );

				case LuminaireEqualityOptions.ByType:
					return firstType == secondType && !string.IsNullOrEmpty( firstType );

				// Either field alone is enough. Names "A"/"B" with types "X"/"X" gives true.
				case LuminaireEqualityOptions.ByNameOrType:

					if( firstName == secondName && !string.IsNullOrEmpty( firstName ) )
						return true;

					if( firstType == secondType && !string.IsNullOrEmpty( firstType ) )
						return true;

					return false;

				// The source file name is compared ignoring case, so "Lamp.LDT" matches
				// "lamp.ldt". A missing or empty first file name never matches.
				case LuminaireEqualityOptions.ByFileName:

					string firstFileName = first.Value<string>( BuildingDesign.Velnora.Helper.SourceFileNameProperty );
					string secondFileName = second.Value<string>( BuildingDesign.Velnora.Helper.SourceFileNameProperty );

					return string.Equals( firstFileName, secondFileName, StringComparison.OrdinalIgnoreCase ) && !string.IsNullOrEmpty( firstFileName ); ;
			}

			// Any option value not handled above counts as not equal.
			return false;
		}

		protected override void InitCommands()
		{
			Commands.AddOKCommand( OnOk );
		}

		protected override void OnModelChanged( LuminaireImportOptions newValue, LuminaireImportOptions oldValue )
		{
			base.OnModelChanged( newValue, oldValue );

			UpdateFromModel( newValue );
		}

		protected override void DoOnPropertyChanged( string propertyName, object newValue = null, object oldValue = null )
		{
			base.DoOnPropertyChanged( propertyName, newValue, oldValue );

			switch( propertyName )
			{
				// Either selection change replaces the whole Model with the two current
				// selections.
				case "SelectedEncodingInfo":
				case "SelectedLuminaireEqualityOptions":

					SetModel( SelectedEncodingInfo, SelectedLuminaireEqualityOptions);
					break;

				case "EncodingInfoSearchText":

					// Only numeric text has an effect. Other text leaves the current selection
					// unchanged.
					if( (int.TryParse( (string)newValue, out int codePage )) )
					{
						try
						{
							Encoding encoding = System.Text.CodePagesEncodingProvider.Instance.GetEncoding( codePage );

							// A code page the provider doesn't know clears the selection to null.
							if( encoding != null )
								SelectedEncodingInfo = new EncodingInfo( CodePagesEncodingProvider.Instance, encoding.CodePage, encoding.EncodingName, encoding.EncodingName );
							else
								SelectedEncodingInfo = null;
						}
						catch( Exception )
						{
							throw;
						}
					}
					break;
			}
		}

		private void OnOk()
		{
			NavigateBack( true );
		}
		/// <summary>
		/// The parameter order differs from the struct constructor, which takes the equality option
		/// first.
		/// </summary>
		private void SetModel( EncodingInfo encodingInfo, LuminaireEqualityOptions luminaireEqualityOptions)
		{
			Model = new LuminaireImportOptions( luminaireEqualityOptions, encodingInfo );
		}

		/// <summary>
		/// Fallback: if no listed encoding has the model's code page, the model's own EncodingInfo
		/// is selected. A null model encoding gives a null CodePage, which matches nothing, so the
		/// selection becomes null.
		/// </summary>
		private void UpdateFromModel( LuminaireImportOptions model )
		{
			SelectedEncodingInfo =
				AvailableEncodingInfo.FirstOrDefault( ei => ei.CodePage == model.EncodingInfo?.CodePage, model.EncodingInfo );

			SelectedLuminaireEqualityOptions = model.LuminaireEqualityOptions;
		}

		/// <summary>
		/// The fixed list offered to the user: three built-in encodings plus one code page from
		/// CodePagesEncodingProvider.
		/// </summary>
		private static EncodingInfo[] GetSupportedEncodings()
		{
			return new EncodingInfo[]
			{
				CreateEncodingInfo( Encoding.UTF8 ),
				CreateEncodingInfo( Encoding.ASCII ),
				CreateEncodingInfo( Encoding.Latin1 ),
				CreateEncodingInfo( 1250 )
			};
		}

		/// <summary>
		/// Numeric code pages are resolved through CodePagesEncodingProvider, then wrapped like any
		/// other encoding.
		/// </summary>
		private static EncodingInfo CreateEncodingInfo( int codePage )
		{
			return CreateEncodingInfo( System.Text.CodePagesEncodingProvider.Instance.GetEncoding( codePage ) );
		}

		private static EncodingInfo CreateEncodingInfo( Encoding encoding )
		{
			return new EncodingInfo( CodePagesEncodingProvider.Instance, encoding.CodePage, encoding.EncodingName, encoding.EncodingName );
		}

		private EncodingInfo _selectedEncodingInfo;
		private LuminaireEqualityOptions _selectedLuminaireEqualityOptions;
		private string _encodingInfoSearchText;
		private bool _iImportLampsAsDriver;
	}
}

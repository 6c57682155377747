/*
 * Edits the luminaire group tree held in a data source. Loading reads the groups and the database
 * info and keeps only the root groups, sorted by Velnora id. Every group is then prepared
 * recursively: its name is converted, it is validated, its state is set to Default and a change
 * handler is attached. Edits mark groups Changed, revalidate them and record undo actions, and
 * adding a group takes the next id from DatabaseInfo. Saving detaches the handlers, drops groups
 * and children marked Removed or Replaced, and stores the rest.
 */
using LorsaRa.Common.Collections;
using LorsaRa.Data;
using System.Collections.Generic;
using LorsaRa.Lighting;
using LorsaRa.Modelling;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Events;
using System.ComponentModel;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;
using LorsaRa.Common;
using LorsaRa.Common.Documents;
using LorsaRa.Common.MVVM;
using BuildingDesign.Velnora.Properties;
using System.Text;
using System.Threading.Tasks;
using System;
using System.Linq;
using LorsaRa.Data.Properties;


namespace BuildingDesign.Velnora.DatabaseEditor
{
    public class LuminaireGroupsEditorViewModel : ItemsEditorViewModelBase<Group>
	{
		public LuminaireGroupsEditorViewModel( string userName, ILuminaireDataSource dataSource ) :
			base( userName, new Company(), dataSource )
		{
			// The properties listed for each group: its Velnora id and its name.
			Properties = new ObservableCollectionEx<IProperty>( new IProperty[]{
				BuildingDesign.Velnora.Helper.VelnoraIdProperty ,
				ItemWithNameDescription.NameProperty
			} );

			WindowTitle = LorsaRa.Data.Properties.Resources.Groups_Name + " - " + BuildingDesign.Velnora.Properties.Resources.Luminaires;
		}

		public override bool CanBreakDatabaseLock
		{
			get { return false; }
		}


		protected override void InitCommands()
		{
			base.InitCommands();

			Commands.AddAddCommand( OnAdd, OnCanAdd );
		}

		/// <summary>
		/// Recursively detaches the handler attached in Prepare from the group and all of its
		/// descendants.
		/// </summary>
		protected override void ClearItem( Group item )
		{
			item.PropertyChanged -= OnGroupPropertyChanged;

			for( int i = 0; i < item.Children.Count; i++ )
				ClearItem( item.Children[i] );
		}

		/// <summary>
		/// Only root groups are kept in the model, sorted by their Velnora id; children stay reachable
		/// through each root's Children.
		/// </summary>
		protected override async void DoLoadItems()
		{
			// Item1 is the database info and Item2 is the flat group list. Either can be null.
			var result = await DataSource.ReadLuminaireGroups();

			DatabaseInfo = result.Item1;

			var luminaireGroups = new List<Group>();

			if( result.Item2 != null )
			{
				luminaireGroups.AddRange( result.Item2.Where( g => g.Parent == null ) );
				luminaireGroups.Sort( ( a, b ) => 
				{
					int aVelnoraId = BuildingDesign.Velnora.Helper.VelnoraId( a );
					int bVelnoraId = BuildingDesign.Velnora.Helper.VelnoraId( b );

					return aVelnoraId.CompareTo( bVelnoraId );
				} );
			}

			// Without stored info, a new one is seeded from every group in the tree, children
			// included, not only from the roots.
			if( DatabaseInfo == null )
			{
				DatabaseInfo = new DatabaseInfo();
				
				DatabaseInfo.SetLastUsedIdFromItems( luminaireGroups.SelectMany( g => g.ThisAndAllChildren() ) );
			}

			// One builder collects validation output for all groups and their children.
			StringBuilder checkContext = new StringBuilder();
			foreach( Group luminaireGroup in luminaireGroups )
			{
				Prepare( luminaireGroup, checkContext );
			}

			Model = new NotifyChangeList<Group>( luminaireGroups, true );

			// IsLoading is only reset here; this method never sets it to true.
			IsLoading = false;
		}

		protected override async Task DoSave( bool refreshWhenDone )
		{
			IsLoading = true;

			DatabaseInfo.LastEditDate = DateTime.Now;
			DatabaseInfo.XmlWriterVersion = LorsaRa.Common.XML.Writer.CurrentVersion;

			// Works on a copy and walks backwards, so RemoveAt(i) only shifts items that have
			// already been visited.
			List<Group> changedItems = Model.ToList();
			for( int i = changedItems.Count - 1; i >= 0; i-- )
			{
				var item = changedItems[i];
				var itemState = item.Value<State>( Helper.ItemStateProperty );

				// Runs before the state check, so dropped groups also lose their handlers.
				ClearItem( item );

				// A removed or replaced root is dropped together with its whole subtree.
				if( itemState == State.Removed || itemState == State.Replaced )
				{
					changedItems.RemoveAt( i );
					continue;
				}

				RemoveRemovedChildren( changedItems[i] );
			}

			bool result = await DataSource.StoreLuminaireGroups( changedItems, DatabaseInfo );
			if( !result )
				NavigationService.Current.ShowErrorMessageBox( LorsaRa.Common.Properties.Resources.Documents_SaveFailed );

			IsLoading = false;
		}

		protected override string GetLockPath()
		{
			return "Groups";
		}

		/// <summary>
		/// Replaces an invariant name with a MultiCulture value built from its current text. The
		/// handler is attached last, so the setup changes made here do not reach
		/// OnGroupPropertyChanged.
		/// </summary>
		private void Prepare( Group group, StringBuilder stringBuilder )
		{
			if( group.Name is InvariantValue<string> )
				group.Name = new MultiCulture<string>( group.Name.Current );

			ValidateItem( group, stringBuilder, true );

			group.SetValue( Helper.ItemStateProperty, State.Default );

			for( int i = 0; i < group.Children.Count; i++ )
				Prepare( group.Children[i], stringBuilder );

			group.PropertyChanged += OnGroupPropertyChanged;
		}

		private bool OnCanAdd()
		{
			// Adding is possible only once loading has produced a Model.
			return Model != null;
		}

		private void OnAdd()
		{
			if( Model == null )
				return;

			// The dialog receives the first selected group and a flat array of every group in the
			// tree.
			var group = new NewLuminaireGroupViewModel( null, SelectedItems.FirstOrDefault(), Model.SelectMany( ch => ch.ThisAndAllChildren() ).ToArray() );

			bool? dialogResult = NavigationService.Current.NavigateTo( group );
			if( dialogResult == true )
			{
				// The transaction groups all of the add's changes into one undo step.
				using( ActionStack.BeginTransaction( LorsaRa.Common.Properties.Resources.Add + ": " + group.Model.Current ) )
				{
					var newItem = new LorsaRa.Data.Group( group.Model, null );
					newItem.SetValueFast( Helper.ItemStateProperty, State.New );

					if( DatabaseInfo == null )
						DatabaseInfo = new DatabaseInfo();

					// The id is incremented before use; it serves as both the Velnora id and the
					// Guid, so the two stay in step for each new group.
					DatabaseInfo.IncrementLastUsedVelnoraId();
					newItem.DP.SetValueFast( (DynamicProperty)BuildingDesign.Velnora.Helper.VelnoraIdProperty, DatabaseInfo.LastUsedVelnoraId );
					newItem.SetValueFast( BuildingDesign.Velnora.Helper.IsGeneralLuminaireGroupProperty, true );

					newItem.Id = BuildingDesign.Helper.ToGuid( DatabaseInfo.LastUsedVelnoraId );

					// With a parent chosen, the group becomes that parent's child; otherwise it
					// becomes a new root.
					if( group.ParentGroup != null )
						group.ParentGroup.Children.Add( newItem );
					else
						Model.Add( newItem );
				}
			}

			// The dialog view model is cleared whether or not the dialog was accepted.
			group.Clear();
		}

		private void OnGroupPropertyChanged( object sender, PropertyChangedEventArgs e )
		{
			string propertyName = e.SinglePropertyName();
			// State and validation updates are skipped, so they are not treated as user edits,
			// re-marked or recorded for undo.
			if( propertyName == "ItemState" ||
			    propertyName == "ValidationState" )
				return;

			var group = sender as LorsaRa.Data.Group;
			// Only Default becomes Changed, so a New group keeps its New state.
			if( group.Value<State>( Helper.ItemStateProperty ) == State.Default )
				group.SetValue( Helper.ItemStateProperty, State.Changed );

			ValidateItem( group, new StringBuilder(), true );

			ActionStack.AddActionFromEvent( sender, e );
		}

		/// <summary>
		/// Example with children [A, B(removed), C]: at i=1, B is removed and i drops to 0. The
		/// loop then raises it to 1, which is now C, so no child is skipped. Kept children are
		/// processed recursively.
		/// </summary>
		private void RemoveRemovedChildren( Group group )
		{
			for( int i = 0; i < group.Children.Count; i++ )
			{
				ClearItem( group.Children[i] );

				State itemState = group.Children[i].Value<State>( Helper.ItemStateProperty );
				if( itemState == State.Removed || itemState == State.Replaced )
				{
					group.Children.RemoveAt( i );
					i--;
					continue;
				}

				RemoveRemovedChildren( group.Children[i] );
			}
		}
	}
}

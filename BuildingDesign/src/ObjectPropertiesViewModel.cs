/*
 * Holds the state of the object browser page: the list of properties to show and an arbitrary tag.
 * Both are set through SetValue, which is told whether the new value differs. The constructor sets
 * navigation to frame type, and no commands are defined.
 */
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using System.Collections.Generic;

namespace BuildingDesign
{
    /// <summary>
    /// This is the view-model of the object browser page
    /// <seealso cref="ObjectBrowserPage"/>.
    /// </summary>
    public class ObjectPropertiesViewModel : SimpleViewModelBase<object>
    {
        object _tag;
        IList<IProperty> _properties;
        
        public ObjectPropertiesViewModel()
        {
            NavigationConfiguration.NavigationType = NavigationType.Frame;
        }

        #region Properties

        public IList<IProperty> Properties
        {
            get { return _properties; }
            set { SetValue("Properties", !ReferenceEquals(_properties, value), value, ref _properties); }
        }

        public object Tag
        {
            get { return _tag; }
            // On object operands, != compares references, so two separately boxed equal values,
            // such as 5 and 5, still count as a change.
            set { SetValue("Tag", _tag != value, value, ref _tag); }
        }

        #endregion

        #region Commands

        protected override void InitCommands()
        {
            
        }

        #endregion
    }
}

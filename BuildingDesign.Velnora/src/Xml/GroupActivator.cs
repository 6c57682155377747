/*
 * Deserializes Group objects, returning shared predefined groups by Id when the Id is known.
 * CreateObject pushes a flag saying whether the returned object still needs its properties filled,
 * and FillProperties pops that flag. Nested objects therefore stay matched as long as the
 * FillProperties calls come in reverse order of their CreateObject calls. A filled group is
 * attached to a general parent that does not yet hold it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;
using LorsaRa.Data;

namespace BuildingDesign.Velnora.Xml
{
    public class GroupActivator : IObjectActivator
    {
        private List<bool> _fillData;
        private Group.Activator _activator;
        private Dictionary<Guid, Group> _luminaireGroupCache;
        private Dictionary<Guid, Group> _lampGroupCache;

        /// <summary>
        /// Reports on the most recently created object; false when nothing is pending.
        /// </summary>
        public bool CanFillProperties => _fillData.LastOrDefault();

        public GroupActivator()
        {
            _activator = new Group.Activator();
            _fillData = [];
        }

        public object CreateObject(IDeserializationData data)
        {
            // User-defined groups bypass the caches and always get a fresh object with full
            // filling.
            if (data.GetPropertyValue(Helper.IsUserDefinedGroupProperty.Name, false))
            {
                _fillData.Add(true);
                return _activator.CreateObject(data);
            }
            Guid id = data.GetPropertyValue<Guid>(nameof(Item.Id));
            // Both caches are built together on first use from new root groups and all their
            // descendants; a repeated Id overwrites the earlier entry.
            if (_luminaireGroupCache == null)
            {
                _luminaireGroupCache = [];
                foreach (Group group in Helper.CreateRootLuminaireGroupWithChildren(false).ThisAndAllChildren())
                    _luminaireGroupCache[group.Id] = group;
                _lampGroupCache = [];
                foreach (Group group in Helper.CreateRootLampGroupWithChildren().ThisAndAllChildren())
                    _lampGroupCache[group.Id] = group;
            }
            Group result = null;
            // Luminaire groups win over lamp groups with the same Id; a hit returns the shared
            // instance and skips filling, so stored property values are not applied to it.
            if (_luminaireGroupCache.TryGetValue(id, out result))
            {
                _fillData.Add(false);
                return result;
            }
            else if (_lampGroupCache.TryGetValue(id, out result))
            {
                _fillData.Add(false);
                return result;
            }
            _fillData.Add(true);
            return _activator.CreateObject(data);
        }

        public void FillProperties(IDeserializationData data, object item)
        {
            bool fillData = _fillData.Last();
            _fillData.RemoveAt(_fillData.Count - 1);
            if (fillData)
            {
                _activator.FillProperties(data, item);
                Group group = (Group)item;
                if (group.Parent == null)
                    return;
                if (group.Parent.Children.ContainsReference(group))
                    return;
                // Only a non-general group under a general parent is added, with notifications
                // suppressed so the insertion raises no change events.
                if (!group.Value(Helper.IsGeneralLuminaireGroupProperty) && group.Parent.Value(Helper.IsGeneralLuminaireGroupProperty))
                    using (group.Parent.Children.SuppressChangeNotifications())
                        group.Parent.Children.Add(group);
            }
        }
    }
}

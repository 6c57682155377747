/*
 * A named view mode entry for ViewMode3D that can be switched on and off, identified by a string
 * id and carrying OnEnabled and OnDisabled action lists. Only the id, enabled flag and name are
 * serialized. On load, the Activator finds the entry with the same id among the ViewMode3D
 * catalogues, clones it so the actions carry over without sharing lists, and applies the stored
 * flag and name. Equality is by id alone.
 */
using LorsaRa.Common.Events;
using LorsaRa.Common.XML;
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using System.Collections.Generic;
using System.Linq;

namespace BuildingDesign.Project.ViewMode
    {
    /// <summary>
    /// We store IDs for serialization and resolve them at runtime.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{Id}")]
    public class ViewModeItem<V> : NotifyPropertyChangeSimple, IEnableableWritable, ISerializable, IId<string>, System.IEquatable<IId<string>>, System.ICloneable
        where V : struct, IVector<V, double>
        {
        /// <summary>
        /// Property definition for IsEnabled, writable and not animatable, labelled by the
        /// EnableDisable resource value.
        /// </summary>
        public static readonly LorsaRa.Common.PropertyDefinitions.IProperty IsEnabledProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ViewModeItem<V>>(
            nameof(IsEnabled),
            isWritable: true,
            isAnimatable: false,
            new LorsaRa.Common.Collections.ResourceValue<string>("EnableDisable"));

        private List<System.Action<ViewMode3D>> _onEnabled;
        private List<System.Action<ViewMode3D>> _onDisabled;
        private bool _isEnabled;
        private string _id;
        private string _name;

        public ViewModeItem(string id, string name)
            {
            _id = id;
            _name = name;

            // Lists start with room for one action, and callers add more through OnEnabled and
            // OnDisabled.
            _onEnabled = new List<System.Action<ViewMode3D>>(1);
            _onDisabled = new List<System.Action<ViewMode3D>>(1);
            }

        public ViewModeItem(string id, string name, System.Action<ViewMode3D> onEnabled)
            {
            _id = id;
            _name = name;

            _onEnabled = new List<System.Action<ViewMode3D>>(1);
            _onEnabled.Add(onEnabled);

            _onDisabled = new List<System.Action<ViewMode3D>>(1);
            }

        public ViewModeItem(string id, bool isEnabled, string name, System.Action<ViewMode3D> onEnabled) :
            this(id, name, onEnabled)
            {
            // Set on the field, so constructing raises no change notification.
            _isEnabled = isEnabled;
            }

        /// <summary>
        /// Gets or sets IsEnabled.
        /// </summary>
        public bool IsEnabled
            {
            get
                {
                return _isEnabled;
                }
            set
                {
                SetValue(nameof(IsEnabled), isChanged: value != _isEnabled, value, ref _isEnabled);
                }
            }

        /// <summary>
        /// Id (used for serialization)
        /// </summary>
        public string Id
            {
            get
                {
                return _id;
                }
            }

        public string Name
            {
            get
                {
                return _name;
                }
            }

        public List<System.Action<ViewMode3D>> OnEnabled
            {
            get
                {
                return _onEnabled;
                }
            }

        public List<System.Action<ViewMode3D>> OnDisabled
            {
            get
                {
                return _onDisabled;
                }
            }

        public virtual void Serialize(ISerializationData data)
            {
            data.Add(_id, nameof(Id), SerializationType.Value);
            // Actions are not written; they come back from the catalogue entry on load.
            data.Add(_isEnabled, nameof(IsEnabled), SerializationType.Value);
            data.Add(_name, nameof(Name), SerializationType.Value);
            }

        public bool Equals(IId<string> other)
            {
            // Only ids are compared, so a clone with another name or enabled state equals its
            // source.
            return other.Id == Id;
            }

        public virtual object Clone()
            {
            // MemberwiseClone copies the id, name and flag. The action lists are then copied, so
            // adding to the clone's lists leaves the original's unchanged, while the actions
            // themselves are shared.
            var n = this.MemberwiseClone() as ViewModeItem<V>;

            n._onEnabled = new List<System.Action<ViewMode3D>>(_onEnabled.Count);
            foreach (var i in _onEnabled)
                n._onEnabled.Add(i);

            n._onDisabled = new List<System.Action<ViewMode3D>>(_onDisabled.Count);
            foreach (var i in _onDisabled)
                n._onDisabled.Add(i);

            return n;
            }

        public class Activator : IObjectActivator
            {
            public bool CanFillProperties
                {
                get
                    {
                    return false;
                    }
                }

            public virtual object CreateObject(IDeserializationData data)
                {
                var id = data.GetPropertyValue(nameof(Id));

                // The catalogues are searched in order (available, additional, then hidden), and
                // the first id match wins.
                var n = ViewMode3D.AvailableViewModeItems.FirstOrDefault(i => object.Equals(i.Id, id));
                if (n is null)
                    n = ViewMode3D.AvailableAdditionalViewModeItems.FirstOrDefault(i => object.Equals(i.Id, id));
                if (n is null)
                    n = ViewMode3D.AvailableHiddenViewModeItems.FirstOrDefault(i => object.Equals(i.Id, id));

                if (n is null)
                    {
                    // An unknown id fails the load with the id in the message.
                    throw new LorsaRa.Common.XML.Reader.DeserializationException(
                        message: string.Format("Failed to create view mode item with id: {0}", id));
                    }

                // The catalogue entry is cloned, so restoring state never changes the shared
                // instance.
                n = n.Clone() as ViewModeItem<Vector3>;
                // A missing enabled flag reads as false, and a missing or empty name keeps the
                // catalogue entry's name.
                n._isEnabled = data.GetPropertyValue(nameof(IsEnabled), false);
                var name = data.GetPropertyValue(nameof(Name), null as string);
                if (!string.IsNullOrEmpty(name))
                    n._name = name;
                return n;
                }

            public void FillProperties(IDeserializationData data, object item)
                {
                throw new System.NotSupportedException();
                }
            }
        }
    }

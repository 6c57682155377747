/*
 * Holds the settings of a stored scene view: camera, scene node, print flag, aspect ratio,
 * computation mode, luminance display, interior and exterior margins, legend type, hidden nodes
 * and the names of enabled view modes. Hidden nodes are kept as weak references, so the view does
 * not keep them alive, and InvisibleNodes yields only those not yet collected. Serialize writes
 * every setting under a named key; the nested Activator reads them back straight into the fields,
 * supplying defaults for most missing keys. When loading, hidden nodes are restored through
 * SetInvisibleNodes, and if no view-mode list is stored the view gets "ViewIllumination" as its
 * only enabled mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF;
using BuildingDesign.Computations;

namespace BuildingDesign
{
    public class UserSceneView : NameDescription
    {
        /// <summary>
        /// Backed by a byte; None is the default value and is also what the Activator uses when no
        /// legend type is stored.
        /// </summary>
        public enum FalseColorLegendType : byte
        {
            None,
            Room,
            Area
        }

        #region Static data memebrs

        /// <summary>
        /// For sorting property in property grid.
        /// </summary>
        public static readonly IProperty PrintProperty;

        #endregion

        #region Static constructor

        static UserSceneView()
        {
            PrintProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<UserSceneView>(nameof(Print));
            Metadata.Name[PrintProperty.Metadata] = LorsaRa.UI.WPF.Properties.Resources.ReportPrint_PrintCommand;
            Metadata.IsReadOnly[PrintProperty.Metadata] = false;
            Metadata.IsReadOnlyValue[PrintProperty.Metadata] = true;
            Metadata.IsReadOnlyValueAccess[PrintProperty.Metadata] = false;
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Used by the Activator; the lists start empty and every other field keeps its default
        /// until FillProperties sets it.
        /// </summary>
        public UserSceneView()
        {
            _invisibleNodes = new List<WeakReference>();
            _enabledViewModes = new List<string>();
        }

        public UserSceneView(string name, CameraNode<Vector3> camera, bool print, double aspectRatio)
            : base(name)
        {
            _invisibleNodes = new List<WeakReference>();
            _enabledViewModes = new List<string>();

            _camera = camera;
            _print = print;
            _aspectRatio = aspectRatio;
        }

        #endregion

        #region Public properties

        public bool Print
        {
            get { return _print; }
            set { SetValue(nameof(Print), _print != value, value, ref _print, false); }
        }

        public CameraNode<Vector3> Camera
        {
            get { return _camera; }
            set { SetValue(nameof(Camera), _camera != value, value, ref _camera, false); }
        }

        public IEnumerable<ISceneNode<Vector3>> InvisibleNodes
        {
            // The filter runs on each enumeration, so the result can shrink between reads as nodes
            // are collected; nothing is removed from the list itself.
            get { return _invisibleNodes.Where(wr => wr.IsAlive).Select(wr => wr.Target as ISceneNode<Vector3>); }
        }

        public IEnumerable<string> EnabledViewModeItems
        {
            // Returns the backing list typed as a sequence; it is replaced only through
            // SetEnabledViewModeItems.
            get { return _enabledViewModes; }
        }

        public double AspectRatio
        {
            get { return _aspectRatio; }
            set { SetValue(nameof(AspectRatio), _aspectRatio != value, value, ref _aspectRatio, false); }
        }

        public ISceneNode<Vector3> SceneNode
        {
            get { return _sceneNode; }
            set { SetValue(nameof(SceneNode), _sceneNode != value, value, ref _sceneNode, false); }
        }

        public Mode ComputationMode
        {
            get { return _computationMode; }
            set { SetValue(nameof(ComputationMode), _computationMode != value, value, ref _computationMode, false); }
        }

        public bool ShowLuminanceValues
        {
            get { return _showLuminanceValues; }
            set { SetValue(nameof(ShowLuminanceValues), _showLuminanceValues != value, value, ref _showLuminanceValues); }
        }

        public double LowerMargin
        {
            get { return _lowerMargin; }
            set { SetValue(nameof(LowerMargin), _lowerMargin != value, value, ref _lowerMargin); }
        }

        public double UpperMargin
        {
            get { return _upperMargin; }
            set { SetValue(nameof(UpperMargin), _upperMargin != value, value, ref _upperMargin); }
        }

        public double LowerMarginExterior
        {
            get { return _lowerMarginExterior; }
            set { SetValue(nameof(LowerMarginExterior), _lowerMarginExterior != value, value, ref _lowerMarginExterior); }
        }

        public double UpperMarginExterior
        {
            get { return _upperMarginExterior; }
            set { SetValue(nameof(UpperMarginExterior), _upperMarginExterior != value, value, ref _upperMarginExterior); }
        }

        public FalseColorLegendType FalseColorLegend
        {
            get { return _falseColorLegend; }
            set { SetValue(nameof(FalseColorLegend), _falseColorLegend != value, value, ref _falseColorLegend); }
        }

        /// <summary>
        /// PrintProperty is appended after the base properties, which places it last in a property
        /// grid.
        /// </summary>
        public override IEnumerable<IProperty> AvailableProperties
        {
            get { return base.AvailableProperties.Concat(PrintProperty); }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Replaces the whole hidden set; the array is validated before the old entries are
        /// cleared.
        /// </summary>
        public void SetInvisibleNodes(ISceneNode<Vector3>[] sceneNodes)
        {
            ValidationHelper.ValidateNonNullArgument(sceneNodes, nameof(sceneNodes));

            _invisibleNodes.Clear();
            // Sizes the list to the array length before the loop so it does not grow repeatedly.
            _invisibleNodes.EnsureCapacity(sceneNodes.Length);

            foreach (var node in sceneNodes)
            {
                // A weak reference lets a node removed from the scene be collected even while this
                // view still lists it as hidden.
                _invisibleNodes.Add(new WeakReference(node));
            }
        }

        /// <summary>
        /// Replaces the current names with the given ones; the view-mode list is never merged.
        /// </summary>
        public void SetEnabledViewModeItems(IEnumerable<string> viewModeItems)
        {
            _enabledViewModes.Clear();
            _enabledViewModes.Add(viewModeItems);
        }

        #endregion

        #region Serialization

        /// <summary>
        /// The keys for hidden nodes and view modes are the private field names, so renaming
        /// _invisibleNodes or _enabledViewModes changes the stored key and stops older data from
        /// loading into them.
        /// </summary>
        public override void Serialize(ISerializationData data)
        {
            base.Serialize(data);
            data.AddValueType(Print, nameof(Print));
            data.Add(Camera, nameof(Camera), SerializationType.Property);
            // ToArray takes a snapshot of the nodes still alive, so nodes already collected are
            // left out of the stored data.
            data.AddArray(InvisibleNodes.ToArray(), nameof(_invisibleNodes), pow2: true);
            data.AddArray(_enabledViewModes, nameof(_enabledViewModes), pow2: true);
            data.AddValueType(AspectRatio, nameof(AspectRatio));
            data.Add(SceneNode, nameof(SceneNode), SerializationType.Property);
            data.Add(ComputationMode, nameof(ComputationMode), SerializationType.Property);
            data.AddValueType(ShowLuminanceValues, nameof(ShowLuminanceValues));
            data.AddValueType(LowerMargin, nameof(LowerMargin));
            data.AddValueType(UpperMargin, nameof(UpperMargin));
            data.AddValueType(LowerMarginExterior, nameof(LowerMarginExterior));
            data.AddValueType(UpperMarginExterior, nameof(UpperMarginExterior));
            data.AddValueType(FalseColorLegend, nameof(FalseColorLegend));
        }

        public class Activator : NameDescription.Activator
        {
            public override object CreateObject(IDeserializationData data)
            {
                return new UserSceneView();
            }

            /// <summary>
            /// Values are written straight to the fields, bypassing the property setters. Camera,
            /// SceneNode and Print are read without defaults, so they must be present; Print is
            /// unboxed, so it must be stored as a bool.
            /// </summary>
            public override void FillProperties(IDeserializationData data, object item)
            {
                base.FillProperties(data, item);
                var userView = item as UserSceneView;
                userView._camera = (CameraNode<Vector3>)data.GetPropertyValue(nameof(Camera));
                userView._sceneNode = (SceneNode<Vector3>)data.GetPropertyValue(nameof(SceneNode));
                userView._print = (bool)data.GetPropertyValue(nameof(Print));
                // Defaults for missing keys: aspect ratio 0, no computation mode, luminance values
                // shown, lower margins 0 and upper margins 0.98; for example, data without
                // UpperMargin loads with 0.98.
                userView._aspectRatio = data.GetPropertyValue(nameof(AspectRatio), 0d);
                userView._computationMode = data.GetPropertyValue(nameof(ComputationMode), (Mode)null);
                userView._showLuminanceValues = data.GetPropertyValue(nameof(ShowLuminanceValues), true);
                userView._lowerMargin = data.GetPropertyValue(nameof(LowerMargin), 0d);
                userView._upperMargin = data.GetPropertyValue(nameof(UpperMargin), 0.98d);
                userView._lowerMarginExterior = data.GetPropertyValue(nameof(LowerMarginExterior), 0d);
                userView._upperMarginExterior = data.GetPropertyValue(nameof(UpperMarginExterior), 0.98d);
                userView._falseColorLegend = data.GetPropertyValue(nameof(FalseColorLegend), FalseColorLegendType.None);

                // With no stored array the list stays empty, as the constructor left it.
                var invisibleNodes = data.GetPropertyValue(nameof(_invisibleNodes), (ISceneNode<Vector3>[])null);
                if (invisibleNodes != null)
                {
                    userView.SetInvisibleNodes(invisibleNodes);
                }

                var enabledViewModeItems = data.GetPropertyValue(nameof(_enabledViewModes), (IEnumerable<string>)null);
                if (enabledViewModeItems != null)
                {
                    userView.SetEnabledViewModeItems(enabledViewModeItems);
                }
                else
                {
                    // Only a null result falls back to this default, which makes
                    // "ViewIllumination" the sole enabled mode.
                    userView.SetEnabledViewModeItems(new[] { "ViewIllumination" });
                }
            }
        }

        #endregion

        #region Private data members

        private double _aspectRatio;
        private ISceneNode<Vector3> _sceneNode;
        private CameraNode<Vector3> _camera;
        /// <summary>
        /// Holds weak references filled only by SetInvisibleNodes; InvisibleNodes skips entries
        /// whose targets are gone.
        /// </summary>
        private List<WeakReference> _invisibleNodes;
        private List<string> _enabledViewModes;
        private bool _print;
        private Mode _computationMode;
        private bool _showLuminanceValues;
        private double _lowerMargin;
        private double _upperMargin;
        private double _lowerMarginExterior;
        private double _upperMarginExterior;
        private FalseColorLegendType _falseColorLegend;        

        #endregion
    }
}

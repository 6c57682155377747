/*
 * Holds the state of a one-page wizard that creates a product through EasatFactory and places a
 * matching EasatNode under the Area scene node. The constructor stores Building, Area and an
 * optional selected building box, then assigns Easat. That assignment runs OnPropertyChanged,
 * which builds a new EasatNode from Easat and Height. Assigning EasatNode runs it again, and this
 * second pass swaps the node into Area.Children and positions it. Building and Area must therefore
 * be set before Easat, because the placement branch skips the work when either is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Products;
using System.Windows;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Collections;
using LorsaRa.Common;
using LorsaRa.Common.Qualities;
using SI = LorsaRa.Common.Qualities.SI;
using BuildingDesign.Evtatec.Easat;
using LorsaRa.UI.WPF.Wizard;
using LorsaRa.Modelling.Scene;
using LorsaRa.Math.LinearAlgebra.Geometry;

namespace BuildingDesign.Evtatec.Easat.Wizard
{
    public class Data : OnePageWizardDataBase
    {
        public Data(ISceneNode<Vector3> building, ISceneNode<Vector3> area, IList<object> selectedItems)
        {
            this.Building = building;
            Area = area;
            // Only a selection of exactly one scene node with the "BuildingGeometry" semantic is
            // used; its box later takes priority over the merged bounds of Building's children.
            if (selectedItems.Count == 1 && selectedItems[0] is ISceneNode<Vector3>)
            {
                ISceneNode<Vector3> selected = selectedItems[0] as ISceneNode<Vector3>;
                if (Project.Helper.Semantic(selected) == "BuildingGeometry")
                {
                    _selectedBuildingBounding = selected.BoundingBox;
                }
            }
            // If creation fails, Clear resets the partly filled properties before the exception is
            // rethrown to the caller.
            try
            {
                EasatFactory.Instance.OldValue = null;
                this.Easat = EasatFactory.Instance.CreateObject();
            }
            catch
            {
                this.Clear();
                throw;
            }
        }

        public static readonly DependencyProperty EasatProperty = DependencyProperty.Register("Easat", typeof(Product), typeof(Data), new PropertyMetadata(null));
        public static readonly DependencyProperty EasatNodeProperty = DependencyProperty.Register("EasatNode", typeof(EasatNode), typeof(Data), new PropertyMetadata(null));
        public static readonly DependencyProperty BuildingProperty = DependencyProperty.Register("Building", typeof(ISceneNode<Vector3>), typeof(Data), new PropertyMetadata(null));
        public static readonly DependencyProperty AreaProperty = DependencyProperty.Register("Area", typeof(ISceneNode<Vector3>), typeof(Data), new PropertyMetadata(null));
        /// <summary>
        /// Height defaults to 2, and HeightIProperty tags it in meters, so a new node starts 2 m
        /// high.
        /// </summary>
        public static readonly DependencyProperty HeightProperty = DependencyProperty.Register("Height", typeof(double), typeof(Data), new PropertyMetadata(2d));
        public static readonly DependencyProperty ProtectedRadiusReductionProperty = DependencyProperty.Register("ProtectedRadiusReduction", typeof(bool), typeof(Data), new PropertyMetadata(false));

        public Product Easat
        {
            get { return (Product)GetValue(EasatProperty); }
            set { SetValue(EasatProperty, value); }
        }
        public EasatNode EasatNode
        {
            get { return (EasatNode)GetValue(EasatNodeProperty); }
            set { SetValue(EasatNodeProperty, value); }
        }
        public ISceneNode<Vector3> Building
        {
            get { return (ISceneNode<Vector3>)GetValue(BuildingProperty); }
            set { SetValue(BuildingProperty, value); }
        }
        public ISceneNode<Vector3> Area
        {
            get { return (ISceneNode<Vector3>)GetValue(AreaProperty); }
            set { SetValue(AreaProperty, value); }
        }
        public double Height
        {
            get { return (double)GetValue(HeightProperty); }
            set { SetValue(HeightProperty, value); }
        }
        public bool ProtectedRadiusReduction
        {
            get { return (bool)GetValue(ProtectedRadiusReductionProperty); }
            set { SetValue(ProtectedRadiusReductionProperty, value); }
        }

        public static readonly IProperty EasatNodeIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Data>(x => x.EasatNode).SetName("EarlyStreamerEmissionAirTerminal");
        public static readonly IProperty HeightIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Data>(x => x.Height).SetName("Height").SetGroup(LorsaRa.Math.Properties.Resources.Geometry).Do(x => Metadata.Quality[x] = SI.Base.Meter);
        public static readonly IProperty ProtectedRadiusReductionIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Data>(x => x.ProtectedRadiusReduction).SetName("ProtectedRadiusReduction").SetGroup(LorsaRa.Common.Properties.Resources.Group_Technical).Do(x => Metadata.Quality[x] = SI.Base.Meter);
        /// <summary>
        /// Exposes the current node's properties as sub-properties of EasatNodeIProperty, leaving
        /// out its transformation, followed by Height. When there is no node, Height is the only
        /// property yielded.
        /// </summary>
        public IEnumerable<IProperty> AvailableProperties
        {
            get
            {
                if (!TypeHelper.IsNull(EasatNode))
                {
                    foreach (IProperty prop in EasatNode.AvailableProperties)
                    {
                        if (prop != SceneNode<Vector3>.TransformationProperty)
                        {
                            yield return LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(EasatNodeIProperty, prop);
                        }
                    }
                }
                yield return HeightIProperty;
            }
        }
        /// <summary>
        /// Finishing needs both a created product and the node built from it, plus whatever the
        /// base class requires.
        /// </summary>
        public override bool CanFinish()
        {
            return !TypeHelper.IsNull(Easat) && !TypeHelper.IsNull(EasatNode) && base.CanFinish();
        }

        public override void Clear()
        {
            Building = null;
            Easat = null;
            EasatNode = null;
            base.Clear();
        }
        private IBoundingBox<Vector3> _selectedBuildingBounding = null;
        /// <summary>
        /// Changes to Easat or Height rebuild the node, and a change to EasatNode swaps it in the
        /// scene, so one Easat assignment cascades through both branches.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == EasatProperty || e.Property == HeightProperty)
            {
                if (!TypeHelper.IsNull(Easat))
                {
                    // A fresh node is created on every Easat or Height change.
                    // ProtectedRadiusReduction is only copied here, so changing it alone does not
                    // rebuild the node.
                    EasatNode node = EasatNode.CreateInitialized(Height);
                    node.Easat = Easat;
                    node.SetValue(Helper.ProtectedRadiusReductionProperty, ProtectedRadiusReduction);
                    EasatNode = node;
                }
            }
            else if (e.Property == EasatNodeProperty)
            {
                if (!TypeHelper.IsNull(Building) && !TypeHelper.IsNull(Area))
                {
                    // The replaced node is removed first, so Area holds at most the node this
                    // wizard currently owns.
                    if (e.OldValue is EasatNode)
                    {
                        Area.Children.Remove(e.OldValue as EasatNode);
                    }
                    if (e.NewValue is EasatNode)
                    {
                        EasatNode node = e.NewValue as EasatNode;

                        IBoundingBox<Vector3> bounding = _selectedBuildingBounding;
                        if (TypeHelper.IsNull(bounding))
                        {
                            // Without a selected box, the bounds come from merging the global
                            // boxes of Building's children. Evaluated point groups and nodes with
                            // the Easat semantic are skipped, so they do not shift the placement.
                            bounding = Building.Children.Where(ch =>
                            {
                                string sem = Project.Helper.Semantic(ch);
                                return sem != "EvaluatedPointsGroup" && sem != Helper.EasatSemantic;
                            }).Select(ch =>
                            { return ch.GlobalBoundingBox; }).Merge();
                        }
                        if (!TypeHelper.IsNull(bounding))
                        {
                            // The node takes the box position, raised by half its size along the
                            // second axis. For example, Position (4, 10, 0) with HalfSize.X2 = 6
                            // gives a translation of (4, 16, 0).
                            MatrixD3 t = MatrixD3.Translation(bounding.Position.X1, bounding.HalfSize.X2 + bounding.Position.X2, bounding.Position.X3);
                            node.Transformation = t;
                        }
                        // A rebuilt node keeps its predecessor's name, so Height edits do not
                        // rename it. Only the first node gets a new default name derived from
                        // Area.
                        if (e.OldValue is ISceneNode<Vector3>)
                        {
                            ISceneNode<Vector3> oldValue = e.OldValue as ISceneNode<Vector3>;
                            node.Name = oldValue.Name;
                        }
                        else
                        {
                            node.Name = Project.Helper.GetDefaultName(Area, Helper.EasatSemantic, Properties.Resources.EarlyStreamerEmissionAirTerminal, true);
                        }
                        Area.Children.Add(node);
                    }
                }
            }
        }
    }
}

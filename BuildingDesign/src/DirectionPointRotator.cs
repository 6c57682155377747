/*
 * Lets the user aim the selected scene nodes at the cursor while the left button is held. On
 * button down it draws a helper line from each selected node's global origin to the cursor, and it
 * stores, per node, a transformation that undoes the node's current orientation. Each change of
 * the cursor's world position then turns every node from the negated second basis vector toward
 * the cursor. Each update first undoes the rotation applied last and then applies the new one. On
 * button up the lines are removed, and each node gets a one-shot handler that clears its stored
 * target point once its global transformation changes.
 */
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D2;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Properties;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.Project;
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Modelling.Scene.Materials;
using System.ComponentModel;

namespace BuildingDesign
{
    /// <summary>
    /// Rotates selected node depending on the movement of the point.
    /// </summary>
    public class DirectionPointRotator : ObserverBase<Vector3>
    {
        #region Fields

        /// <summary>
        /// One helper line per node selected at button down, in the same order as
        /// SceneManager.SelectedNodes; updates match nodes to lines purely by index.
        /// </summary>
        private IList<GeometryNode<Line>> _lineNodes;
        /// <summary>
        /// Global origin of each node, appended in step with _lineNodes.
        /// </summary>
        private IList<Vector3> _centers;
        /// <summary>
        /// Per node, the transformation that undoes the rotation applied last; null only when the
        /// node had no transformation at button down and no update has run yet.
        /// </summary>
        private IList<ITransformation<Vector3, double>> _rotations;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectionPointRotator"/> class.
        /// </summary>
        public DirectionPointRotator()
            : base()
        {
            _lineNodes = new List<GeometryNode<Line>>();
            _centers = new List<Vector3>();
            _rotations = new List<ITransformation<Vector3, double>>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public override string Name
        {
            get { return Resources.DirectionPointRotator; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Called after property changed handler call.
        /// </summary>
        /// <param name="propertyName">The name of the property.</param>
        /// <param name="newValue">The new value.</param>
        /// <param name="oldValue">The old value.</param>
        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null) 
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);

            // Only disabling is handled: the helper lines leave the scene and all three lists are
            // emptied, so a later cursor update finds no lines to move.
            if (propertyName == nameof(IsEnabled) && !IsEnabled)
            {

                LorsaRa.Common.Collections.Helper.Remove(Observable.SceneManager.Root.Children, _lineNodes);

                _rotations.Clear();
                _lineNodes.Clear();
                _centers.Clear();
            }

        }

        /// <summary>
        /// Does handler subscription.
        /// </summary>
        /// <param name="observable">The observable.</param>
        protected override void DoSubscribe(ISceneViewerHost<Vector3> observable)
        {
            // The cursor-position handler is not attached here; it is attached on button down and
            // detached on button up, so nodes turn only while the button is held.
            observable.SceneViewerMouseLeftButtonDown += OnObservableMouseDown;
            observable.SceneViewerMouseLeftButtonUp += OnObservableMouseUp;
        }

        /// <summary>
        /// Does handler unsubscription.
        /// </summary>
        /// <param name="observable">The observable.</param>
        protected override void DoUnsubscribe(ISceneViewerHost<Vector3> observable)
        {
            observable.SceneViewerMouseLeftButtonDown -= OnObservableMouseDown;
            observable.SceneViewerMouseLeftButtonUp -= OnObservableMouseUp;
            // The cursor handler is detached too, because unsubscription can happen while the
            // button is still down.
            observable.PropertyChanged -= OnObservablePropertyChanged;
        }

        private void OnObservablePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Observable.CursorPositionInWorld))
            {
                UpdateTransfromations();
            }
        }
        private void UpdateTransfromations()
        {
            var nodes = Observable.SceneManager.SelectedNodes;
            // If the selection count differs from the count at button down, the stored lists no
            // longer line up by index, so nothing is changed.
            if (_lineNodes.Count != nodes.Count)
            {
                return;
            }
            Vector3 cursorPos = Observable.CursorPositionInWorld;
            int index = 0;
            foreach (GeometryNode<Line> lineNode in _lineNodes)
            {
                // The line keeps its start at the node's global origin and follows the cursor with
                // its end.
                lineNode.Geometry.End = cursorPos;

                // The rotation is built in the parent's space so that it composes with the node's
                // own parent-relative transformation.
                var rotationMatrix = CreateRotation(lineNode.Geometry.Start, cursorPos, nodes[index].Parent.InverseGlobalTransformation);
                ApplyRotation(nodes[index], _rotations[index], rotationMatrix);
                SetRotationTargetPoint(nodes[index]);
                // Storing the inverse lets the next update undo this rotation first, so rotations
                // replace each other instead of piling up.
                _rotations[index] = rotationMatrix.Inverse;
                index++;
            }
        }

        private void ApplyRotation(ISceneNode<Vector3> node, ITransformation<Vector3, double> previousInverseRotation, ITransformation<Vector3, double> rotation)
        {
            if(node.Transformation != null)
            {
                ITransformation<Vector3, double> result = node.Transformation.Clone() as ITransformation<Vector3, double>;
                if (previousInverseRotation != null)
                {
                    // On the first update this is the inverse of the node's original orientation,
                    // so that orientation is replaced rather than added to.
                    result = result.Prepend(previousInverseRotation);
                }
                result = result.Prepend(rotation);
                node.Transformation = result;
            }
            else 
            {
                // Without a transformation object, the same undo-then-rotate order goes through
                // node.Transform.
                if (previousInverseRotation != null) 
                {
                    node.Transform(previousInverseRotation);
                }
                node.Transform(rotation);
            }
        }

        private void OnObservableMouseDown(object sender, EventArgs e)
        {
            // Lines from an earlier press are removed before the lists are refilled.
            LorsaRa.Common.Collections.Helper.Remove(Observable.SceneManager.Root.Children, _lineNodes);
            _centers.Clear();
            _lineNodes.Clear();
            _rotations.Clear();
            foreach (ISceneNode<Vector3> node in Observable.SceneManager.SelectedNodes)
            {
                //Get global position

                Vector3 posLocal = Vector3.Zero;
                // Transforming the zero vector by the global transformation yields the node's
                // world origin; without one the origin stays at zero.
                if (node.GlobalTransformation != null)
                {
                    node.GlobalTransformation.TransformPoint(ref posLocal);
                }

                Line linelocal = new Line(posLocal, Observable.CursorPositionInWorld);
                //Create drawable line
                _lineNodes.Add(LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(linelocal));
                _centers.Add(posLocal);

                if (node.Transformation != null)
                {
                    // Appending the negated position strips the translation, so only the
                    // orientation part is inverted. For example, a node translated by (2,0,0) gets
                    // (-2,0,0) appended, which gives identity, so its stored inverse is identity.
                    MatrixD3 translation = MatrixD3.Translation(-node.Transformation.TransformPoint(Vector3.Zero));
                    _rotations.Add(node.Transformation.Append(translation).Inverse);
                    continue;
                }
                // Null keeps the list aligned and tells ApplyRotation there is nothing to undo.
                _rotations.Add(null);
            }
            LorsaRa.Common.Collections.Helper.Add(Observable.SceneManager.Root.Children, _lineNodes);



            // Handlers left from an earlier button up are detached, so the rotations applied while
            // dragging don't clear the target point being set.
            foreach (var node in Observable.SceneManager.SelectedNodes)
            {
                node.PropertyChanged -= OnNodePropertiesChanged;
            }

            // An immediate update turns the nodes toward the press position before the cursor
            // moves.
            UpdateTransfromations();
            // Removing before adding keeps exactly one subscription even if button down repeats
            // without a button up.
            Observable.PropertyChanged -= OnObservablePropertyChanged;
            Observable.PropertyChanged += OnObservablePropertyChanged;
        }

        private void OnObservableMouseUp(object sender, EventArgs e)
        {
            Observable.PropertyChanged -= OnObservablePropertyChanged;
            //Subscribe on node details changes when line is not displayed
            LorsaRa.Common.Collections.Helper.Remove(Observable.SceneManager.Root.Children, _lineNodes);
            // Attached only now, so later changes made elsewhere clear the point; removing first
            // avoids duplicate handlers.
            foreach (var node in Observable.SceneManager.SelectedNodes)
            {
                //Set point to .0, .0, .0 if transformation has been changed manually
                node.PropertyChanged -= OnNodePropertiesChanged;
                node.PropertyChanged += OnNodePropertiesChanged;
            }
        }

        /// <summary>
        /// Both points are taken into the parent's space, and the result turns the negated second
        /// basis vector onto the direction from nodeCenter to currentPosition, about the origin.
        /// </summary>
        private MatrixD3 CreateRotation(Vector3 nodeCenter, Vector3 currentPosition, ITransformation<Vector3, double> parentInverseGlobalTranformation)
        { 
           
            if (parentInverseGlobalTranformation != null)
            {
                parentInverseGlobalTranformation.TransformPoint(ref nodeCenter);
                parentInverseGlobalTranformation.TransformPoint(ref currentPosition);
            }

            Vector3 vector = (currentPosition - nodeCenter).Normalized;
            var forward = Vector3.E2Negated;
            // When the direction already equals forward, identity is returned instead of building
            // a rotation between equal vectors.
            if(vector == forward)
            {
                return MatrixD3.Identity;
            }

            return MatrixD3.Rotation(forward, vector, Vector3.Zero);
        }

        private void SetRotationTargetPoint(ISceneNode<Vector3> node)
        {
            Vector3 cursorPos = Observable.CursorPositionInWorld;
            // The target point is stored relative to the enclosing room or area; a node with
            // neither keeps no point.
            var room = BuildingDesign.Project.Helper.FindSemanticParent(node, "Room", "Area");

            if(room == null)
            {
                return;
            }
            
            if (room.GlobalTransformation != null)
            {
                room.InverseGlobalTransformation.TransformPoint(ref cursorPos);
            }

            // Existence is checked before setting, since after the set the property is always
            // present.
            bool containsSetting = false;
            if (node.DP.Contains(BuildingDesign.Helper.DirectionRotatorPointProperty)) 
            {
                containsSetting = true;
            }

            BuildingDesign.Helper.SetDirectionRotatorPoint(node, cursorPos);

            // Only a newly added property changes the set of available properties, so listeners
            // are notified only in that case.
            if (!containsSetting) 
            {
                node.DP.NotifyAvailablePropertiesChanged();
            }
        }

        /// <summary>
        /// Static, so the same handler can be added and removed regardless of which rotator
        /// instance attached it.
        /// </summary>
        private static void OnNodePropertiesChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // On the first global transformation change, the point is cleared, listeners are told,
            // and the handler detaches itself, so it runs at most once per attachment.
            if (e.PropertyName == nameof(ISceneNode<Vector3>.GlobalTransformation))
            {
                ISceneNode<Vector3> asSceneNode = sender as ISceneNode<Vector3>;
                LorsaRa.Common.Collections.Helper.ClearValue(asSceneNode, BuildingDesign.Helper.DirectionRotatorPointProperty);
                asSceneNode.DP.NotifyAvailablePropertiesChanged();
                asSceneNode.PropertyChanged -= OnNodePropertiesChanged;
            }
        }


        #endregion
    }
}

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.WPF;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Physics;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.PropertyDefinitions;
using BuildingDesign.CAD;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

using ncs = System.Collections.Specialized;
using sw = System.Windows;

namespace BuildingDesign.Project;

public partial class ProjectViewModel : SimpleViewModelBase<Project>, IWeakEventListener 
{
    /// <summary>
    /// Builds every scene observer and the "Manipulation" toolbar group. Toolbar buttons follow the
    /// order in which the observers are added here.
    /// </summary>
    private void AddManipulators()
    {
        List<ToolBarCommands> commands = new List<ToolBarCommands>();
        //Trackball
        _trackball = new Trackball(Vector3.Zero, Vector3.E2)
        {
            UseStepSize = false,
            IsEnabled = true
        };
        // Trackball transform changes are forwarded to this view model.
        _trackball.TransformChanged += OnTrackballTransformChanged;
        // The trackball goes into _observers directly, so it gets no toolbar command and no
        // property change handler.
        _observers.Add(_trackball);

        InitSelector();

        //Translator
        _translator = new Translator()
        {
            IsEnabled = false,
            TranslatedNodes = _sceneEditor.SceneManager.SelectedNodes
        };
        AddManipulator(_translator, commands);

        //Rotator
        var rotator = new Rotator()
        {
            IsEnabled = false,
            EllipseMaterial = new SurfaceMaterial<Vector3>(SurfaceModes.Interior, new ColorBrush(DefaultMaterials.RotatorBackgroundColor, 0.4)),
            ArcMaterial = Helper.CreateSurfaceMaterial(DefaultMaterials.RotatorArcColor, DefaultMaterials.RotatorArcBorderColor, 4, 0.6),
            TickMaterial = Helper.CreatePointMaterial(DefaultMaterials.ManipulationPointsColor, 7),
            AngleFormatter = (angle) => LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatPropertyValue(angle, EditorData<Vector3>.AngleProperty) as string,
            TickTextMaterial = Helper.CreateTextMaterial(LorsaRa.Common.Colors.Colors.Black, 250),
        };
        AddManipulator(rotator, commands, OnCanRotator);

        //DirectionPointRotator
        var directionPointRotator = new DirectionPointRotator()
        {
            IsEnabled = false
        };
        AddManipulator(directionPointRotator, commands, OnCanDirectionPointRotator);

        //CenterTranslator
        CenterTranslator centerTranslator = new CenterTranslator()
        {
            IsEnabled = false
        };
        AddManipulator(centerTranslator, commands, OnCanCenterTranslator);

        //AlignTranslator
        AlignTranslator alignTranslator = new AlignTranslator()
        {
            IsEnabled = false
        };
        AddManipulator(alignTranslator, commands, OnCanManipulator);

        //GridNodeItemsRotator
        GridNodeItemsRotator gridNodeItemsRotator = new GridNodeItemsRotator()
        {
            IsEnabled = false
        };
        AddManipulator(gridNodeItemsRotator, commands, OnCanGridNodeItemsRotation);

        //Snapper
        _snapper = new Snapper();
        // The snapper is kept in _snapper so UpdateEnabledSnapTypes can set its snap kinds later.
        AddManipulator(_snapper, commands);

        //GuideLines
        GuideLinesInteractor guideLinesInteractor = new GuideLinesInteractor(this);
        AddManipulator(guideLinesInteractor, commands);

        //XY selector (rectangle/faces)
        AddManipulator(new PlanarGeometrySelector()
        {
            IsEnabled = false
        }, null, null);

        AddManipulator(new Opening.SemanticSelector(this, ["Wall", "Ceiling", "Floor"])
        {
            IsEnabled = false
        }, null, null);

        //DistanceMeasurement
        DistanceMeasurement distanceMeasurement = new DistanceMeasurement()
        {
            IsEnabled = false,
        };
        AddManipulator(distanceMeasurement, commands, OnCanMeasureManipulator);

        //AngleMeasurement
        AngleMeasurement angleMeasurement = new AngleMeasurement()
        {
            IsEnabled = false
        };
        AddManipulator(angleMeasurement, commands, OnCanMeasureManipulator);

        //SetOrigin
        OriginSelector originSelector = new OriginSelector(this)
        {
            IsEnabled = false
        };
        AddManipulator(originSelector, commands, OnCanSetOrigin);

        //CadDrawingSynchronizer
        CadDrawingSynchronizer cadDrawingSynchronizer = new CadDrawingSynchronizer(this)
        {
            IsEnabled = false
        };
        AddManipulator(cadDrawingSynchronizer, commands);

        // The stop command is looked up among commands already registered and is added last, so it
        // ends the toolbar group.
        IRelayCommand stopManipulatingcommand = base.Commands.FirstOrDefault("StopManipulating");
        commands.Add(new ToolBarCommands(stopManipulatingcommand));
        AddCommands("Manipulation", commands.ToArray());

    }

    /// <summary>
    /// Registers an observer with the scene and, when a command list is given, adds a toolbar
    /// command whose parameter is the observer. A null command list registers the observer with no
    /// toolbar entry.
    /// </summary>
    public void AddManipulator(ObserverBase<Vector3> observer, IList<ToolBarCommands> commands, Predicate<ObserverBase<Vector3>> canExecute = null)
    {
        _observers.Add(observer);
        observer.PropertyChanged += OnManipulatorPropertyChanged;
        // Observers added without their own predicate fall back to the general OnCanManipulator
        // check.
        if (canExecute == null)
        {
            canExecute = OnCanManipulator;
        }
        if (commands != null)
        {
            // The command is keyed by the observer's type name, so two observers of the same type
            // would get the same key.
            RelayCommand<ObserverBase<Vector3>> manipulateCommand = Commands.Add<ObserverBase<Vector3>>(OnManipulatorCommand, canExecute, observer.GetType().Name, observer.Name);
            commands.Add(new ToolBarCommands(manipulateCommand, observer));
        }
    }

    /// <summary>
    /// Chooses which snap point kinds the snapper offers. While manipulating: none when a selector
    /// is active, everything except Data when only factory nodes are being moved, otherwise
    /// everything. When not manipulating, only Data snaps are offered, and only if the scene root
    /// holds a factory manipulation node.
    /// </summary>
    private void UpdateEnabledSnapTypes()
    {
        if (IsManipulatingOn)
        {
            // Selectors pick geometry directly, so snapping is switched off while one of them is
            // enabled.
            if (Observers.Where(o => o.IsEnabled).Any(o => o is BuildingDesign.Opening.SemanticSelector || o is PlanarGeometrySelector))
            {
                _snapper.EnabledSnapTypes = SnapPointType.None;
            }
            else if (Translator.IsEnabled && Translator.TranslatedNodes.IsNullOrEmpty() == false && Translator.TranslatedNodes.All(n => n.IsFactoryManipulationNode()))
            {
                // Clears only the Data flag and keeps every other snap kind.
                _snapper.EnabledSnapTypes = SnapPointType.All & ~SnapPointType.Data;
            }
            else
            {
                _snapper.EnabledSnapTypes = SnapPointType.All;
            }
        }
        else
        {
            // Only direct children of the root are checked, not deeper descendants.
            if (SceneEditor.SceneManager.Root.Children.Any(n => n.IsFactoryManipulationNode()))
            {
                _snapper.EnabledSnapTypes = SnapPointType.Data;
            }
            else
            {
                _snapper.EnabledSnapTypes = SnapPointType.None;
            }
        }
    }
}

/*
 * Offers CAD polygon drawing as an interactive factory for evaluated points groups. It is listed
 * under the polygon group name in the CAD factories category and reports true both for adding X2
 * to CAD geometry and for applying the CAD drawing offset. Drawing itself is handed to a new CAD
 * polygon factory.
 */
using System;
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Factories;
using BuildingDesign.Project;

namespace BuildingDesign.EvaluatedPointsGroups.Factories;

/// <summary>
/// Factory drawing with the <see cref="BuildingDesign.CAD.CADPolygonFactory"/> factory.
/// </summary>
public class CADPolygonFactory : InteractiveFactory
{
   /// <inheritdoc />
   public CADPolygonFactory()
      : base(Properties.Resources.PolygonGroupFactoryName, Properties.Resources.CADFactories)
   {
      // Preference 301 is one above the 300 of the CAD rectangle factory.
      Preference = 301;
   }

   /// <inheritdoc />
   public override String Id => "EvaluatedPointsGroups_CADPolygonFactory";

   /// <inheritdoc />
   public override Boolean AddX2ToCADGeometry => true;

   /// <inheritdoc />
   protected override Boolean ApplyCADDrawingOffset => true;

   /// <inheritdoc />
   protected override ISceneNodeFactory<Vector3> SelectGeometryFactory(ProjectViewModel projectViewModel)
   {
      return new CAD.CADPolygonFactory(ProjectViewModel.SceneEditor.SceneManager);
   }
}

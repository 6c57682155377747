/*
 * Offers two-point CAD rectangle drawing as an interactive factory for evaluated points groups. It
 * is listed under the rectangle factory name in the CAD factories category and reports true both
 * for adding X2 to CAD geometry and for applying the CAD drawing offset. Drawing itself is handed
 * to a new CAD rectangle factory.
 */
using System;
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Factories;
using BuildingDesign.Project;

namespace BuildingDesign.EvaluatedPointsGroups.Factories;

/// <summary>
/// Factory drawing with the <see cref="BuildingDesign.CAD.CADRectangleFactory"/> factory.
/// </summary>
public class CADRectangleFactory : InteractiveFactory
{
   /// <inheritdoc />
   public CADRectangleFactory()
      : base(Properties.Resources.TwoPointsRectangleFactoryName, Properties.Resources.CADFactories)
   {
      // Preference 300 is one below the 301 of the CAD polygon factory.
      Preference = 300;
   }

   /// <inheritdoc />
   public override String Id => "EvaluatedPointsGroups_CADRectangleFactory";

   /// <inheritdoc />
   public override Boolean AddX2ToCADGeometry => true;

   /// <inheritdoc />
   protected override Boolean ApplyCADDrawingOffset => true;

   /// <inheritdoc />
   protected override ISceneNodeFactory<Vector3> SelectGeometryFactory(ProjectViewModel projectViewModel)
   {
      return new CAD.CADRectangleFactory(ProjectViewModel.SceneEditor.SceneManager);
   }
}

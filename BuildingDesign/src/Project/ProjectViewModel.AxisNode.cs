/*
 * Builds a coordinate-axis marker as a scene node. It has a small sphere at the origin and three
 * arms in red, green and blue, each made of a shaft, a cone tip and a text label. A single size,
 * d24 = 1, sets every length, and x = 0.1 sets the sphere, the cone size and how far each label
 * sits past its tip. Each piece is added to the Axie node, which is then wrapped in an outer node
 * tagged with the "CoordinatesOrigin" semantic.
 */
using System;
using LorsaRa.Common.Colors;
using LorsaRa.Common.MVVM;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using Matrix = LorsaRa.Math.LinearAlgebra.MatrixD3;
using IMaterial = LorsaRa.Modelling.Scene.Materials.IMaterial<LorsaRa.Math.LinearAlgebra.Vector3>;
using FontStretches = LorsaRa.Modelling.Materials.FontStretches;
using FontStyles = LorsaRa.Modelling.Materials.FontStyles;
using FontWeights = LorsaRa.Modelling.Materials.FontWeights;
using TextDecorations = LorsaRa.Modelling.Materials.TextDecorations;

namespace BuildingDesign.Project;

public partial class ProjectViewModel : LorsaRa.Common.MVVM.SimpleViewModelBase<Project>, System.Windows.IWeakEventListener {
    /// <summary>
    /// Each call builds a new node tree, but within one call all three arms share one cylinder
    /// instance and one cone instance.
    /// </summary>
    private ISceneNode<Vector3> CreateAxisNode() {
        double d24 = 1d;
        // With d24 = 1 this gives x = 0.1, which the sphere, the cone ellipse, the cone extrusion
        // depth and the label offsets all use.
        double x = d24 / 10d;
        // Only the nodes that wrap this geometry are transformed, never LeftCyl itself, so the one
        // instance can serve all three shafts.
        Cylinder LeftCyl = new(d24/20d, d24, true);
        // The ellipse is rotated -π/2 about E1 and then extruded by x to form the cone tip.
        ExtrudedGeometryPoint  cone = new(new Ellipse(x,GeometryWithBorderModes.Solid, Matrix.Rotation( Vector3.E1, -Math.PI/2d)),x);
        LorsaRa.Modelling.Scene.Nodes.SceneNode<Vector3> Axie = new();
        // This sphere marks the origin and is added without a material argument, unlike the arms.
        Axie.Children.Add(LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(new Ellipsoid(x)));
        IBrush WhiteBrush=new ColorBrush(Colors.White);
        IColor ItemsColor = LorsaRa.Common.Colors.Colors.Red;
        IMaterial ItemsMaterial = new SurfaceMaterial<Vector3>(SurfaceModes.Fill, new ColorBrush(ItemsColor), LorsaRa.Modelling.Scene.Nodes.Helper.DefaultMeshParameters);
        GeometryNode<Cylinder> ItemsToCyl = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(LeftCyl, ItemsMaterial);
        // The cone uses Border mode with a white brush plus a red curve material of width 1, so
        // the arm colour appears on its outline.
        GeometryNode<ExtrudedGeometryPoint> ItemsToCone = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(cone, new SurfaceMaterial<Vector3>(SurfaceModes.Border,WhiteBrush , LorsaRa.Modelling.Scene.Nodes.Helper.DefaultMeshParameters, new CurveMaterial<Vector3>(1d, new ColorBrush(ItemsColor), null, LorsaRa.Modelling.Scene.Nodes.Helper.DefaultMeshParameters)));
        // The shaft is rotated onto X first and then shifted 0.5, half its length of 1, while the
        // cone is placed at x = 1.
        ItemsToCyl.Transform(Matrix.Rotation( Vector3.E3, Math.PI/2d));
        ItemsToCyl.Transform(Matrix.Translation(d24/2d, 0d, 0d));
        ItemsToCone.Transform(Matrix.Rotation( Vector3.E3, -Math.PI/2d));
        ItemsToCone.Transform(Matrix.Translation(d24, 0d, 0d));
        Axie.Children.Add(ItemsToCyl);
        Axie.Children.Add(ItemsToCone);
        IColor ItemColor1 = LorsaRa.Common.Colors.Colors.Green;
        IMaterial StraightLineMaterial1 = new SurfaceMaterial<Vector3>(SurfaceModes.Fill, new ColorBrush(ItemColor1), LorsaRa.Modelling.Scene.Nodes.Helper.DefaultMeshParameters);
        GeometryNode<Cylinder> Cyl1 = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(LeftCyl, StraightLineMaterial1);

        GeometryNode<ExtrudedGeometryPoint> Cone1 = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(cone,
            new SurfaceMaterial<Vector3>(SurfaceModes.Border, WhiteBrush
                , LorsaRa.Modelling.Scene.Nodes.Helper.DefaultMeshParameters
                , new CurveMaterial<Vector3>(1d, new ColorBrush(ItemColor1), null, LorsaRa.Modelling.Scene.Nodes.Helper.DefaultMeshParameters)));
        // The green shaft gets no rotation and is only shifted 0.5 along +Y, with its cone at y =
        // 1.
        Cyl1.Transform(Matrix.Translation(0d, d24 / 2d, 0d));
        Cone1.Transform(Matrix.Translation(0d, d24, 0d));
        Axie.Children.Add(Cyl1);
        Axie.Children.Add(Cone1);
        IColor ItemColor2 = LorsaRa.Common.Colors.Colors.Blue;
        IMaterial StLneMaterial2 = new SurfaceMaterial<Vector3>(SurfaceModes.Fill, new ColorBrush(ItemColor2), LorsaRa.Modelling.Scene.Nodes.Helper.DefaultMeshParameters);
        GeometryNode<Cylinder> StLne2 = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(LeftCyl, StLneMaterial2);

        GeometryNode<ExtrudedGeometryPoint> tc2 = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(cone
           , new SurfaceMaterial<Vector3>(SurfaceModes.Border, WhiteBrush
               , LorsaRa.Modelling.Scene.Nodes.Helper.DefaultMeshParameters, new CurveMaterial<Vector3>(1d, new ColorBrush(ItemColor2), null, LorsaRa.Modelling.Scene.Nodes.Helper.DefaultMeshParameters)));
        // The blue shaft is rotated -π/2 about E1 and shifted to z = -0.5, so this arm points
        // toward negative Z, with its tip at z = -1.
        StLne2.Transform(Matrix.Rotation( Vector3.E1, -Math.PI/2d));
        StLne2.Transform(Matrix.Translation(0d, 0d, -d24/2d));
        tc2.Transform(Matrix.Rotation( Vector3.E1, -Math.PI/2d));
        tc2.Transform(Matrix.Translation(0d, 0d, -d24));
        Axie.Children.Add(StLne2);
        Axie.Children.Add(tc2);
        // All three labels use this same font size.
        int fontSize = 350;
        TextMaterial<Vector3> LeftTxtMaterial = new TextMaterial<Vector3>("Arial", fontSize, FontStretches.Normal, FontStyles.Normal, FontWeights.Normal, TextDecorations.None, null, ItemsColor, new ContentBox<Vector3>());
        TextNode lName = new("X", LeftTxtMaterial);
        // The label sits at 1 + 0.1 × 3 = 1.3, beyond the cone tip. Here the translation comes
        // before XZToXY, while the "Y" label applies XZToXY first.
        lName.Transform(Matrix.Translation(d24+x*3,-0d, 0d));
        lName.Transform(Matrix.XZToXY);
        Axie.Children.Add(lName);
        TextMaterial<Vector3> ItemsNameMaterial = new TextMaterial<Vector3>("Arial", fontSize, FontStretches.Normal, FontStyles.Normal, FontWeights.Normal, TextDecorations.None, null, ItemColor1, new ContentBox<Vector3>());
        // The green arm along +Y carries the label "Z", placed at y = 1.3.
        TextNode topName = new("Z", ItemsNameMaterial);
        topName.Transform(Matrix.Translation(0d, d24+x*3, 0d));
        Axie.Children.Add(topName);
        TextMaterial<Vector3> BackMaterial = new TextMaterial<Vector3>("Arial", fontSize, FontStretches.Normal, FontStyles.Normal, FontWeights.Normal, TextDecorations.None, null, ItemColor2, new ContentBox<Vector3>());
        // The blue arm along -Z carries the label "Y", placed at z = -1.3.
        TextNode BackName = new("Y", BackMaterial);
        BackName.Transform(Matrix.XZToXY);
        BackName.Transform(Matrix.Translation(0d, 0d, -d24-x*3));
        Axie.Children.Add(BackName);
        // The outer node holds Axie as its only child.
        SceneNode<Vector3> node = new(new ISceneNode<Vector3>[]{Axie});
        LorsaRa.Modelling.Scene.Nodes.Helper.SetSemantic(node, "CoordinatesOrigin");
        return node;
    }

}

/*
 * Converts between Assimp scenes and the LorsaRa scene graph in both directions. Import loads each
 * file through one AssimpContext and turns every Assimp mesh into a triangle or polygon mesh, kept
 * in a list indexed like the Assimp mesh array. ConvertNode then walks the Assimp node tree and
 * flattens it into geometry nodes under one node per file. Export works the other way: ExportNode
 * walks the scene graph, turns each meshable geometry into polygons and adds a mesh, a material
 * and a node directly under a single root. The path's extension chooses the Assimp export format.
 */
namespace BuildingDesign.ModelImport;

using Assimp;
using LorsaRa.Lighting.Materials;
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Properties;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;

using System.Collections.Generic;
using IO = System.IO;

public class AssimpModelImport
{
    /// <summary>
    /// The same surface modes are passed to every material created for the imported meshes.
    /// </summary>
    public static ISceneNode<Vector3> Import(string[] paths, SurfaceModes surfaceModes = SurfaceModes.Both)
    {
        ValidationHelper.ValidateNonNullOrEmptyArgument(paths, "paths");

        List<ISceneNode<Vector3>> sceneNodes = new List<ISceneNode<Vector3>>();
        // Reused for each file and cleared after it; position i holds the conversion of the file's
        // Assimp mesh i, or null for an unsupported primitive type, so a node's mesh indices can
        // look entries up directly.
        List<IMesh<Vector3>> meshes = new List<IMesh<Vector3>>();

        using (AssimpContext ctx = new AssimpContext())
        {
            foreach (string path in paths)
            {
                Scene model = null;

                model = ctx.ImportFile(path, PostProcessPreset.TargetRealTimeQuality);

                for (int i = 0; i < model.MeshCount; i++)
                {
                    meshes.Add(ConvertMesh(model.Meshes[i]));
                }

                SceneNode<Vector3> node = new SceneNode<Vector3>();
                node.Name = IO.Path.GetFileNameWithoutExtension(path);
                // Starts from the identity, so transforms accumulate only within this file's node
                // tree.
                ConvertNode(model, model.RootNode, meshes, node.Children, MatrixD3.Identity, surfaceModes);
                sceneNodes.Add(node);

                // Cleared so that mesh indices of the next file never resolve to this file's
                // meshes.
                meshes.Clear();
            }

            // One path returns its file node as is; several paths are grouped under a new node
            // with one child per file.
            if (sceneNodes.Count == 1) return sceneNodes[0];
            return new SceneNode<Vector3>(sceneNodes);
        }
    }

    public static void Export(ISceneNode<Vector3>[] sceneNodes, string path)
    {
        ValidationHelper.ValidateNonNullArgument(sceneNodes, "sceneNodes");
        ValidationHelper.ValidateNonNullOrEmptyArgument(path, "path");

        Scene model = new Assimp.Scene();

        // Every exported node is attached directly to this root; the scene graph's hierarchy is
        // not rebuilt.
        model.RootNode = new Node("Root");
        foreach (ISceneNode<Vector3> sceneNode in sceneNodes)
        {
            ExportNode(sceneNode, model);
        }

        // For example "model.obj" gives "obj", which is passed as the Assimp format id; a path
        // without an extension gives an empty string.
        string format = IO.Path.GetExtension(path).Replace(".", string.Empty);

        using (AssimpContext ctx = new AssimpContext())
        {
            ctx.ExportFile(model, path, format);
        }
    }

    private static void ConvertNode(Scene model, Node assimpNode, List<IMesh<Vector3>> meshes, IList<ISceneNode<Vector3>> sceneNodes, MatrixD3 parentTransformation, SurfaceModes surfaceModes)
    {
        // The node's local matrix is combined with the one accumulated from its ancestors, so each
        // level carries its full transform down to its children.
        MatrixD3 transformation = ConvertTransformation(assimpNode.Transform) * parentTransformation;
        for (int i = 0; i < assimpNode.MeshCount; i++)
        {
            int meshIndex = assimpNode.MeshIndices[i];
            IMesh<Vector3> mesh = meshes[meshIndex];
            if (mesh != null)
            {
                IBoundingBox<Vector3> volume = mesh.BoundingBox;
                // Meshes with no bounding box, a zero-size box or no faces produce no node.
                if (volume != null && !volume.HalfSize.IsZero && mesh.ChildrenCount != 0)
                {
                    IlluminationMaterial material = CreateMaterial(model, model.Meshes[meshIndex].MaterialIndex, surfaceModes);

                    // A scaled transform is baked into the vertices of a clone, so the shared
                    // entry in meshes stays unchanged for other Assimp nodes that use the same
                    // index; otherwise the transform is kept on the node and left unset when it is
                    // the identity.
                    if(transformation.ToTransformationD3().Scale != Vector3.One)
                    {
                        mesh = mesh.CloneOrDefault();
                        mesh.Transform(transformation);
                        sceneNodes.Add(LorsaRa.Modelling.Scene.Nodes.Helper.Node(mesh, material));
                    }
                    else
                    {
                        IGeometryNode<Vector3> node = LorsaRa.Modelling.Scene.Nodes.Helper.Node(mesh, material);
                        if (!transformation.IsIdentity)
                        {
                            node.Transformation = transformation;
                        }
                        sceneNodes.Add(node);
                    }

                    // Whichever branch ran, the node just added is the last one, so every mesh of
                    // one Assimp node gets that node's name.
                    sceneNodes[sceneNodes.Count - 1].Name = assimpNode.Name;
                }
            }
        }

        // Children add to the same list, so the Assimp hierarchy is flattened and each resulting
        // node carries its fully accumulated transform.
        for (int i = 0; i < assimpNode.ChildCount; i++)
        {
            ConvertNode(model, assimpNode.Children[i], meshes, sceneNodes, transformation, surfaceModes);
        }
    }

    private static MatrixD3 ConvertTransformation(Matrix4x4 transform)
    {
        // The matrix is transposed: Assimp's A1..D1 become the first column here.
        return new MatrixD3(
                transform.A1, transform.B1, transform.C1, transform.D1,
                transform.A2, transform.B2, transform.C2, transform.D2,
                transform.A3, transform.B3, transform.C3, transform.D3,
                transform.A4, transform.B4, transform.C4, transform.D4);
    }

    private static Matrix4x4 ConvertTransformation(MatrixD3 transform)
    {
        // Reverses the transposition above and narrows each double to float, so precision can be
        // lost.
        return new Matrix4x4(
                (float)transform.M11, (float)transform.M21, (float)transform.M31, (float)transform.M41,
                (float)transform.M12, (float)transform.M22, (float)transform.M32, (float)transform.M42,
                (float)transform.M13, (float)transform.M23, (float)transform.M33, (float)transform.M43,
                (float)transform.M14, (float)transform.M24, (float)transform.M34, (float)transform.M44);
    }

    private static IMesh<Vector3> ConvertMesh(Mesh assimpMesh)
    {
        Vector3[] points = new Vector3[assimpMesh.VertexCount];
        for (int i = 0; i < assimpMesh.VertexCount; i++)
        {
            Vector3D pv = assimpMesh.Vertices[i];
            points[i] = new Vector3(pv.X, pv.Y, pv.Z);
        }

        // Faces with fewer than three indices are dropped, and only the first three indices of a
        // face are used.
        if (assimpMesh.PrimitiveType == PrimitiveType.Triangle)
        {
            List<IndexTriangle> triangles = new List<IndexTriangle>(assimpMesh.FaceCount);
            for (int i = 0; i < assimpMesh.FaceCount; i++)
            {
                Face face = assimpMesh.Faces[i];
                if (face.IndexCount >= 3)
                {
                    triangles.Add(new IndexTriangle(face.Indices[0], face.Indices[1], face.Indices[2]));
                }
            }
            return new TriangleMesh(points, triangles);
        }

        // Polygon faces keep all their indices, whatever their count.
        if (assimpMesh.PrimitiveType == PrimitiveType.Polygon)
        {
            List<IndexPolygon> polygons = new List<IndexPolygon>(assimpMesh.FaceCount);
            for (int i = 0; i < assimpMesh.FaceCount; i++)
            {
                Face face = assimpMesh.Faces[i];
                int[] indexes = new int[face.IndexCount];
                for (int j = 0; j < face.IndexCount; j++)
                {
                    indexes[j] = face.Indices[j];
                }
                polygons.Add(new IndexPolygon(indexes));
            }
            return new PolygonMesh(points, polygons);
        }

        // Any other primitive type, including a mesh whose type combines several flags, gives
        // null, which ConvertNode skips.
        return null;
    }

    private static Mesh ConvertMesh(PolygonMesh mesh)
    {
        Mesh model = new Mesh(string.Empty, PrimitiveType.Polygon);

        // The mesh's own transformation is baked into the vertex positions, because the Assimp
        // mesh built here carries no transform.
        MatrixD3 transformation = mesh.Transformation.ToMatrixD3();

        foreach (Vector3 point in mesh.Points)
        {
            Vector3 p = transformation.TransformPoint(point);
            model.Vertices.Add(new Vector3D((float)p.X1, (float)p.X2, (float)p.X3));
        }

        foreach (IndexPolygon polygon in mesh.ChildrenIndexes)
        {
            model.Faces.Add(new Face(polygon.Data.ToArray()));
        }

        return model;
    }

    private static IlluminationMaterial CreateMaterial(Scene model, int materialIndex, SurfaceModes surfaceModes)
    {
        Assimp.Material material = model.Materials[materialIndex];
        // Only the diffuse RGB is taken; its alpha is ignored and transparency comes from the
        // material's opacity instead.
        return new IlluminationMaterial(surfaceModes, ConvertColor(material.ColorDiffuse), Project.Helper.DefaultMeshParameters, 0.5, material.Opacity);
    }

    private static LorsaRa.Common.Colors.ColorScRGB ConvertColor(Color4D colorDiffuse)
    {
        return new LorsaRa.Common.Colors.ColorScRGB(colorDiffuse.R, colorDiffuse.G, colorDiffuse.B);
    }

    private static void ExportNode(ISceneNode<Vector3> sceneNode, Scene scene)
    {
        string semantic = Project.Helper.Semantic(sceneNode);

        // Returning here also skips every child, so the whole subtree is left out of the export.
        if (semantic == "RemovedPart" || semantic == "AddedPart"
            || semantic == "RoomCutout" || semantic == "RoomObject")
        {
            return;
        }

        Node node = new Assimp.Node(sceneNode.Name);
        // The global transformation is used because the node is placed directly under the root
        // rather than under its scene parent.
        node.Transform = ConvertTransformation(sceneNode.GlobalTransformation.ToMatrixD3());

        IGeometry<Vector3> geometry = null;

        // A geometry mesh stored in the node's properties takes precedence; in that case the
        // colour stays at its default.
        IMesh<Vector3> geometryMesh = sceneNode.DP.Value<IMesh<Vector3>>(Opening.Helper.GeometryMeshProperty);
        if (geometryMesh != null) geometry = geometryMesh;

        // Stays at the struct default unless a surface material is found below.
        Color4D colorDiffuse = new Color4D();

        if (geometry == null)
        {
            IGeometryNode<Vector3> geometryNode = sceneNode as IGeometryNode<Vector3>;
            if (geometryNode != null)
            {
                geometry = geometryNode.Geometry;
                SurfaceMaterial<Vector3> material = geometryNode.Material as SurfaceMaterial<Vector3>;
                if (material != null)
                {
                    LorsaRa.Common.Colors.ColorScRGB color = LorsaRa.Common.Colors.ColorHelper.ToScRGB(material.Color());
                    colorDiffuse.A = 1;
                    colorDiffuse.R = color.R;
                    colorDiffuse.G = color.G;
                    colorDiffuse.B = color.B;
                }
            }
        }

        IMeshable<ISurfaceMeshParameters<Vector3>, Vector3> meshable = geometry as IMeshable<ISurfaceMeshParameters<Vector3>, Vector3>;
        if (meshable != null)
        {
            Assimp.Mesh model = ConvertMesh(meshable.ToPolygons(Project.Helper.DefaultMeshParameters));
            // The count read before adding equals the position the new mesh takes, so the index
            // points at it; the material index below works the same way.
            node.MeshIndices.Add(scene.Meshes.Count);
            scene.Meshes.Add(model);

            model.MaterialIndex = scene.Materials.Count;
            Assimp.Material material = new Assimp.Material()
            {
                ColorAmbient = colorDiffuse,
                ColorDiffuse = colorDiffuse,
                ColorEmissive = colorDiffuse
            };
            scene.Materials.Add(material);
        }

        // Nodes without a mesh are left out, but their children are still visited below.
        if (node.MeshIndices.Count > 0)
        {
            scene.RootNode.Children.Add(node);
        }

        foreach (ISceneNode<Vector3> child in sceneNode.Children)
        {
            ExportNode(child, scene);
        }
    }
}

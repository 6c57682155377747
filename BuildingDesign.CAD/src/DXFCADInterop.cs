/*
 * Exposes an in-memory DXF model through the CAD interop interface in place of a live CAD session.
 * TryAttach either loads a drawing the user picks in an open dialog or creates an empty model
 * whose insertion units follow the export unit. The add, insert, layer and color methods then
 * append entities to that model using the shared current layer and color, so TryAttach must
 * succeed before any of them is called. Detach zooms to extents, offers a save dialog, writes the
 * model, disposes it and resets layer and color.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.Colors;
using LorsaRa.Common.Qualities;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.IO.WWCAD;
using WW.Cad.Drawing;
using WW.Cad.IO;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using WW.Cad.Model.Tables;

namespace BuildingDesign.CAD;

public class DXFCADInterop : ICADInterop
{
    /// <summary>
    /// Export ratio read from application settings on every successful attach; DwgScale derives its
    /// value from it.
    /// </summary>
    private double _elproCADScale;

    /// <summary>
    /// Divisor applied by CreateCADPoints. For a new model, if converting 1 m to the export unit
    /// gives 1000, it is 0.001, and a model coordinate of 2.5 becomes 2500.
    /// </summary>
    private double _dimensionScale;

    /// <inheritdoc />
    public double DimensionScale => _dimensionScale;

    /// <inheritdoc />
    public dynamic Document => _document;

    /// <inheritdoc />
    public double DwgScale => Helper.GetDwgScaleForRatio(this, _elproCADScale);

    /// <inheritdoc />
    public string Name => "DXF CAD Interop.";

    /// <inheritdoc />
    public MatrixD3 UCSTransformation => MatrixD3.Identity;

    private string _saveFileTitle;

    private string _openFileTitle;

    private string _fileFilter;

    private string _defaultFileName;

    private string _errorMessage;

    /// <summary>
    /// Path chosen in the open dialog, or null when the user cancelled; Detach uses it to build the
    /// default save name.
    /// </summary>
    private string? _sourceFileName;

    /// <summary>
    /// Null while detached; TryAttach and Detach use its nullness as the attach state.
    /// </summary>
    private DxfModel? _document;

    public DXFCADInterop(string openFileTitle, string saveFileTitle, string fileFilter, string defaultExportFileName, string errorMessage,
        IQuality<double> exportUnit)
    {
        // The file filter, default file name and error message are stored without validation.
        ValidationHelper.ValidateNonNullOrEmptyArgument(openFileTitle, nameof(openFileTitle));
        ValidationHelper.ValidateNonNullOrEmptyArgument(saveFileTitle, nameof(saveFileTitle));
        ValidationHelper.ValidateNonNullArgument(exportUnit, nameof(exportUnit));

        // Entities start in the default color; Detach restores this value.
        _color = EntityColor.Default;

        _openFileTitle = openFileTitle;
        _saveFileTitle = saveFileTitle;
        _fileFilter = fileFilter;
        _defaultFileName = defaultExportFileName;
        _errorMessage = errorMessage;

        _exportUnit = exportUnit;
    }

    /// <summary>
    /// Layer given to new entities; it is set by SetActiveLayer and cleared by Detach.
    /// </summary>
    private DxfLayer? _currentLayer;
    private EntityColor _color;

    private IQuality<double> _exportUnit;

    /// <inheritdoc />
    public double[] AddCADPoint(double[] point, double xplus, double yplus, double zplus)
    {
        // Offsets are multiplied by DwgScale, so with a scale of 2 and xplus 5 the x coordinate
        // grows by 10.
        return new[] { point[0] + this.DwgScale * xplus, point[1] + this.DwgScale * yplus, point[2] + this.DwgScale * zplus };
    }

    /// <inheritdoc />
    public object AddLine(double[] p1, double[] p2)
    {
        var line = new DxfLine(new WW.Math.Point3D(p1[0], p1[1], p1[2]), new WW.Math.Point3D(p2[0], p2[1], p2[2]))
        {
            Layer = this._currentLayer!,
            Color = _color
        };
        this._document!.Entities.Add(line);
        return line;
    }
    /// <inheritdoc />
    public object AddMText(double[] point, double width, double height, string value)
    {
        // ReferenceRectangleWidth is the width within which the multiline text wraps.
        var mtext = new DxfMText(value, new WW.Math.Point3D(point[0], point[1], point[2]), height)
        {
            ReferenceRectangleWidth = width,
            Color = _color,
            Layer = this._currentLayer!
        };

        this._document!.Entities.Add(mtext);

        return mtext;
    }
    /// <inheritdoc />
    public object AddPolyline(double[] points)
    {
        var polyline = new DxfPolyline3D();

        polyline.Layer = this._currentLayer!;
        polyline.Color = _color;

        int _index = 0;

        // The input is a flat x,y,z sequence; integer division drops leftover values, so 7 numbers
        // give 2 vertices.
        for (int i = 0; i < points!.Length / 3; i++)
        {
            // Arguments are evaluated left to right, so the post-increments read x, y and z in
            // order.
            polyline.Vertices.Add(points[_index++], points[_index++], points[_index++]);
        }

        this._document!.Entities.Add(polyline);

        return polyline;
    }
    /// <inheritdoc />
    public object AddText(double[] point, double height, string value)
    {
        var text = new DxfText(value, new WW.Math.Point3D(point[0], point[1], point[2]), height)
        {
            Color = _color,
            Layer = this._currentLayer!
        };

        this._document!.Entities.Add(text);

        return text;
    }
    /// <inheritdoc />
    public double[] CreateCADPoints(IList<Vector3> points)
    {
        double[] localPoints = new double[points.Count * 3];

        int _index = 0;

        for (int i = 0; i < points.Count; i++)
        {
            // Model axes map to CAD axes as (X1, -X3, X2); with a scale of 1, (1, 2, 3) becomes
            // (1, -3, 2).
            localPoints[_index++] = points[i].X1 / this.DimensionScale;
            localPoints[_index++] = -points[i].X3 / this.DimensionScale;
            localPoints[_index++] = points[i].X2 / this.DimensionScale;
        }

        return localPoints;
    }

    /// <inheritdoc />
    public bool TryAttach()
    {
        // A second attach is refused and the open model is kept.
        if (_document != null)
        {
            return false;
        }

        // A cancelled dialog yields null, which leads to the branch that creates an empty model.
        string? filePath = NavigationService.Current.ShowOpenDialog(new OpenDialogData(this._openFileTitle, this._fileFilter, false))?.FirstOrDefault();

        _sourceFileName = filePath;

        if (!String.IsNullOrEmpty(this._sourceFileName) && File.Exists(this._sourceFileName))
        {
            bool _errorDetected = false;
            try
            {
                this._document = Dwg.ReadModel(_sourceFileName);
                // A null model from ReadModel is handled like an exception: the error is shown and
                // attach fails.
                _errorDetected = this._document == null;
            }
            catch(Exception ex)
            {
                ApplicationLog.Instance.AddException(ex);
                _errorDetected = true;
            }

            // On failure _document is null, so the interop stays detached and can be attached
            // again.
            if (_errorDetected)
            {
                NavigationService.Current.ShowErrorMessageBox(this._errorMessage);
                return false;
            }
            _dimensionScale = Dwg.UnitConversionRatio(this._document!.Header.InsUnits);
            // A ratio of 0 is replaced by 1 so CreateCADPoints never divides by zero.
            if (_dimensionScale == 0)
            {
                _dimensionScale = 1;
            }
        }
        else
        {
            _dimensionScale = 1 / LorsaRa.Common.Qualities.Helper.Convert<double>(1, LorsaRa.Common.Qualities.SI.Base.Meter, _exportUnit);

            this._document = new DxfModel();
            // The header units are derived back from the ratio so that the written file carries
            // the same unit as the coordinates.
            this._document.Header.InsUnits = Helper.CADUnitFromRatio2(this._dimensionScale);
            this._document.Header.LineTypeScale = 0.01;
        }

        _elproCADScale = ApplicationSettings.Instance.GetValue<double>(Helper.CadExportRatioProperty);

        return true;
    }

    /// <inheritdoc />
    public void Detach()
    {
        if (this._document == null)
            return;

        // Zooming to extents before saving makes the stored view show every entity.
        this._document.ZoomExtents();

        try
        {
            string defaultSaveFileName = GetSaveFileName(_sourceFileName, _defaultFileName);

            SaveDialogResult? saveDialogResult = NavigationService.Current.ShowSaveDialog(new SaveDialogData(this._saveFileTitle, this._fileFilter, defaultSaveFileName));

            // A cancelled save writes nothing, yet the model is still disposed below, so its
            // entities are lost.
            if (saveDialogResult != null)
            {
                Dwg.WriteModel(saveDialogResult.Path, this._document);
            }
        }
        catch (Exception ex)
        {
            ApplicationLog.Instance.AddException(ex);

            NavigationService.Current.ShowErrorMessageBox(this._errorMessage);
        }

        // Runs after a successful save, a cancelled save or a failed save, so a failure still
        // leaves the interop detached.
        this._document.Dispose();

        this._document = null;

        _color = EntityColor.Default;
        _currentLayer = null;
    }

    /// <summary>
    /// Gives "plan_export.dxf" for "plan.dxf", keeps "plan_export.dxf" unchanged, and returns
    /// defaultFileName when no source path exists.
    /// </summary>
    public static string GetSaveFileName(string? sourceFileName, string defaultFileName)
    {
        if (!String.IsNullOrEmpty(sourceFileName))
        {
            string nameWithoutExtension = Path.GetFileNameWithoutExtension(sourceFileName)!;
            if (!nameWithoutExtension.EndsWith("_export"))
                defaultFileName = nameWithoutExtension + "_export" + Path.GetExtension(sourceFileName);
            else
                defaultFileName = Path.GetFileName(sourceFileName);
        }

        return defaultFileName;
    }

    /// <inheritdoc />
    public IDisposable? FocusCad()
    {
        return null;
    }

    /// <inheritdoc />
    public void SwitchToCad()
    {
    }

    /// <inheritdoc />
    public double[] GetCorner(double[] point, string message)
    {
        throw new NotImplementedException();
    }

    /// <inheritdoc />
    public double[] GetPoint(string message)
    {
        // Returns the origin (0, 0, 0) without asking the user for a point.
        return new double[3];
    }

    /// <inheritdoc />
    public double[] GetPoint(double[] point, string message) => throw new NotImplementedException();

    /// <inheritdoc />
    public Vector3 GetOnePoint(string message) => throw new NotImplementedException();

    /// <inheritdoc />
    public Task<Vector3[]> GetPointsAsync() => throw new NotImplementedException();

    /// <inheritdoc />
    public Task<Vector3[]> GetPointsFromPolylineAsync() => throw new NotImplementedException();

    /// <inheritdoc />
    public Vector3[] GetTwoCorners() => throw new NotImplementedException();

    /// <inheritdoc />
    public Vector3[] GetTwoPoints() => throw new NotImplementedException();

    /// <inheritdoc />
    public object GetVariable(string variableName) => throw new NotImplementedException();

    /// <inheritdoc />
    public object GetPolyline() => throw new NotImplementedException();

    /// <inheritdoc />
    public object InsertBlock(double[] point, string name, double xScale, double yScale, double zScale, double rotation)
    {
        // The name is treated as a drawing file path, and the block takes its file name without
        // extension; "door.dwg" gives "door".
        string blockName = Path.GetFileNameWithoutExtension(name);

        // A block already in the model is reused, so each file is read only once per document.
        DxfBlock? block = this._document!.Blocks.FirstOrDefault(b => b.Name == blockName);
        if (block == null)
        {
            block = EnsureBlock(name, blockName);
        }

        DxfInsert dxfInsert = new DxfInsert(block)
        {
            Layer = this._currentLayer!,
            Color = this._color
        };

        // Each attribute definition receives an attribute with empty text; SetInsertAttribute
        // fills it in later.
        IEnumerable<DxfAttributeDefinition>? attributeDefinitions = block.GetAttributeDefinitions();
        if (attributeDefinitions != null)
            foreach (DxfAttributeDefinition attributeDefinition in attributeDefinitions)
                dxfInsert.AddAttribute(attributeDefinition, string.Empty);

        // Attribute transforms are captured before the insertion point, rotation and scale change
        // them.
        WW.Math.Matrix4D[] transforms = dxfInsert.Attributes.Select(a => a.Transform).ToArray();

        dxfInsert.InsertionPoint = new WW.Math.Point3D(point[0], point[1], point[2]);
        dxfInsert.Rotation = rotation;
        // This is applied before ScaleFactor is set, so attributes receive only position and
        // rotation here; the loop below adds the scaling.
        dxfInsert.ApplyBasicBlockInsertionTransformationToAttributes();
        dxfInsert.ScaleFactor = new WW.Math.Vector3D(xScale, yScale, zScale);
        TransformConfig transformConfig = new TransformConfig();
        for (int index = 0; index < transforms.Length; ++index)
        {
            DxfAttribute attribute = dxfInsert.Attributes[index];
            WW.Math.Transformation4D transformation4D = WW.Math.Transformation4D.Scaling(new WW.Math.Vector3D(xScale, yScale, zScale)) * WW.Math.Transformation4D.Translation(transforms[index].GetTranslation());
            WW.Math.Vector3D vector3D = transforms[index].GetTranslation();
            // Each attribute's original offset is scaled per axis and used as a translation, so an
            // offset of (10, 0, 0) with xScale 2 moves the attribute by (20, 0, 0).
            vector3D = WW.Math.Transformation4D.Scaling(new WW.Math.Vector3D(xScale, yScale, zScale)).Transform(vector3D);
            WW.Math.Transformation4D transformation = WW.Math.Transformation4D.Translation(vector3D);
            attribute.TransformMe(transformConfig, transformation);
        }
        // Every attribute gets the insert rotation afterwards, so attribute text turns with the
        // block.
        foreach (DxfAttribute attribute in dxfInsert.Attributes)
            attribute.Rotation = rotation;

        this._document.Entities.Add(dxfInsert);

        return dxfInsert;
    }
    /// <inheritdoc />
    public bool IsOrthoCameraRotated() => false;

    /// <inheritdoc />
    public void SendCommand(string command) => throw new NotImplementedException();

    /// <inheritdoc />
    public void SetActiveLayer(string layer)
    {
        // Layers are matched by exact name and created when missing, so repeated calls with one
        // name share a single layer.
        this._currentLayer = this._document!.Layers.FirstOrDefault(l => l.Name == layer);

        if (_currentLayer == null)
        {
            _currentLayer = new DxfLayer(layer);
            this._document.Layers.Add(this._currentLayer);
        }
    }

    /// <inheritdoc />
    public void SetColor(IColor color)
    {
        // The color applies to every entity added afterwards, until it is changed again or Detach
        // resets it.
        _color = color.ConvertColorToEntityColor();
    }

    /// <inheritdoc />
    public void SetColor(CADColors color)
    {
        throw new NotImplementedException();
    }

    /// <inheritdoc />
    public void SetVariable(string variableName, object value)
    {
        throw new NotImplementedException();
    }

    /// <inheritdoc />
    public void Undo()
    {
        throw new NotImplementedException();
    }

    /// <inheritdoc />
    public void ZoomWindow(double[] p1, double[] p2)
    {
        throw new NotImplementedException();
    }
    /// <inheritdoc />
    public void ZoomScaled(double x, double y)
    {
        throw new NotImplementedException();
    }
    /// <inheritdoc />
    public void SetInsertAttribute(object insert, int attributeIndex, string value, double height, double scaleFactor)
    {
        // The insert must be a DxfInsert; an attributeIndex outside the attribute list is ignored.
        DxfInsert dxfInsert = insert as DxfInsert;
        if (dxfInsert.Attributes.Count > attributeIndex)
        {
            var att = (DxfText)dxfInsert.Attributes[attributeIndex];
            att.Text = value;
            att.Height = height;
        }
    }

    /// <summary>
    /// Reads the file as a separate model, copies its entities into a new block named blockName,
    /// and adds that block to the document. The clone context maps references into the current
    /// document and resolves them only after every entity has been copied. The block units come
    /// from the source file's header.
    /// </summary>
    private DxfBlock EnsureBlock(string fileName, string blockName)
    {
        DxfBlock dxfBlock;
        if (!this._document!.Blocks.TryGetValue(blockName, out dxfBlock))
        {
            dxfBlock = new DxfBlock(blockName);
            DxfModel dxfModel = Dwg.ReadModel(fileName);
            dxfBlock.BlockUnits = dxfModel.Header.InsUnits;
            CloneContext cloneContext = new CloneContext(dxfModel, this._document, ReferenceResolutionType.InternalOnly);
            foreach (DxfEntity dxfEntity in dxfModel.Entities)
                dxfBlock.Entities.Add((DxfEntity)dxfEntity.Clone(cloneContext));
            cloneContext.ResolveReferences();
            this._document.Blocks.Add(dxfBlock);
        }
        return dxfBlock;
    }
}

/*
 * Describes one light emitter by its position, total flux, two-angle intensity function and a set
 * of surface sample levels chosen by distance, and evaluates its intensity in a world direction.
 * The constructor builds an optical axis and a rotation frame in one of two ways, depending on
 * whether a usable normal is supplied. CleanLuminousIntensity takes the polar angle to that axis,
 * rotates the direction into the frame to get an azimuth, evaluates the characteristic and scales
 * the result by the total flux. SurfaceElements returns a coarser or finer sample set according to
 * the squared distance of the receiver.
 */
namespace LorsaRa.Lighting.Radiosity;

using System;
using LorsaRa.Math;
using LorsaRa.Math.Functions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Common;

public class LuminescentGeometry
{
    public LuminescentGeometry(Vector3 position, Vector3 normal,
        ITransformation<Vector3, double> transformation, IFunction2<double, double> luminousCharacteristic,
        float totalFlux, float reductionFactor, float[] surfaceLevelDistances, LuminescentSurface[] surfaceLevels)
    {
        _position = (Vector3F)position;
        _totalFlux = totalFlux;
        _luminousCharacteristic = luminousCharacteristic;
        _reductionFactor = reductionFactor;
        _surfaceLevelDistances = surfaceLevelDistances;
        _surfaceLevels = surfaceLevels;

        // A NaN normal selects the path that derives the axis from the transformation's local
        // negative Y direction. Any other normal is itself used as the axis.
        if ( normal.IsNaN())
            _opticalAxisRotation = CreateLuminaireOpticalAxisRotation(transformation, out _opticalAxis);
        else _opticalAxisRotation = CreateSolarTubeOpticalAxisRotation(transformation, out _opticalAxis, normal);
    }

    public Vector3F Position => _position;

    public IFunction2<double, double> LuminousCharacteristic => _luminousCharacteristic;

    public float ReductionFactor => _reductionFactor;

    public float TotalFlux => _totalFlux;

    public MatrixD3 OpticalAxisRotation => _opticalAxisRotation;

    /// <summary>
    /// The thresholds are compared with a squared distance, so they must be squared distances in
    /// ascending order, parallel to the levels. Element 0 is never read. For thresholds [0, 4, 16]
    /// and levels [A, B, C], a squared distance of 2 gives A, 9 gives B (16 &gt; 9 at i = 2), and
    /// 20 falls through to C.
    /// </summary>
    public LuminescentSurface SurfaceElements(double distanceSquared)
    {
        for ( var i = 1; i< _surfaceLevelDistances.Length; i++)
        {
            if (_surfaceLevelDistances[i]> distanceSquared) return _surfaceLevels[i - 1];
        }
        return _surfaceLevels[_surfaceLevels.Length - 1];
    }

    public float CleanLuminousIntensity(Vector3 direction)
    {
        // The polar angle is taken from the unrotated world direction, so it must be computed
        // before the rotation below changes direction.
        var angle= LorsaRa.Math.LinearAlgebra.Helper.AngleNormalized(_opticalAxis, direction);
        _opticalAxisRotation.TransformVector(ref direction);
        // The azimuth is measured in the frame's X1–X3 plane, around the frame's second axis.
        var angle2 = System.Math.Atan2(direction.X3, direction.X1);
        float luminousIntensity = 0f;
        try
        {
            luminousIntensity = (float)this.LuminousCharacteristic.Evaluate(angle2, angle);
        }
        catch (Exception ex)
        {
            // When an exception-info callback is registered, the failure is rewrapped with the
            // callback's description of this geometry. Otherwise it is rethrown unchanged.
            if (Radiosity.GetExceptionInfoMethod != null)
            {
                throw new InvalidOperationException(Radiosity.GetExceptionInfoMethod.Invoke(this), ex);
            }
            throw;
        }
        // Zero or negative samples of the characteristic give zero, so the result is never
        // negative.
        if (luminousIntensity <= 0f) return 0f;
        return luminousIntensity * TotalFlux;
    }

    /// <summary>
    /// Column 1 is the transformed local Z normalized, or E3 when there is no transformation.
    /// Column 2 is the negated optical axis, column 3 is their cross product, and column 4 is the
    /// homogeneous unit column.
    /// </summary>
    private static MatrixD3 CreateLuminaireOpticalAxisRotation(ITransformation<Vector3, double> transformation,
        out Vector3 opticalAxis)
    {
        Vector3 n3nr;
        Vector3 nr;
        if (transformation != null)
        {
            var v = transformation.TransformVector(new Vector3(0, -1, 0));
            opticalAxis = v.Normalized;
            n3nr = transformation.TransformVector(new Vector3(0.0, 0.0, 1));
            nr = n3nr.Normalized;
        }
        else
        {
            opticalAxis = new Vector3(0, -1, 0);
            nr = Vector3.E3;
        }
        var rotationMatrix = new MatrixD3
        {
            C1 = new Vector4(nr, 0.0),
            C2 = new Vector4(opticalAxis.Negated, 0.0),
        };
        // n3nr is reused here as the negated axis, the same vector placed in column 2.
        n3nr = opticalAxis.Negated;
        rotationMatrix.C3 = new Vector4(n3nr.CrossProduct(nr), 0.0);
        rotationMatrix.C4 = new Vector4(0.0, 0.0, 0.0, 1);
        return rotationMatrix;
    }

    /// <summary>
    /// Both branches build the same kind of rotation. The only difference is that a transformed
    /// normal is normalized, while an untransformed one is used as given.
    /// </summary>
    private static MatrixD3 CreateSolarTubeOpticalAxisRotation(ITransformation<Vector3, double>? transformation,
        out Vector3 opticalAxis, Vector3 normal)
    {
        if (transformation != null)
        {
            opticalAxis = transformation.TransformVector(normal).Normalized;
            return MatrixD3.Rotation(opticalAxis, Vector3.E2Negated, Vector3.Zero);
        }
        else
        {
            opticalAxis = normal;
            return MatrixD3.Rotation(opticalAxis, Vector3.E2Negated, Vector3.Zero);
        }
    }

    private Vector3F _position;
    private IFunction2<double, double> _luminousCharacteristic;
    private float[] _surfaceLevelDistances;
    private LuminescentSurface[] _surfaceLevels;
    private float _totalFlux;
    private float _reductionFactor;
    private MatrixD3 _opticalAxisRotation;
    private Vector3 _opticalAxis;
}

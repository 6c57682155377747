/*
 * Runs a radiosity lighting pass as a background Computation. Compute prepares the Radiosity
 * cache, computes the direct light and then the configured number of reflected bounces over the
 * illuminated geometries, reports progress in State, and clears the cache. It returns true with
 * the node and the Radiosity object, or false with no payload when a pass does not complete.
 */
namespace BuildingDesign.Velnora.Computations
{
  using System;
  using System.ComponentModel;
  using LorsaRa.Lighting.Radiosity;
  using LorsaRa.Modelling.Scene.Nodes;
  using LorsaRa.Math.LinearAlgebra;

  public class RadiosityComputation : LorsaRa.Common.Computations.Computation
  {
    private ISceneNode<Vector3> _computedNode;
    private Radiosity _radiosity;

    public RadiosityComputation(ISceneNode<Vector3> computedNode, Radiosity radiosity) 
      : base(null)
    {
      _computedNode = computedNode;
      _radiosity = radiosity;
      // An instance method cannot be named in the base constructor call, so the base gets null and
      // Compute is attached here.
      base.RunFunction = Compute;
    }

    public ISceneNode<Vector3> ComputedNode
    {
      get { return _computedNode; }
    }

    public override void Dispose()
    {
      _radiosity = null;

      base.Dispose();
    }

    protected override void OnBackgroundWorkerRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      base.OnBackgroundWorkerRunWorkerCompleted(sender, e);
    }

    private Tuple<bool, object> Compute(object argument)
    {
      // InitCache runs on both paths, so the cache is ready even if the memory query throws.
      try
      {
        var memoryInfo = GC.GetGCMemoryInfo();
        ulong maxBytesForCache = Math.Min((ulong)memoryInfo.TotalAvailableMemoryBytes, 2000000000UL);
        ulong maxCacheCount = maxBytesForCache / (ulong)(sizeof(ulong) + 
          System.Runtime.InteropServices.Marshal.SizeOf(typeof(Radiosity.CacheKey)));
        maxCacheCount /= 2;
        if (maxCacheCount > Int32.MaxValue)
          maxCacheCount = Int32.MaxValue;

        _radiosity.InitCache();
      }
      catch
      {
        _radiosity.InitCache();
      }

      // The direct light of the luminaires and its bounces, the progress counted in State.
      State.StepsTotal = _radiosity.IlluminatedGeometries.Count * (1 + (int)_radiosity.Iterations);
      bool completed = _radiosity.ComputeDirectIllumination(_radiosity.IlluminatedGeometries, State);
      // Bounces stop at the first pass that reports false, and the cache is still cleared before
      // the result is returned.
      for (uint i = 0; completed && i < _radiosity.Iterations; i++)
        completed = _radiosity.ComputeReflectedIllumination(_radiosity.IlluminatedGeometries, State);
      _radiosity.ClearCache();
      if (!completed)
        return new Tuple<bool, object>(false, null);
      return new Tuple<bool, object>(true, new Tuple<ISceneNode<Vector3>, Radiosity>(_computedNode, _radiosity));
    }
  }
}

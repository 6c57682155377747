// Stand-in for the drawing part of the WW CAD library (WW.Cad.Drawing): the options of
// transforming entities, of which this library has none.
namespace WW.Cad.Drawing
{
	public class TransformConfig
	{
	}
}

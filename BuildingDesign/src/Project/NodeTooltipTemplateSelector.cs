/*
 * Chooses tooltip templates for scene nodes. It looks up the node's semantic string in a shared
 * key table and resolves the matching resource key from application resources. Callers fill Data
 * on the single Instance. HasTemplateFor uses the same lookup, so it reports whether
 * SelectTemplate would find a mapped template.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;
using System.Windows.Controls.Primitives;

namespace BuildingDesign.Project
{
  public class NodeTooltipTemplateSelector : DataTemplateSelector
  {
    public static readonly NodeTooltipTemplateSelector Instance = new NodeTooltipTemplateSelector();

    Dictionary<string, ResourceKey> _data;

    NodeTooltipTemplateSelector()
    {
      _data = new Dictionary<string, ResourceKey>();
    }

    public Dictionary<string, ResourceKey> Data { get { return _data; } }

    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
      ISceneNode<Vector3> sceneNode = item as ISceneNode<Vector3>;
      if (sceneNode != null)
      {
        string semantic = Helper.Semantic(sceneNode);
        if (semantic != null)
        {
          ResourceKey resourceKey = null;
          if (_data.TryGetValue(semantic, out resourceKey))
          {
            // A mapped key missing from application resources makes FindResource throw. A resource
            // that is not a DataTemplate gives null.
            return Application.Current.FindResource(resourceKey) as DataTemplate;
          }
        }
      }

      // Non-scene items, nodes without a semantic and unmapped semantics all fall back to the
      // default selection.
      return base.SelectTemplate(item, container);
    }

    public bool HasTemplateFor(ISceneNode<Vector3> sceneNode)
    {
      string semantic = Helper.Semantic(sceneNode);
      return semantic != null && _data.ContainsKey(semantic);
    }
  }
}

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Contexts;
using LorsaRa.Common.XML;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Project;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ISceneNode = LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>;


namespace BuildingDesign.Computations
{
  /// <summary>
  /// Represents a calculation mode with values and default value.
  /// </summary>
  [DebuggerDisplay("{Id}")]
  public class Mode : IContext<string>
  {
    /// <summary>
    /// The values.
    /// </summary>
    private Dictionary<ISceneNode, double> _values;


    /// <summary>
    /// Initializes a new instance of the <see cref="Mode"/> class.
    /// </summary>
    /// <param name="id">The ID.</param>
    /// <param name="name">The name.</param>
    /// <param name="shortcut">The shortcut.</param>
    /// <param name="defaultValue">The default value.</param>
    public Mode(string id, IMultiCulture<string> name, IMultiCulture<string> shortcut, double defaultValue)
    {
      // Id, name and shortcut must be non-empty; the activator uses the name when no shortcut was
      // saved.
      ValidationHelper.ValidateNonNullOrEmptyArgument(id, nameof(id));
      ValidationHelper.ValidateNonNullOrEmptyArgument(name, nameof(name));
      ValidationHelper.ValidateNonNullOrEmptyArgument(shortcut, nameof(shortcut));

      DefaultValue = defaultValue;
      Id = id;
      Shortcut = shortcut;
      Name = name;
      _values = new Dictionary<ISceneNode, double>();
    }

    #region Properties
    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    public IMultiCulture<string> Name { get; set; }

    /// <summary>
    /// Gets or sets the shortcut.
    /// </summary>
    public IMultiCulture<string> Shortcut { get; set; }

    /// <summary>
    /// Gets the ID.
    /// </summary>
    public string Id { get; }

    string IName.Name => Name.Current;

    /// <summary>
    /// Gets or sets the default value.
    /// </summary>
    public double DefaultValue { get; set; }
    #endregion

    #region Methods
    /// <summary>
    /// Determines whether a scene node has a specific value.
    /// </summary>
    /// <param name="sceneNode">The scene node.</param>
    /// <returns>True if the scene node has a value, false otherwise.</returns>
    public bool HasValue(ISceneNode sceneNode)
    {
      // A node with no stored value is reported false even though GetValue can still return the
      // default for it.
      return _values.ContainsKey(sceneNode);
    }

    /// <summary>
    /// Gets the value of a scene node.
    /// </summary>
    /// <param name="sceneNode">The scene node.</param>
    /// <param name="useDefaultValue">Specifies whether to use the default value if the scene node has no value.</param>
    /// <returns>The value of the scene node.</returns>
    public double GetValue(ISceneNode sceneNode, bool useDefaultValue)
    {
      double value = 0;
      // Without a stored value (also for no node, such as the group of a luminaire in none), gives
      // DefaultValue when asked, else 0; e.g. DefaultValue 0.8 with no entry gives 0.8 or 0.
      if (sceneNode == null || !_values.TryGetValue(sceneNode, out value))
      {
        value = useDefaultValue ? DefaultValue : 0;
      }
      return value;
    }

    /// <summary>
    /// Sets the value of a scene node.
    /// </summary>
    /// <param name="sceneNode">The scene node.</param>
    /// <param name="value">The value to set.</param>
    public void SetValue(ISceneNode sceneNode, double value)
    {
      _values[sceneNode] = value;
    }

    /// <summary>
    /// Removes the value associated with a scene node.
    /// </summary>
    /// <param name="sceneNode">The scene node.</param>
    public void RemoveValue(ISceneNode sceneNode)
    {
      _values.Remove(sceneNode);
    }

    /// <summary>
    /// Serializes the object to XML.
    /// </summary>
    /// <param name="data">The serialization data.</param>
    public void Serialize(ISerializationData data)
    {
      // Pruning changes the dictionary itself, so serializing drops values for detached nodes from
      // memory too, not just from the file.
      if (_values.Count > 0)
      {
        // Remove nodes that are not attached to the project.
        ISceneNode[] allNodes = _values.Keys.ToArray();
        foreach (ISceneNode node in allNodes)
        {
          // Determine if this scene node is attached to project root.
          if (!(LorsaRa.Common.Helper.Root(node) is ISceneNode parent) || parent.Semantic() != null)
          {
            // Remove scene nodes detached from project 
            _values.Remove(node);
          }
        }
      }


      data.Add(Id, nameof(Id), SerializationType.Element);
      data.AddValueType(DefaultValue, nameof(DefaultValue));
      data.Add(Name, nameof(Name), SerializationType.Element);
      data.Add(Shortcut, nameof(Shortcut), SerializationType.Element);
      data.AddDictionary(_values, "Values", false, SerializationType.Element, SerializationType.Element);
    }

    /// <summary>
    /// Determines whether this mode has the same ID as another item.
    /// </summary>
    /// <param name="other">The other item.</param>
    /// <returns>True if the IDs are equal, false otherwise.</returns>
    public bool Equals(IId<string> other)
    {
      // Equality is by ID only; names, default value and per-node values are not compared.
      return Id == other.Id;
    }
    #endregion



    /// <summary>
    /// Provides an object activator for the <see cref="Mode"/> class.
    /// </summary>
    public class Activator : IObjectActivator
    {
      /// <summary>
      /// Gets a value indicating whether properties can be filled.
      /// </summary>
      public bool CanFillProperties
      {
        // Values are restored in a separate pass, after the scene nodes they refer to can be
        // resolved.
        get { return true; }
      }

      /// <summary>
      /// Creates a new instance of the <see cref="Mode"/> class with the given deserialization data.
      /// </summary>
      /// <param name="data">The deserialization data.</param>
      /// <returns>A new instance of the <see cref="Mode"/> class.</returns>
      public object CreateObject(IDeserializationData data)
      {
        IMultiCulture<string> name = data.GetPropertyValue(nameof(Name), (IMultiCulture<string>)null);
        IMultiCulture<string> shortcut = data.GetPropertyValue(nameof(Shortcut), (IMultiCulture<string>)null) ?? name;
        // A missing ID or name makes the constructor's validation fail during loading.
        return new Mode(data.GetPropertyValue(nameof(Id), (string)null),
          name, 
          shortcut, 
          data.GetPropertyValue(nameof(DefaultValue), 0.0));
      }

      /// <summary>
      /// Fills the properties of the <see cref="Mode"/> object with the given deserialization data.
      /// </summary>
      /// <param name="data">The deserialization data.</param>
      /// <param name="item">The <see cref="Mode"/> object to be filled.</param>
      public void FillProperties(IDeserializationData data, object item)
      {
        (item as Mode)._values = data.GetPropertyValue("Values", (Dictionary<ISceneNode, double>)null);
      }
    }
  }
}

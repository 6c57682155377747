/*
 * A change-notifying list of plugins, with nested activator and serializer types for the XML
 * persistence layer.
 */
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;
using BuildingDesign.Plugin;
using System;
using System.Collections.Generic;

namespace BuildingDesign.Project
{
  public class PluginList : NotifyChangeList<IPlugin>
  {
    public PluginList()
      : base(false)
    { }

    #region Activator
    public class Activator : NotifyChangeList<IPlugin>.Activator
    {
      /// <summary>
      /// Gives the base activator two factories: one returns an empty PluginList, the other an
      /// IPlugin array sized by the given count.
      /// </summary>
      public Activator()
        : base(new Func<int, IDeserializationData, IList<IPlugin>>((count, data) => new PluginList()),
               new Func<int, IDeserializationData, IList<IPlugin>>((count, data) => new IPlugin[count]))
      { }

      public override void FillProperties(LorsaRa.Common.XML.IDeserializationData data, object item)
      {
        base.FillProperties(data, item);
      }
    }
    #endregion

    #region Serializator
    public class Serializator : NotifyChangeList<IPlugin>.Serializator
    {
      public Serializator()
      {

      }
    }
    #endregion
  }
}

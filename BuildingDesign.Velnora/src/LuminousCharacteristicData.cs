using LorsaRa.Common.XML;
using LorsaRa.Products.Electrical;
using System;


namespace BuildingDesign.Velnora
{

  /// <summary>
  /// Pairs the lighting characteristics with the supplier's Velnora ID and persists both through
  /// ISerializable; properties are only set in the constructor, so deserialization rebuilds the
  /// whole object.
  /// </summary>
  public class LuminousCharacteristicData : ISerializable
  {
    /// <summary>
    /// Initialisiert eine Instanz von <see cref="LuminousCharacteristicData"/>.
    /// </summary>
    /// <param name="velnoraId">Die Velnora-ID des Produkts.</param>
    /// <param name="luminousCharacteristic">Die lichttechnischen Kennwerte.</param>
    public LuminousCharacteristicData(int velnoraId, LuminousCharacteristic luminousCharacteristic)
    {
      this.LuminousCharacteristic = luminousCharacteristic;
      this.VelnoraId = velnoraId;
    }
    /// <summary>
    /// Lichttechnische Kennwerte.
    /// </summary>
    public LuminousCharacteristic LuminousCharacteristic { get; private set; }
    /// <summary>
    /// Die Velnora-ID des Products.
    /// </summary>
    public int VelnoraId { get; private set; }

    #region ISerialize
    /// <summary>
    /// Serialisiert die Instanz.
    /// </summary>
    /// <param name="data">Die Serialisierungs-Daten.</param>
    public void Serialize(ISerializationData data)
    {
      // The names given here are the keys the Activator reads back, so renaming a property changes
      // the saved key and must stay in step with CreateObject.
      data.AddValueType<int>(this.VelnoraId, nameof(VelnoraId));
      data.AddReferenceType<LuminousCharacteristic>(this.LuminousCharacteristic, nameof(LuminousCharacteristic));
    }
    /// <summary>
    /// Liest die Lichttechnischen Kennwerte.
    /// </summary>
    public class Activator : IObjectActivator
    {
      /// <inheritdoc/>
      public bool CanFillProperties { get { return false; } }
      /// <inheritdoc/>
      public object CreateObject(IDeserializationData data)
      {
        // The casts assume both keys were written by Serialize; a missing or differently typed
        // value makes the cast throw.
        return new LuminousCharacteristicData((int)data.GetPropertyValue(nameof(VelnoraId)),
          (LuminousCharacteristic)data.GetPropertyValue(nameof(LuminousCharacteristic)));
      }

      /// <inheritdoc/>
      public void FillProperties(IDeserializationData data, object item)
      {
        // CanFillProperties is false, so instances are only created through CreateObject.
        throw new NotSupportedException();
      }
    }
    #endregion ISerialize
  }

}

using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using static LorsaRa.Common.Qualities.SI.Derived;

namespace BuildingDesign.Velnora.Room
{
	/// <summary>
	/// A room type with the lighting requirements of its task (EN 12464-1, or EN 12464-2 for the
	/// outdoor area types): maintained illuminance, uniformity, glare limit (UGR indoors, GR outdoors)
	/// and colour rendering index.
	/// </summary>
	public class RoomType : BuildingDesign.Room.RoomType
	{
		public static readonly IProperty IlluminanceProperty = Property(nameof(Illuminance), "MainteinedIlluminance", Lux);
		public static readonly IProperty UniformityProperty = Property(nameof(Uniformity), "Uniformity", null);
		public static readonly IProperty GlareRatioProperty = Property(nameof(GlareRatio), "GlareRating", null);
		public static readonly IProperty ColorRenderingIndexProperty = Property(nameof(ColorRenderingIndex), "ColorRenderingIndex", null);

		private static IProperty Property(string name, string resource, object quality)
		{
			var property = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOfReadOnly<RoomType>(name, new ResourceValue<string>(resource));
			Metadata.IsReadOnly[property.Metadata] = true;
			Metadata.Group[property.Metadata] = BuildingDesign.Properties.Resources.Group_Design;
			if (quality != null)
				Metadata.Quality[property.Metadata] = (LorsaRa.Common.Qualities.IQuality)quality;
			return property;
		}

		public RoomType()
		{
		}

		public RoomType(string id, string description, double illuminance, double uniformity, double glareRatio, double colorRenderingIndex)
		{
			Id = id;
			Name = description;
			Description = description;
			Illuminance = illuminance;
			Uniformity = uniformity;
			GlareRatio = glareRatio;
			ColorRenderingIndex = colorRenderingIndex;
		}

		public double Illuminance { get; set; }

		public double Uniformity { get; set; }

		public double GlareRatio { get; set; }

		public double ColorRenderingIndex { get; set; }

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[] { IlluminanceProperty, UniformityProperty, GlareRatioProperty, ColorRenderingIndexProperty });

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddValueType(Illuminance, nameof(Illuminance));
			data.AddValueType(Uniformity, nameof(Uniformity));
			data.AddValueType(GlareRatio, nameof(GlareRatio));
			data.AddValueType(ColorRenderingIndex, nameof(ColorRenderingIndex));
		}

		public new class Activator : BuildingDesign.Room.RoomType.Activator
		{
			public override object CreateObject(IDeserializationData data) => new RoomType();

			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var roomType = (RoomType)item;
				roomType.Illuminance = data.GetPropertyValue(nameof(Illuminance), 0.0);
				roomType.Uniformity = data.GetPropertyValue(nameof(Uniformity), 0.0);
				roomType.GlareRatio = data.GetPropertyValue(nameof(GlareRatio), 0.0);
				roomType.ColorRenderingIndex = data.GetPropertyValue(nameof(ColorRenderingIndex), 0.0);
			}
		}
	}

	/// <summary>
	/// The room types a room can take, the first of them the one a new room gets.
	/// </summary>
	public interface IRoomTypeService
	{
		IReadOnlyList<RoomType> RoomTypes { get; }

		RoomType DefaultRoomType { get; }
	}

	/// <summary>
	/// The room types of outdoor areas.
	/// </summary>
	public interface IAreaRoomTypeService : IRoomTypeService
	{
	}

	/// <summary>
	/// The room types of the standards the plugin holds: the interior ones, or the outdoor areas.
	/// </summary>
	public class RoomTypeService : IAreaRoomTypeService
	{
		public RoomTypeService(IEnumerable<RoomType> roomTypes)
		{
			RoomTypes = roomTypes.ToArray();
		}

		public IReadOnlyList<RoomType> RoomTypes { get; }

		public RoomType DefaultRoomType => RoomTypes.FirstOrDefault();
	}

	/// <summary>
	/// Chooses a room type; the default type is left out on request.
	/// </summary>
	public class RoomTypesViewModel : SimpleViewModelBase<RoomType>
	{
		public RoomTypesViewModel(IRoomTypeService service, bool hideDefaultRoomType)
		{
			RoomTypes = (service?.RoomTypes ?? new RoomType[0]).Where(t => !hideDefaultRoomType || !ReferenceEquals(t, service.DefaultRoomType)).ToArray();
			NavigationConfiguration.NavigationType = NavigationType.NewWindow;
		}

		public RoomType[] RoomTypes { get; }

		/// <summary>
		/// Selects the room type of the id <paramref name="id"/>.
		/// </summary>
		public void Init(string id) => Model = RoomTypes.FirstOrDefault(t => t.Id == id);

		protected override void InitCommands()
		{
			Commands.AddOKCommand(() => NavigateBack(true), () => Model != null);
			Commands.AddCancelCommand(() => NavigateBack(false));
		}
	}
}

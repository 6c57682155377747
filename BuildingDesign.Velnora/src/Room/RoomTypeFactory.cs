/*
 * Supplies a RoomType picker: CreateViewModel chooses a room type service from the application's
 * service provider, builds the view model around it, and GetSelectedObject reads the chosen model
 * back.
 */
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingDesign.Velnora.Room
{
    public class RoomTypeFactory : UIFactoryMVVM<RoomTypesViewModel, RoomType>
    {
        public RoomTypeFactory() : base("AreaTypeFactory", null)
        {

        }

        public bool HideDefaultRomType { get; set; }

        public bool UseAreaRoomTypes { get; set; }
        protected override RoomTypesViewModel CreateViewModel()
        {
            IRoomTypeService serv;
            // Both flags are read only here, so they must be set before the view model is created.
            if (UseAreaRoomTypes)
            {
                serv = AppInitialization<BuildingDesignInitialization>.Instance.ServiceProvider.GetService<IAreaRoomTypeService>();
            }
            else
            {
                serv = AppInitialization<BuildingDesignInitialization>.Instance.ServiceProvider.GetService<IRoomTypeService>();
            }
            var viewModel = new RoomTypesViewModel(serv, HideDefaultRomType);
            // With no previous value, Init receives a null id.
            viewModel.Init(this.OldValue?.Id);
            return viewModel;
        }

        protected override RoomType GetSelectedObject(RoomTypesViewModel viewModel)
        {
            // A null view model yields null rather than throwing.
            return viewModel?.Model;
        }
    }
}

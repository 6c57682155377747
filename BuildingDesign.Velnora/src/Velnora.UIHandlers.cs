/*
 * Event handlers and helpers for the luminaire editing UI. Three button handlers read a Luminaire
 * from the clicked button's Content: two open a lamps or driver view model through the navigation
 * service, and one picks a producer from an FTP-backed data source. A helper shows lamp
 * replacement in a resizable modal window, and small helpers total lamp power and flux or test a
 * scene node's tag.
 */
using System.Windows;
using System.Windows.Controls;
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.Data;
using LorsaRa.Data.FTP;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Products.Electrical;
using LorsaRa.UI.WPF.MVVM;
using BuildingDesign.Services;
using BuildingDesign.Velnora.DatabaseEditor;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingDesign.Velnora
{
    public partial class Velnora : BuildingDesign.Plugin.PluginBase
    {
        #region UI Methods

        private static void ShowLuminaireLamps(object sender, RoutedEventArgs e)
        {
            // The handler does nothing unless the sender is a Button whose Content is a Luminaire.
            var luminaire = (sender as Button)?.Content as Luminaire;
            if (luminaire == null)
            {
                return;
            }

            var lampsViewModel = new LuminaireLampsViewModel(luminaire);
            NavigationService.Current.NavigateTo(lampsViewModel, true);
        }

        private static void ShowLuminaireDriver(object sender, RoutedEventArgs e)
        {
            var luminaire = (sender as Button)?.Content as Luminaire;
            if (luminaire == null)
            {
                return;
            }

            var driverViewModel = new LuminaireDriverViewModel(luminaire);
            NavigationService.Current.NavigateTo(driverViewModel, true);
        }

        private static void SelectLuminaireProducer(object sender, RoutedEventArgs e)
        {
            var luminaire = (sender as Button)?.Content as Luminaire;
            if (luminaire == null)
            {
                return;
            }

            var serviceProvider = AppInitialization<BuildingDesignInitialization>.Instance.ServiceProvider;
            var fileTransferService = serviceProvider.GetService<IFTPBasedFileTransferService>();
            var userService = serviceProvider.GetService<IUserService>();

            // The producer list is read from the beta remote data directory, through the
            // deployment proxy and the FTP transfer service taken from the application's service
            // provider.
            var dataSource = new FTPLuminaireDataSource(DeploymentManager.RemoteDataDirectoryNameBeta, DeploymentManager.Instance.Proxy, fileTransferService);

            // No producer chosen (cancelled or closed) leaves the current producer untouched.
            if (ChooseProducer(dataSource, fileTransferService, userService) is { } producer)
            {
                luminaire.Producer = (Subject)producer;
            }
        }

        private static bool? ShowReplaceLampsDialog(ReplaceLampsViewModel data)
        {
            var viewHost = new ViewHost();
            viewHost.ViewModel = data;

            var window = BuildingDesign.Helper.CreateWindow(BuildingDesign.Velnora.Properties.Resources.ReplaceLamps, null, true, true, true);
            window.Width = 700;
            window.Height = 500;
            // Manual sizing makes the window open at the fixed 700 by 500 size rather than fitting
            // its content.
            window.SizeToContent = SizeToContent.Manual;
            window.ResizeMode = ResizeMode.CanResize;
            window.Content = viewHost;

            // A null dialog result counts as false, so this method never returns null despite its
            // nullable type.
            return window.ShowDialog() ?? false;
        }

        #endregion

        #region Methods

        private static double LampInputPower(ItemQuantityWritable<Lamp, int> lamp)
        {
            // Scales one lamp's input power by its quantity, for example 3 lamps of 10 W give 30.
            return lamp.Quantity * LorsaRa.Products.Helper.InputPower(lamp.Item);
        }

        private static double LampLuminousFlux(ItemQuantityWritable<Lamp, int> lamp)
        {
            // For example, 2 lamps of 800 lm each give 1600.
            return lamp.Quantity * lamp.Item.LuminousFlux;
        }

        private static bool IsBindingLuminaireGroupDecoration(ISceneNode<Vector3> node)
        {
            // object.Equals compares the string by value, so any tag equal to this text matches,
            // and a null tag returns false.
            return object.Equals(node.Tag, "BindingLuminaireGroupDecoration");
        }

        #endregion
    }
}

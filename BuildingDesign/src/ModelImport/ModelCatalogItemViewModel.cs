/*
 * Backs a dialog for one model catalog item with OK and Close commands that can always run and
 * both navigate back, passing true for OK and false for Close.
 */
using LorsaRa.Common.MVVM;

namespace BuildingDesign.ModelImport
{
    /// <summary>
    /// ViewModel for a single item in the model catalog.
    /// </summary>
    public class ModelCatalogItemViewModel : WindowViewModelBase<ModelCatalogItem>
    {
        #region protected

        /// <summary>
        /// Initialize the commands.
        /// </summary>
        protected override void InitCommands()
        {
            LorsaRa.Common.MVVM.Helper.AddCloseCommand(Commands, OnClose, OnCanClose);
            LorsaRa.Common.MVVM.Helper.AddOKCommand(Commands, OnOK, OnCanOK);
        }

        #endregion // protected

        #region private

        bool OnCanOK()
        {
            return true;
        }

        void OnOK()
        {
            // Only this flag distinguishes OK from Close, since both handlers otherwise do the
            // same.
            NavigateBack(true);
        }

        bool OnCanClose()
        {
            return true;
        }

        void OnClose()
        {
            NavigateBack(false);
        }
        #endregion // private
    }
}

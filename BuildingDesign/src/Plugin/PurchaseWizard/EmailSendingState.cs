/*
 * States of sending an email: Sending, Succeded or Failed.
 */
namespace BuildingDesign.Plugin.PurchaseWizard
{
    public enum EmailSendingState
    {
        Sending,
        Succeded,
        Failed
    }
}

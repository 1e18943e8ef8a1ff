// Stand-in for Prism 6's Prism.Interactivity.InteractionRequest.IInteractionRequest (Prism is
// not served here). FirmwareUpgradeViewModel only declares properties of this type.
namespace Prism.Interactivity.InteractionRequest
{
    /// <summary>
    /// A request from a view model for the view to interact with the user.
    /// </summary>
    public interface IInteractionRequest
    {
    }
}

/*
 * External service that assigns or verifies a delivery terminal for an order.
 */
namespace Brarovo.Data
{
    public interface IDeliveryExternalAssignationService
    {
        bool IsEnabled();

        AssignationResponse AssignDeliveryToTerminal(AssignationRequest request);
    }
}

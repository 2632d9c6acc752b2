/*
 * Names the stages of a salon delivery draft; None is the default value.
 */
namespace Telrevio.Salon.Core.Floor
{
    public enum SalonDeliveryDraftStep
    {
        None,
        Address,
        Zone,
        Phone,
        Name,
        Payment,
    }
}

/*
 * Two optional strings, a driver id and a payment method.
 */
using System.Windows.Forms;

namespace WelveNor.Forms
{
    public sealed class DeliveryDispatchRequest
    {
        public string? DriverId { get; set; }
        public string? PaymentMethod { get; set; }
    }
}

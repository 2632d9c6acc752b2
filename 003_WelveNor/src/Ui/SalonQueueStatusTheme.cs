/*
 * Chooses badge colours for a queue order from its status label, which
 * SalonQueueHelper.GetStatusLabel builds from the order and the delivery flag. Known labels map to
 * fixed back, fore and border colours, with "Cobrar"/"Cobrar y despachar", "Despachar"/"Entregar"
 * and "Confirmado"/"Nuevo" sharing a set. Any other label falls back to
 * SalonQueueUrgencyTheme.GetBadgeColors, so urgency affects the result only in that case.
 */
using System.Drawing;
using Telrevio.Salon.Core.Models;

namespace WelveNor.Ui
{
    internal static class SalonQueueStatusTheme
    {
        public static void GetStatusBadgeColors(
            SalonOrderInfo order,
            bool delivery,
            SalonQueueUrgency urgency,
            out Color back,
            out Color fore,
            out Color border)
        {
            string label = SalonQueueHelper.GetStatusLabel(order, delivery);
            switch (label)
            {
                case "Comandar":
                    back = Color.FromArgb(245, 237, 254);
                    fore = Color.FromArgb(91, 33, 182);
                    // The four-argument FromArgb takes alpha first, so each border here is partly
                    // transparent while back and fore stay opaque.
                    border = Color.FromArgb(200, 221, 214, 254);
                    break;
                case "Cocina":
                    back = Color.FromArgb(254, 243, 199);
                    fore = Color.FromArgb(146, 64, 14);
                    border = Color.FromArgb(220, 251, 191, 36);
                    break;
                case "Cobrar":
                case "Cobrar y despachar":
                    back = Color.FromArgb(204, 251, 241);
                    fore = Color.FromArgb(15, 118, 110);
                    border = Color.FromArgb(180, 153, 246, 228);
                    break;
                case "Abierta":
                    back = Color.FromArgb(220, 252, 231);
                    fore = Color.FromArgb(6, 95, 70);
                    border = Color.FromArgb(180, 167, 243, 208);
                    break;
                case "Despachar":
                case "Entregar":
                    back = Color.FromArgb(224, 242, 254);
                    fore = Color.FromArgb(7, 89, 133);
                    border = Color.FromArgb(180, 186, 230, 253);
                    break;
                case "Confirmado":
                case "Nuevo":
                    back = Color.FromArgb(255, 251, 235);
                    fore = Color.FromArgb(120, 53, 15);
                    border = Color.FromArgb(200, 254, 243, 199);
                    break;
                default:
                    SalonQueueUrgencyTheme.GetBadgeColors(urgency, out back, out fore, out border);
                    break;
            }
        }
    }
}

/*
 * Maps an urgency value to queue colours: a row background, an accent bar colour, and a badge
 * back, fore and border set. Each method switches over the same four members, New, AwaitingPickup,
 * Delayed and Critical; any other value gets a neutral default, and for the row background that
 * default is TelrevioTheme.BgSurface. SalonQueueStatusTheme calls GetBadgeColors as its fallback
 * when an order's status label is not one it knows.
 */
using System.Drawing;

namespace WelveNor.Ui
{
    internal static class SalonQueueUrgencyTheme
    {
        /// <summary>
        /// The three-argument FromArgb sets alpha to 255, so every colour returned here is opaque.
        /// </summary>
        public static Color RowBackground(SalonQueueUrgency urgency)
        {
            switch (urgency)
            {
                case SalonQueueUrgency.New:
                    return Color.FromArgb(236, 253, 245);
                case SalonQueueUrgency.AwaitingPickup:
                    return Color.FromArgb(240, 249, 255);
                case SalonQueueUrgency.Delayed:
                    return Color.FromArgb(254, 242, 242);
                case SalonQueueUrgency.Critical:
                    return Color.FromArgb(245, 243, 255);
                default:
                    return TelrevioTheme.BgSurface;
            }
        }

        public static Color AccentBar(SalonQueueUrgency urgency)
        {
            switch (urgency)
            {
                case SalonQueueUrgency.New:
                    return Color.FromArgb(16, 185, 129);
                case SalonQueueUrgency.AwaitingPickup:
                    return Color.FromArgb(14, 165, 233);
                case SalonQueueUrgency.Delayed:
                    return Color.FromArgb(239, 68, 68);
                case SalonQueueUrgency.Critical:
                    return Color.FromArgb(124, 58, 237);
                default:
                    return Color.FromArgb(231, 229, 228);
            }
        }

        /// <summary>
        /// Each branch, default included, assigns all three out parameters, as C# requires before
        /// the method returns.
        /// </summary>
        public static void GetBadgeColors(
            SalonQueueUrgency urgency,
            out Color back,
            out Color fore,
            out Color border)
        {
            switch (urgency)
            {
                case SalonQueueUrgency.New:
                    back = Color.FromArgb(209, 250, 229);
                    fore = Color.FromArgb(6, 78, 59);
                    border = Color.FromArgb(110, 231, 183);
                    break;
                case SalonQueueUrgency.AwaitingPickup:
                    back = Color.FromArgb(224, 242, 254);
                    fore = Color.FromArgb(12, 74, 110);
                    border = Color.FromArgb(125, 211, 252);
                    break;
                case SalonQueueUrgency.Delayed:
                    back = Color.FromArgb(254, 226, 226);
                    fore = Color.FromArgb(127, 29, 29);
                    border = Color.FromArgb(252, 165, 165);
                    break;
                case SalonQueueUrgency.Critical:
                    back = Color.FromArgb(237, 233, 254);
                    fore = Color.FromArgb(76, 29, 149);
                    border = Color.FromArgb(196, 181, 253);
                    break;
                default:
                    back = Color.FromArgb(245, 245, 244);
                    fore = Color.FromArgb(87, 83, 78);
                    border = Color.FromArgb(214, 211, 209);
                    break;
            }
        }
    }
}

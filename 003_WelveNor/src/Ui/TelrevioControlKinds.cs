/*
 * Declares the small enums shared by the UI: visual variants and tones for buttons, badges,
 * banners, text and hints; table tile states and grid or plan display; window caption buttons;
 * navigation icons; operation modes; queue urgency levels; and widget resize edges.
 */
using System;

namespace WelveNor.Ui
{
    public enum TelrevioButtonVariant
    {
        Primary,
        Secondary,
        Warn,
        Ghost
    }

    public enum TelrevioBadgeVariant
    {
        ModeSalon,
        ModeDelivery,
        ModeCounter,
        Buffer,
        Search,
        Neutral,
        Success,
        Warning,
        Section
    }

    public enum TelrevioBannerTone
    {
        Warning,
        Info,
        Success,
        Offline
    }

    public enum TableTileKind
    {
        Free,
        Busy,
        Cleaning,
        Unavailable
    }

    public enum TableTileDisplay
    {
        Grid,
        Plan
    }

    public enum TelrevioMetaTone
    {
        Muted,
        Secondary,
        Warning,
        Error,
        Success
    }

    public enum TelrevioWindowButtonKind
    {
        Minimize,
        Maximize,
        Restore,
        Close
    }

    public enum SalonHintTone
    {
        Neutral,
        Primary,
        Warn,
        Success
    }

    internal enum SalonNavIcon
    {
        Salon,
        Delivery,
        Counter,
        Tables,
        Layout,
        Refresh,
        Kiosk
    }

    public enum SalonOperationMode
    {
        Delivery,
        Salon,
        Counter
    }

    /// <summary>
    /// Members take implicit values 0 to 4 in declaration order, so Normal is 4 and sits after
    /// Critical in any numeric comparison.
    /// </summary>
    internal enum SalonQueueUrgency
    {
        New,
        AwaitingPickup,
        Delayed,
        Critical,
        Normal
    }

    /// <summary>
    /// Has the same two members as TableTileDisplay but is internal.
    /// </summary>
    internal enum SalonTablesView
    {
        Grid,
        Plan
    }

    /// <summary>
    /// Flags lets edges combine for corner resizing; each member is a distinct bit, so Left | Top
    /// is 5 and None is 0.
    /// </summary>
    [Flags]
    internal enum WidgetResizeEdge
    {
        None = 0,
        Left = 1,
        Right = 2,
        Top = 4,
        Bottom = 8
    }
}

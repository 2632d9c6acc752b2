/*
 * Holds cached performance switches for the POS UI. LowMemoryMode comes from a stored override or,
 * when none is stored, from the host memory check, and every interval, limit and shadow flag here
 * depends on it. Both cached values are read lazily on first access and stay fixed until Reload
 * clears them.
 */
using Telrevio.Salon.Core.Config;

namespace WelveNor.Ui;

/// <summary>
/// POS performance mode: fewer images, slower refresh and no shadows on low-memory PCs.
/// </summary>
internal static class SalonPerformanceSettings
{
    /// <summary>
    /// Null means not yet read from the settings store; after the first read the value is kept.
    /// </summary>
    private static bool? _loadMenuPhotos;
    private static bool? _lowMemoryMode;

    public static bool LoadMenuPhotos
    {
        get
        {
            // Low-memory mode turns photos off without reading or caching the stored photo
            // setting.
            if (LowMemoryMode)
                return false;
            if (!_loadMenuPhotos.HasValue)
                _loadMenuPhotos = DesktopSettingsStore.LoadMenuPhotosEnabled();
            return _loadMenuPhotos.Value;
        }
    }

    public static bool LowMemoryMode
    {
        get
        {
            if (!_lowMemoryMode.HasValue)
            {
                var stored = DesktopSettingsStore.LoadLowMemoryModeOverride();
                // A stored override of either value wins; only a missing override falls back to
                // host detection.
                _lowMemoryMode = stored ?? HostMemoryProfile.IsLowMemoryHost;
            }

            return _lowMemoryMode.Value;
        }
    }

    public static int AutoRefreshIntervalMs => LowMemoryMode ? 30000 : 15000;
    public static int ConnectivityIntervalMs => LowMemoryMode ? 30000 : 15000;
    public static int QueueClockIntervalMs => LowMemoryMode ? 60000 : 30000;
    public static int MaxDishTilesPerCategory => LowMemoryMode ? 24 : 0;
    public static bool EnableCardShadows => !LowMemoryMode;
    public static bool EnableTileShadows => !LowMemoryMode;
    public static int MaxConcurrentImageDownloads => LowMemoryMode ? 1 : 2;

    /// <summary>
    /// Clears both caches, so the next property read queries the settings store again.
    /// </summary>
    public static void Reload()
    {
        _loadMenuPhotos = null;
        _lowMemoryMode = null;
    }
}

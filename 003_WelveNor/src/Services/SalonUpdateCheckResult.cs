using Telrevio.Salon.Core.Api;

namespace WelveNor.Services
{
    /// <summary>Resultado de <see cref="SalonUpdateChecker.Check"/>: versión local y, si se obtuvo, la publicada.</summary>
    public sealed class SalonUpdateCheckResult
    {
        public string CurrentVersion { get; set; }
        public DesktopReleaseInfo Release { get; set; }
        public bool UpdateAvailable { get; set; }
    }
}

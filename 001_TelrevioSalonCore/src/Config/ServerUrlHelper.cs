using System;

namespace Telrevio.Salon.Core.Config
{
    public static class ServerUrlHelper
    {
        public static string Normalize(string url)
        {
            // A blank URL throws instead of returning a default.
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new ArgumentException("Ingresá la dirección del servidor.");
            }

            string trimmed = url.Trim();
            if (!trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = "http://" + trimmed;
            }

            return trimmed.TrimEnd('/');
        }
    }
}

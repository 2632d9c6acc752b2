/*
 * Turns a dish image reference into an absolute URL: http and https links pass through unchanged,
 * and other values are appended to the server base URL.
 */
using System;

namespace Telrevio.Salon.Core.Api
{
    public static class MenuImageUrlHelper
    {
        /// <summary>Absolute URL of a dish image; relative paths are resolved against the server.</summary>
        public static string Resolve(string image, string serverBaseUrl)
        {
            if (string.IsNullOrWhiteSpace(image)) return null;
            image = image.Trim();
            if (image.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || image.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return image;
            var baseUrl = (serverBaseUrl ?? string.Empty).TrimEnd('/');
            return image.StartsWith("/") ? baseUrl + image : baseUrl + "/" + image;
        }
    }
}

using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Storage;

namespace WelveNor.Services
{
    /// <summary>
    /// Busca el nombre y el logo del restaurante (RestaurantsApi) en un hilo del pool. El callback
    /// llega desde ese hilo, con null si no se pudo leer el restaurante; sin logo, Logo queda null.
    /// </summary>
    public static class SalonStartupBrandingLoader
    {
        public static void LoadAsync(AuthSession auth, Action<SalonStartupBranding> callback)
        {
            if (auth == null || callback == null)
                return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                SalonStartupBranding branding = null;
                try
                {
                    var client = new TelrevioApiClient(auth.ServerBaseUrl);
                    client.SetAccessToken(auth.Token);
                    var profile = new RestaurantsApi(client, auth.RestaurantId).GetRestaurant();
                    branding = new SalonStartupBranding
                    {
                        RestaurantName = profile.Name,
                        Logo = TryDownloadLogo(MenuImageUrlHelper.Resolve(profile.LogoUrl, auth.ServerBaseUrl))
                    };
                }
                catch
                {
                }

                try
                {
                    callback(branding);
                }
                catch
                {
                }
            });
        }

        private static Image TryDownloadLogo(string url)
        {
            if (string.IsNullOrEmpty(url))
                return null;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = 5000;
                using (var response = request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    buffer.Position = 0;
                    // Image.FromStream needs its stream alive, so the bitmap is copied out.
                    using (var image = Image.FromStream(buffer))
                        return new Bitmap(image);
                }
            }
            catch
            {
                return null;
            }
        }
    }
}

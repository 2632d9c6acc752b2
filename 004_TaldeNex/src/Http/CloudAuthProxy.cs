using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Telrevio.Salon.Core.Api;
using TaldeNex.Config;

namespace TaldeNex.Http
{
    /// <summary>
    /// Llamadas a Telrevio Cloud (config.CloudApiUrl): login del servidor local, proxys con el
    /// token del escritorio y el cliente autenticado que usa el sync.
    /// </summary>
    public sealed class CloudAuthProxy
    {
        private static readonly string[] UploadHeaders = { "Cache-Control", "ETag", "Last-Modified", "Expires" };

        // Shared with the router and the sync worker, which read the token and restaurant live.
        private readonly LocalServerConfig _config;
        // Bearer tokens the cloud gave out through this server (login, switch) or accepted.
        private readonly HashSet<string> _knownTokens = new HashSet<string>(StringComparer.Ordinal);

        public CloudAuthProxy(LocalServerConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Login en la nube; el token y el restaurante quedan en la config y se guardan, así el
        /// servidor atiende las rutas del restaurante y el sync empuja con esa sesión.
        /// </summary>
        public string Login(string email, string password)
        {
            var body = JsonHelper.Serialize(new Dictionary<string, object> { { "email", email }, { "password", password } });
            var json = new TelrevioApiClient(_config.CloudApiUrl).PostJson("/api/auth/login", body, false);
            StoreSession(json);
            return OrEmptyObject(json);
        }

        /// <summary>
        /// Local routes answer from SQLite, so their bearer is checked here: the saved token or one
        /// known already passes, any other is asked once of the cloud on the restaurant's route.
        /// Throws the cloud's ApiException when it refuses the token.
        /// </summary>
        public void EnsureKnownToken(string bearerToken, string restaurantId)
        {
            lock (_knownTokens)
            {
                if (bearerToken == _config.AccessToken || _knownTokens.Contains(bearerToken))
                    return;
            }
            CreateClient(bearerToken).Get("/api/restaurants/" + restaurantId);
            lock (_knownTokens)
                _knownTokens.Add(bearerToken);
        }

        public string ProxyGet(string pathWithQuery, string bearerToken)
        {
            return OrEmptyObject(CreateClient(bearerToken).Get(pathWithQuery));
        }

        /// <summary>Under /api/auth/ (restaurant switch) the new token and restaurant are kept too.</summary>
        public string ProxyPost(string pathWithQuery, string bearerToken, string body)
        {
            var json = CreateClient(bearerToken).PostJson(pathWithQuery, OrEmptyObject(body), true);
            if (pathWithQuery.StartsWith("/api/auth/", StringComparison.OrdinalIgnoreCase))
                StoreSession(json);
            return OrEmptyObject(json);
        }

        public string ProxyPatch(string pathWithQuery, string bearerToken, string body)
        {
            return OrEmptyObject(CreateClient(bearerToken).PatchJson(pathWithQuery, OrEmptyObject(body), true));
        }

        public void ProxyDelete(string pathWithQuery, string bearerToken)
        {
            CreateClient(bearerToken).Delete(pathWithQuery, true);
        }

        public BinaryDownload ProxyGetBytes(string pathWithQuery, string bearerToken)
        {
            return CreateClient(bearerToken).GetBytes(pathWithQuery);
        }

        /// <summary>
        /// Imágenes públicas (/api/uploads/*): se copian estado, tipo, largo y cabeceras de caché y,
        /// en GET, el cuerpo. Un error de la nube se lanza antes de escribir nada.
        /// </summary>
        public void ProxyUpload(string pathWithQuery, string method, HttpListenerResponse response)
        {
            var request = (HttpWebRequest)WebRequest.Create(_config.CloudApiUrl.TrimEnd('/') + pathWithQuery);
            request.Method = method;
            request.Timeout = 30000;
            HttpWebResponse upstream;
            try
            {
                upstream = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                var failed = ex.Response as HttpWebResponse;
                if (failed == null)
                    throw new ApiException(0, "No se pudo conectar con Telrevio Cloud: " + ex.Message, null, ex);
                using (failed)
                using (var reader = new StreamReader(failed.GetResponseStream()))
                {
                    var body = reader.ReadToEnd();
                    var message = JsonHelper.GetString(JsonHelper.ParseObject(body), "message") ?? "Archivo no disponible";
                    throw new ApiException((int)failed.StatusCode, message, body, ex);
                }
            }

            using (upstream)
            {
                response.StatusCode = (int)upstream.StatusCode;
                response.ContentType = upstream.ContentType;
                if (upstream.ContentLength >= 0)
                    response.ContentLength64 = upstream.ContentLength;
                foreach (var name in UploadHeaders)
                {
                    if (!string.IsNullOrEmpty(upstream.Headers[name]))
                        response.AddHeader(name, upstream.Headers[name]);
                }
                if (method == "GET")
                {
                    using (var stream = upstream.GetResponseStream())
                        stream.CopyTo(response.OutputStream);
                }
                response.Close();
            }
        }

        /// <summary>Cliente con la sesión guardada del servidor local (sync y cierres fiscales).</summary>
        public TelrevioApiClient CreateAuthedClient()
        {
            return CreateClient(_config.AccessToken);
        }

        private TelrevioApiClient CreateClient(string bearerToken)
        {
            var client = new TelrevioApiClient(_config.CloudApiUrl);
            client.SetAccessToken(bearerToken);
            return client;
        }

        /// <summary>
        /// Takes accessToken and restaurantId (or restaurant.id) from a login or switch answer;
        /// a login that leaves the restaurant to be chosen keeps the one stored until the switch.
        /// </summary>
        private void StoreSession(string json)
        {
            var root = JsonHelper.ParseObject(json);
            var token = JsonHelper.GetString(root, "accessToken");
            if (string.IsNullOrEmpty(token))
                return;
            var restaurantId = JsonHelper.GetString(root, "restaurantId");
            var restaurant = JsonHelper.GetObject(root, "restaurant");
            if (string.IsNullOrEmpty(restaurantId) && restaurant != null)
                restaurantId = JsonHelper.GetString(restaurant, "id");

            _config.AccessToken = token;
            lock (_knownTokens)
                _knownTokens.Add(token);
            if (!string.IsNullOrEmpty(restaurantId))
                _config.RestaurantId = restaurantId;
            _config.Save();
        }

        private static string OrEmptyObject(string json)
        {
            return string.IsNullOrWhiteSpace(json) ? "{}" : json;
        }
    }
}

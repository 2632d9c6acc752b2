/*
 * Sends JSON requests to one base URL and returns the answers as text or raw bytes. Every public
 * call goes through Send, which builds an HttpWebRequest, adds the bearer token when asked, writes
 * a UTF-8 body and collects the response bytes, content type and download file name. Login and
 * SwitchRestaurant parse their answer with ParseLogin and pass it through KeepToken, so the
 * returned token authenticates the later calls that ask for auth. Failures become ApiException:
 * NoResponse when nothing came back, FromHttp with status and body when the server answered with
 * an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mime;
using System.Text;

namespace Telrevio.Salon.Core.Api
{
    /// <summary>
    /// HTTP client for the local server or the cloud (HttpWebRequest, so it runs on Mono too). It is
    /// shared between threads: the only state that changes is the access token. Every failure is
    /// an ApiException (StatusCode 0 when no HTTP response arrived).
    /// </summary>
    public sealed class TelrevioApiClient
    {
        /// <summary>
        /// Used for both Timeout and ReadWriteTimeout, so the wait for the response and each stream
        /// read are each limited to 30 seconds.
        /// </summary>
        private const int RequestTimeoutMs = 30000;
        /// <summary>
        /// Only PingHealth uses this 3-second limit, so a server that does not answer gives false
        /// quickly.
        /// </summary>
        private const int HealthTimeoutMs = 3000;

        private readonly string _baseUrl;
        /// <summary>
        /// Volatile, so a token set on one thread is seen by requests built on another.
        /// </summary>
        private volatile string _accessToken;

        public TelrevioApiClient(string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl)) throw new ArgumentException("baseUrl required");
            _baseUrl = baseUrl.Trim().TrimEnd('/');
            HttpTlsBootstrap.Ensure();
        }

        /// <summary>Sent as "Authorization: Bearer" on authenticated calls; null clears it.</summary>
        public void SetAccessToken(string token)
        {
            _accessToken = token;
        }

        public string Get(string path)
        {
            // Get always asks for auth; the header is still left out when no token is set.
            return Text(Send("GET", path, null, true, RequestTimeoutMs));
        }

        public BinaryDownload GetBytes(string path)
        {
            return Send("GET", path, null, true, RequestTimeoutMs);
        }

        /// <summary>auth: attach the bearer token when one is set.</summary>
        public string PostJson(string path, string jsonBody, bool auth)
        {
            // A null body is sent as "{}", so a POST always carries a JSON body and a
            // Content-Length.
            return Text(Send("POST", path, jsonBody ?? "{}", auth, RequestTimeoutMs));
        }

        public string PatchJson(string path, string jsonBody, bool auth)
        {
            return Text(Send("PATCH", path, jsonBody ?? "{}", auth, RequestTimeoutMs));
        }

        public string Delete(string path, bool auth)
        {
            return Text(Send("DELETE", path, null, auth, RequestTimeoutMs));
        }

        /// <summary>GET /api/health with a short timeout; true on 2xx, false on any failure.</summary>
        public bool PingHealth()
        {
            try
            {
                // The bytes are discarded; only whether Send throws decides the result.
                Send("GET", "/api/health", null, false, HealthTimeoutMs);
                return true;
            }
            catch (Exception)
            {
                // Any exception, including ApiException for an error status, counts as unhealthy.
                return false;
            }
        }

        /// <summary>Logs in and keeps the returned token for the next calls on this client.</summary>
        public LoginResult Login(string email, string password)
        {
            // Null credentials are sent as empty strings, not as JSON null.
            var body = JsonHelper.Serialize(new Dictionary<string, object>
            {
                { "email", email ?? string.Empty },
                { "password", password ?? string.Empty }
            });
            // auth is false, so a token left from an earlier login is not sent with the login
            // itself.
            return KeepToken(ParseLogin(PostJson("/api/auth/login", body, false)));
        }

        /// <summary>Restaurants the logged-in user can work in; never null.</summary>
        public IList<RestaurantOption> ListAccessibleRestaurants()
        {
            var root = JsonHelper.ParseObject(Get("/api/auth/restaurants"));
            var list = new List<RestaurantOption>();
            foreach (var rObj in JsonHelper.GetList(root, "restaurants"))
            {
                var r = rObj as Dictionary<string, object>;
                // Array entries that are not JSON objects are skipped.
                if (r == null) continue;
                list.Add(new RestaurantOption
                {
                    RestaurantId = JsonHelper.GetString(r, "id"),
                    Name = JsonHelper.GetString(r, "name"),
                    Slug = JsonHelper.GetString(r, "slug")
                });
            }

            return list;
        }

        /// <summary>Gets a token scoped to the restaurant and keeps it for the next calls.</summary>
        public LoginResult SwitchRestaurant(string restaurantId)
        {
            var body = JsonHelper.Serialize(new Dictionary<string, object> { { "restaurantId", restaurantId } });
            // The current token authenticates the switch; the restaurant-scoped token that comes
            // back replaces it.
            return KeepToken(ParseLogin(PostJson("/api/auth/switch-restaurant", body, true)));
        }

        private LoginResult KeepToken(LoginResult result)
        {
            // A response without an accessToken keeps the previous token instead of clearing it.
            if (!string.IsNullOrEmpty(result.AccessToken)) _accessToken = result.AccessToken;
            return result;
        }

        private static LoginResult ParseLogin(string json)
        {
            var root = JsonHelper.ParseObject(json);
            var user = JsonHelper.GetObject(root, "user");
            var restaurant = JsonHelper.GetObject(root, "restaurant");
            var restaurantId = JsonHelper.GetString(root, "restaurantId");
            // The top-level restaurantId wins; otherwise restaurant.id is used, so
            // {"restaurant":{"id":"r1"}} gives "r1".
            if (string.IsNullOrEmpty(restaurantId) && restaurant != null) restaurantId = JsonHelper.GetString(restaurant, "id");
            var slug = JsonHelper.GetString(root, "restaurantSlug");
            if (string.IsNullOrEmpty(slug) && restaurant != null) slug = JsonHelper.GetString(restaurant, "slug");
            // RestaurantId becomes "" when neither source has it, while RestaurantSlug and the
            // user fields can stay null.
            return new LoginResult
            {
                AccessToken = JsonHelper.GetString(root, "accessToken"),
                UserId = user != null ? JsonHelper.GetString(user, "id") : null,
                UserName = user != null ? JsonHelper.GetString(user, "name") : null,
                UserEmail = user != null ? JsonHelper.GetString(user, "email") : null,
                RestaurantId = restaurantId ?? string.Empty,
                RestaurantSlug = slug
            };
        }

        private static string Text(BinaryDownload response)
        {
            // Decoded as UTF-8 whatever charset the response declares.
            return Encoding.UTF8.GetString(response.Data);
        }

        private BinaryDownload Send(string method, string path, string jsonBody, bool auth, int timeoutMs)
        {
            HttpWebRequest request;
            try
            {
                // Create throws UriFormatException for a malformed URL and NotSupportedException
                // for an unknown scheme; both become NoResponse.
                request = (HttpWebRequest)WebRequest.Create(_baseUrl + path);
            }
            catch (Exception ex) when (ex is UriFormatException || ex is NotSupportedException)
            {
                throw ApiException.NoResponse(ex);
            }

            request.Method = method;
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            request.Accept = "application/json";
            // The token is read once, so the check and the header use the same value even if
            // another thread changes it.
            var token = _accessToken;
            if (auth && !string.IsNullOrEmpty(token)) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;

            try
            {
                // Only POST and PATCH pass a body; GET and DELETE send none.
                if (jsonBody != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(jsonBody);
                    request.ContentType = "application/json; charset=utf-8";
                    // The length is the UTF-8 byte count, not the character count: "ñ" is 2 bytes.
                    request.ContentLength = bytes.Length;
                    using (var stream = request.GetRequestStream())
                        stream.Write(bytes, 0, bytes.Length);
                }

                // Disposing the response releases the connection for reuse.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return new BinaryDownload
                    {
                        Data = ReadAll(response),
                        ContentType = response.ContentType,
                        FileName = FileNameOf(response.Headers["Content-Disposition"])
                    };
                }
            }
            catch (WebException ex)
            {
                // A WebException without a response means DNS, connection or timeout failure; with
                // one, the server answered with an error status.
                var http = ex.Response as HttpWebResponse;
                if (http == null) throw ApiException.NoResponse(ex);
                using (http)
                {
                    string body;
                    try
                    {
                        body = Encoding.UTF8.GetString(ReadAll(http));
                    }
                    catch (Exception)
                    {
                        // A body that cannot be read becomes null, so the status code is still
                        // reported.
                        body = null;
                    }

                    // No inner WebException: SalonOfflineHelpers.IsNetworkError would take a
                    // server rejection for a network failure and queue it as offline work.
                    throw ApiException.FromHttp((int)http.StatusCode, http.StatusDescription, body);
                }
            }
            catch (IOException ex)
            {
                // IOException covers a stream that breaks while writing the body or reading the
                // answer.
                throw ApiException.NoResponse(ex);
            }
        }

        private static byte[] ReadAll(HttpWebResponse response)
        {
            using (var stream = response.GetResponseStream())
            using (var buffer = new MemoryStream())
            {
                // A null stream yields an empty byte array.
                if (stream != null) stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        private static string FileNameOf(string contentDisposition)
        {
            if (string.IsNullOrEmpty(contentDisposition)) return null;
            try
            {
                // For example, attachment; filename="ticket.pdf" gives "ticket.pdf"; a malformed
                // header gives null.
                return new ContentDisposition(contentDisposition).FileName;
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}

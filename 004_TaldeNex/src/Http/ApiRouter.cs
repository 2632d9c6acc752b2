/*
 * Routes each request from the local HTTP listener to one of three kinds of handling: replies
 * built from the local floor service and store, calls passed through to the cloud API via the auth
 * proxy, or mixed routes that try one source and fall back to the other. Handle checks the public,
 * sync and auth routes first. It then requires a bearer token and a configured restaurant id
 * before any restaurant-scoped route is matched. Local writes are followed by an outbox push
 * through the sync worker, and most cloud table writes are followed by a table pull. Proxy
 * handlers turn an ApiException into a reply with its own status code when that code is positive,
 * and otherwise use a fallback that is usually 502.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;
using TaldeNex.Config;
using TaldeNex.Data;
using TaldeNex.Services;
using TaldeNex.Sync;

namespace TaldeNex.Http
{
    /// <summary>
    /// The router holds no per-request state. Its five readonly dependencies are set once in the
    /// constructor, and every request reads them through Handle.
    /// </summary>
    public sealed class ApiRouter
    {
        private readonly LocalServerConfig _config;
        private readonly LocalFloorService _floor;
        private readonly CloudAuthProxy _auth;
        private readonly LocalFloorStore _store;
        /// <summary>
        /// May be null. Every use below checks for null first, so without a worker the sync pushes
        /// and pulls are skipped, the push endpoint answers 503, and the status endpoint reports
        /// lastPush as null.
        /// </summary>
        private readonly CloudSyncWorker _sync;

        public ApiRouter(LocalServerConfig config, LocalFloorService floor, CloudAuthProxy auth, LocalFloorStore store, CloudSyncWorker sync)
        {
            _config = config;
            _floor = floor;
            _auth = auth;
            _store = store;
            _sync = sync;
        }

        /// <summary>
        /// The order of the checks decides what needs authorization. Health, uploads, sync,
        /// desktop-latest and every /api/auth/ path are matched before EnsureAuthorized, so they
        /// are served without a bearer token. Everything after that point is scoped to the
        /// configured restaurant id. An exception that escapes a handler becomes a 400 reply
        /// carrying the exception message.
        /// </summary>
        public void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            // AbsolutePath excludes the query string, so routes that forward to the cloud append
            // request.Url.Query themselves when the cloud needs it.
            var path = request.Url.AbsolutePath ?? "/";
            var method = request.HttpMethod ?? "GET";

            try
            {
                if (path.Equals("/api/health", StringComparison.OrdinalIgnoreCase) && method == "GET")
                {
                    WriteHealth(response);
                    return;
                }

                // Both GET and HEAD are forwarded, with the query string appended so the cloud
                // receives the same URL. This route is matched before the authorization check.
                if (path.StartsWith("/api/uploads/", StringComparison.OrdinalIgnoreCase) && (method == "GET" || method == "HEAD"))
                {
                    ProxyCloudUpload(request, response, path + (request.Url.Query ?? string.Empty), method);
                    return;
                }

                // Sync status and the manual push are local endpoints and are matched before
                // authorization.
                if (path.Equals("/api/local/sync/status", StringComparison.OrdinalIgnoreCase) && method == "GET")
                {
                    WriteSyncStatus(response);
                    return;
                }

                if (path.Equals("/api/local/sync/push", StringComparison.OrdinalIgnoreCase) && method == "POST")
                {
                    TriggerSyncPush(response);
                    return;
                }

                // Forwarded without the query string.
                if (path.Equals("/api/public/desktop/latest", StringComparison.OrdinalIgnoreCase) && method == "GET")
                {
                    ProxyCloudGet(request, response, path);
                    return;
                }

                // Login is matched before the general /api/auth/ prefix, so it gets its own field
                // checks and the sync attempt in HandleLogin rather than the generic auth proxy.
                if (path.Equals("/api/auth/login", StringComparison.OrdinalIgnoreCase) && method == "POST")
                {
                    HandleLogin(request, response);
                    return;
                }

                // Every other auth path goes to ProxyAuth, whatever the method; ProxyAuth itself
                // accepts only GET and POST.
                if (path.StartsWith("/api/auth/", StringComparison.OrdinalIgnoreCase))
                {
                    ProxyAuth(request, response, path, method);
                    return;
                }

                // EnsureAuthorized and RequireRestaurantId write their own error replies, so a
                // failed check only needs to return.
                if (!EnsureAuthorized(request, response))
                    return;

                var restaurantId = RequireRestaurantId(response);
                if (restaurantId == null)
                    return;

                // RouteFloor and RouteTables return true once they have written any reply,
                // including errors. False lets matching continue with the routes below.
                if (RouteFloor(request, response, path, method, restaurantId))
                    return;

                if (RouteTables(request, response, path, method, restaurantId))
                    return;

                // Exact match only. With restaurant id r1, "/api/restaurants/r1" is served from
                // the local store, while "/api/restaurants/r1/" matches nothing here.
                var restaurantPath = "/api/restaurants/" + restaurantId;
                if (string.Equals(path, restaurantPath, StringComparison.OrdinalIgnoreCase) && method == "GET")
                {
                    HttpResponseWriter.WriteJson(response, 200, _floor.GetRestaurantJson(restaurantId));
                    return;
                }

                // Prefix match, so any GET path starting with /api/restaurants/{id}/menu returns
                // the whole local menu list.
                if (path.StartsWith("/api/restaurants/" + restaurantId + "/menu", StringComparison.OrdinalIgnoreCase) && method == "GET")
                {
                    HttpResponseWriter.WriteJson(response, 200, _floor.ListMenuJson(restaurantId));
                    return;
                }

                // Every users path is a pure cloud pass-through, with the query string kept.
                // Methods other than GET, POST, PATCH and DELETE answer 405.
                if (path.StartsWith("/api/restaurants/" + restaurantId + "/users", StringComparison.OrdinalIgnoreCase))
                {
                    var usersPath = path + (request.Url.Query ?? string.Empty);
                    if (method == "GET")
                        ProxyCloudGet(request, response, usersPath);
                    else if (method == "POST")
                        ProxyCloudPost(request, response, usersPath);
                    else if (method == "PATCH")
                        ProxyCloudPatch(request, response, usersPath);
                    else if (method == "DELETE")
                        ProxyCloudDelete(request, response, usersPath);
                    else
                        HttpResponseWriter.WriteError(response, 405, "Método no permitido");
                    return;
                }

                // This test looks anywhere in the path, not only under the configured restaurant,
                // and forwards without the query string.
                if (path.IndexOf("/dishes/", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    path.EndsWith("/modifiers", StringComparison.OrdinalIgnoreCase) && method == "GET")
                {
                    ProxyCloudGet(request, response, path);
                    return;
                }

                // Order reads go through ProxyCloudOrdersGet so that session ids can be rewritten
                // to local ones. Writes are forwarded unchanged, and DELETE is not offered.
                if (path.StartsWith("/api/restaurants/" + restaurantId + "/orders", StringComparison.OrdinalIgnoreCase))
                {
                    var ordersPath = path + (request.Url.Query ?? string.Empty);
                    if (method == "GET")
                        ProxyCloudOrdersGet(request, response, ordersPath);
                    else if (method == "PATCH")
                        ProxyCloudPatch(request, response, ordersPath);
                    else if (method == "POST")
                        ProxyCloudPost(request, response, ordersPath);
                    else
                        HttpResponseWriter.WriteError(response, 405, "Método no permitido");
                    return;
                }

                // The trailing slash is required, so "/delivery" on its own falls through to 404.
                if (path.StartsWith("/api/restaurants/" + restaurantId + "/delivery/", StringComparison.OrdinalIgnoreCase))
                {
                    var deliveryPath = path + (request.Url.Query ?? string.Empty);
                    if (method == "GET")
                        ProxyCloudGet(request, response, deliveryPath);
                    else if (method == "POST")
                        ProxyCloudPost(request, response, deliveryPath);
                    else if (method == "PATCH")
                        ProxyCloudPatch(request, response, deliveryPath);
                    else
                        HttpResponseWriter.WriteError(response, 405, "Método no permitido");
                    return;
                }

                // Reached only when no route above matched the path and method.
                HttpResponseWriter.WriteError(response, 404, "Ruta no encontrada");
            }
            catch (Exception ex)
            {
                // Any failure not handled deeper, such as an unreachable store or a malformed
                // body, is answered as a 400 with the raw exception message.
                HttpResponseWriter.WriteError(response, 400, ex.Message);
            }
        }

        private void WriteHealth(HttpListenerResponse response)
        {
            var payload = new Dictionary<string, object>
            {
                { "status", "ok" },
                { "timestamp", DateTime.UtcNow.ToString("o") },
                { "telrevioMode", "local" },
                { "version", "0.1.4" },
                { "cloudApiUrl", _config.CloudApiUrl ?? string.Empty },
                {
                    "services",
                    new Dictionary<string, object>
                    {
                        { "database", "connected" },
                        {
                            "lanDiscovery",
                            new Dictionary<string, object>
                            {
                                { "advertisedUrl", _config.AdvertisedUrl ?? ("http://127.0.0.1:" + _config.HttpPort) },
                                { "udpPort", 40200 }
                            }
                        }
                    }
                }
            };

            var json = JsonHelper.Serialize(payload);
            HttpResponseWriter.WriteJson(response, 200, json);
        }

        /// <summary>
        /// Reports the outbox size and the worker's last push result. When the outbox is empty, the
        /// deferred count is reset to zero, and a last error that only carries the deferred message
        /// is dropped. For example, with pending 0, Deferred 3 and that message, the reply shows
        /// deferred 0 and lastError null. Other errors stay in the reply. With no worker or no push
        /// yet, lastPush is null.
        /// </summary>
        private void WriteSyncStatus(HttpListenerResponse response)
        {
            var pending = _store.CountPendingOutbox();
            var last = _sync != null ? _sync.LastPushResult : null;
            var lastError = last != null ? last.LastError : null;
            var deferred = last != null ? last.Deferred : 0;
            if (pending == 0)
            {
                deferred = 0;
                if (!string.IsNullOrEmpty(lastError) &&
                    lastError.IndexOf(OutboxPushService.DeferredMessage, StringComparison.OrdinalIgnoreCase) >= 0)
                    lastError = null;
            }

            var payload = new Dictionary<string, object>
            {
                { "pendingOutbox", pending },
                {
                    "lastPush",
                    last == null
                        ? null
                        : new Dictionary<string, object>
                        {
                            { "processed", last.Processed },
                            { "failed", last.Failed },
                            { "deferred", deferred },
                            { "lastError", lastError }
                        }
                }
            };
            HttpResponseWriter.WriteJson(response, 200, JsonHelper.Serialize(payload));
        }

        /// <summary>
        /// The status is written after PushPendingNow returns, so its counts reflect whatever that
        /// push left in the outbox.
        /// </summary>
        private void TriggerSyncPush(HttpListenerResponse response)
        {
            if (_sync == null)
            {
                HttpResponseWriter.WriteError(response, 503, "Sync no disponible");
                return;
            }
            _sync.PushPendingNow();
            WriteSyncStatus(response);
        }

        /// <summary>
        /// Passes the caller's bearer token through and returns the cloud body unchanged with 200.
        /// Only ApiException is handled here; any other exception reaches the 400 handler in
        /// Handle.
        /// </summary>
        private void ProxyCloudGet(HttpListenerRequest request, HttpListenerResponse response, string pathWithQuery)
        {
            try
            {
                var bearerToken = HttpResponseWriter.GetBearerToken(request);
                var json = _auth.ProxyGet(pathWithQuery, bearerToken);
                HttpResponseWriter.WriteJson(response, 200, json);
            }
            catch (ApiException ex)
            {
                HttpResponseWriter.WriteError(response, ex.StatusCode > 0 ? ex.StatusCode : 502, ex.Message);
            }
        }

        /// <summary>
        /// Las comandas de la nube nombran la cuenta por su id en la nube; una cuenta abierta en
        /// este equipo se lista con su id local, así que se traduce para que el escritorio las junte.
        /// </summary>
        private void ProxyCloudOrdersGet(HttpListenerRequest request, HttpListenerResponse response, string pathWithQuery)
        {
            try
            {
                // The whole cloud reply is parsed so that individual orders can be edited in place
                // and the tree serialized again.
                var root = JsonHelper.ParseObject(_auth.ProxyGet(pathWithQuery, HttpResponseWriter.GetBearerToken(request)));
                foreach (var order in JsonHelper.GetList(root, "orders").OfType<Dictionary<string, object>>())
                {
                    // Orders whose tableSessionId has no local mapping keep the cloud id. Entries
                    // in "orders" that are not JSON objects are skipped by OfType and left
                    // untouched.
                    var localId = _store.ResolveLocalIdFromCloudId(JsonHelper.GetString(order, "tableSessionId"));
                    if (!string.IsNullOrEmpty(localId))
                        order["tableSessionId"] = localId;
                }
                HttpResponseWriter.WriteJson(response, 200, JsonHelper.Serialize(root));
            }
            catch (ApiException ex)
            {
                HttpResponseWriter.WriteError(response, ex.StatusCode > 0 ? ex.StatusCode : 502, ex.Message);
            }
        }

        /// <summary>
        /// Streams a binary file from the cloud. If the proxy returns nothing, the data is null and
        /// the content type defaults to application/pdf. A Content-Disposition attachment header is
        /// built only when a file name came back, for example attachment; filename="F-12.pdf".
        /// </summary>
        private void ProxyCloudBinaryGet(HttpListenerRequest request, HttpListenerResponse response, string pathWithQuery)
        {
            try
            {
                var bearerToken = HttpResponseWriter.GetBearerToken(request);
                var download = _auth.ProxyGetBytes(pathWithQuery, bearerToken);
                HttpResponseWriter.WriteBytes(
                    response,
                    200,
                    download != null ? download.Data : null,
                    download != null ? download.ContentType : "application/pdf",
                    download != null && !string.IsNullOrEmpty(download.FileName)
                        ? "attachment; filename=\"" + download.FileName + "\""
                        : null);
            }
            catch (ApiException ex)
            {
                HttpResponseWriter.WriteError(response, ex.StatusCode > 0 ? ex.StatusCode : 502, ex.Message);
            }
        }

        /// <summary>
        /// Reads the raw request body and forwards it unchanged with the caller's token. The cloud
        /// reply is returned as-is.
        /// </summary>
        private void ProxyCloudPost(HttpListenerRequest request, HttpListenerResponse response, string pathWithQuery)
        {
            try
            {
                var bearerToken = HttpResponseWriter.GetBearerToken(request);
                var body = HttpResponseWriter.ReadBody(request);
                var json = _auth.ProxyPost(pathWithQuery, bearerToken, body);
                HttpResponseWriter.WriteJson(response, 200, json);
            }
            catch (ApiException ex)
            {
                HttpResponseWriter.WriteError(response, ex.StatusCode > 0 ? ex.StatusCode : 502, ex.Message);
            }
        }

        /// <summary>
        /// Same flow as ProxyCloudPost, using PATCH.
        /// </summary>
        private void ProxyCloudPatch(HttpListenerRequest request, HttpListenerResponse response, string pathWithQuery)
        {
            try
            {
                var bearerToken = HttpResponseWriter.GetBearerToken(request);
                var body = HttpResponseWriter.ReadBody(request);
                var json = _auth.ProxyPatch(pathWithQuery, bearerToken, body);
                HttpResponseWriter.WriteJson(response, 200, json);
            }
            catch (ApiException ex)
            {
                HttpResponseWriter.WriteError(response, ex.StatusCode > 0 ? ex.StatusCode : 502, ex.Message);
            }
        }

        /// <summary>
        /// The cloud reply to a delete is not read back. The caller always receives an empty JSON
        /// object on success.
        /// </summary>
        private void ProxyCloudDelete(HttpListenerRequest request, HttpListenerResponse response, string pathWithQuery)
        {
            try
            {
                var bearerToken = HttpResponseWriter.GetBearerToken(request);
                _auth.ProxyDelete(pathWithQuery, bearerToken);
                HttpResponseWriter.WriteJson(response, 200, "{}");
            }
            catch (ApiException ex)
            {
                HttpResponseWriter.WriteError(response, ex.StatusCode > 0 ? ex.StatusCode : 502, ex.Message);
            }
        }

        /// <summary>
        /// ProxyUpload writes directly into the response. Unlike the other proxies, any other
        /// exception is also caught here and turned into a 502 instead of reaching Handle's 400.
        /// </summary>
        private void ProxyCloudUpload(HttpListenerRequest request, HttpListenerResponse response, string pathWithQuery, string method)
        {
            try
            {
                _auth.ProxyUpload(pathWithQuery, method, response);
            }
            catch (ApiException ex)
            {
                HttpResponseWriter.WriteError(response, ex.StatusCode > 0 ? ex.StatusCode : 502, ex.Message);
            }
            catch (Exception ex)
            {
                HttpResponseWriter.WriteError(response, 502, ex.Message);
            }
        }

        /// <summary>
        /// Email and password are both required before any cloud call. After a successful login,
        /// TrySync runs before the login reply is written. A failure with no positive status code
        /// is reported as 401 rather than 502.
        /// </summary>
        private void HandleLogin(HttpListenerRequest request, HttpListenerResponse response)
        {
            var body = JsonHelper.ParseObject(HttpResponseWriter.ReadBody(request));
            var email = JsonHelper.GetString(body, "email");
            var password = JsonHelper.GetString(body, "password");
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                HttpResponseWriter.WriteError(response, 400, "Email y contraseña requeridos");
                return;
            }

            try
            {
                var json = _auth.Login(email, password);
                if (_sync != null)
                    _sync.TrySync();
                HttpResponseWriter.WriteJson(response, 200, json);
            }
            catch (ApiException ex)
            {
                HttpResponseWriter.WriteError(response, ex.StatusCode > 0 ? ex.StatusCode : 401, ex.Message);
            }
        }

        /// <summary>
        /// Handles every auth path except login. GET is forwarded as-is. POST is forwarded and
        /// followed by TrySync before the reply is written. Any other method answers 405 without
        /// calling the cloud.
        /// </summary>
        private void ProxyAuth(HttpListenerRequest request, HttpListenerResponse response, string path, string method)
        {
            try
            {
                var bearerToken = HttpResponseWriter.GetBearerToken(request);
                var body = HttpResponseWriter.ReadBody(request);
                string json;
                if (method == "GET")
                    json = _auth.ProxyGet(path, bearerToken);
                else if (method == "POST")
                {
                    json = _auth.ProxyPost(path, bearerToken, body);
                    if (_sync != null)
                        _sync.TrySync();
                }
                else
                {
                    HttpResponseWriter.WriteError(response, 405, "Método no permitido");
                    return;
                }
                HttpResponseWriter.WriteJson(response, 200, json);
            }
            catch (ApiException ex)
            {
                HttpResponseWriter.WriteError(response, ex.StatusCode > 0 ? ex.StatusCode : 502, ex.Message);
            }
        }

        /// <summary>
        /// A missing or empty bearer token is a 401. When a restaurant is configured, the token is
        /// checked through EnsureKnownToken against that restaurant; an ApiException there becomes
        /// the reply and stops the request.
        /// </summary>
        private bool EnsureAuthorized(HttpListenerRequest request, HttpListenerResponse response)
        {
            var bearer = HttpResponseWriter.GetBearerToken(request);
            if (string.IsNullOrEmpty(bearer))
            {
                HttpResponseWriter.WriteError(response, 401, "No autorizado");
                return false;
            }

            // Without a restaurant the next step answers 503 and nothing local is read.
            if (string.IsNullOrEmpty(_config.RestaurantId))
                return true;
            try
            {
                _auth.EnsureKnownToken(bearer, _config.RestaurantId);
            }
            catch (ApiException ex)
            {
                HttpResponseWriter.WriteError(response, ex.StatusCode > 0 ? ex.StatusCode : 502, ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the 503 itself and returns null, so callers only check for null.
        /// </summary>
        private string RequireRestaurantId(HttpListenerResponse response)
        {
            if (string.IsNullOrEmpty(_config.RestaurantId))
            {
                HttpResponseWriter.WriteError(response, 503, "Restaurante no configurado — iniciá sesión en la caja principal");
                return null;
            }
            return _config.RestaurantId;
        }

        /// <summary>
        /// Matches the part of the path after /api/restaurants/{id}/floor/ against a fixed set of
        /// sub-routes. The body is read and parsed once up front, for every sub-route, and that
        /// parsed body is what the local handlers and RouteSession receive. Cash register,
        /// terminals, sessions and bootstrap are served locally. Fiscal, salon staff and salon
        /// delivery routes go to the cloud.
        /// </summary>
        private bool RouteFloor(HttpListenerRequest request, HttpListenerResponse response, string path, string method, string restaurantId)
        {
            var floorPrefix = "/api/restaurants/" + restaurantId + "/floor/";
            if (!path.StartsWith(floorPrefix, StringComparison.OrdinalIgnoreCase))
                return false;

            var rest = path.Substring(floorPrefix.Length);
            var body = JsonHelper.ParseObject(HttpResponseWriter.ReadBody(request));
            var proxyPath = path + (request.Url.Query ?? string.Empty);

            if (rest.Equals("desktop-bootstrap", StringComparison.OrdinalIgnoreCase) && method == "GET")
            {
                int ordersLimit;
                // Clamps the orders limit. A missing or unparseable value, or one below 1, gives
                // 120, and anything above 200 gives 200. For example, ordersLimit=0 gives 120 and
                // ordersLimit=500 gives 200.
                if (!int.TryParse(ParseQueryValue(request.Url.Query ?? string.Empty, "ordersLimit"), out ordersLimit) || ordersLimit < 1)
                    ordersLimit = 120;
                if (ordersLimit > 200)
                    ordersLimit = 200;
                HttpResponseWriter.WriteJson(response, 200, _floor.GetDesktopBootstrapJson(restaurantId, ordersLimit));
                return true;
            }

            if (rest.Equals("sessions", StringComparison.OrdinalIgnoreCase) && method == "GET")
            {
                HttpResponseWriter.WriteJson(response, 200, _floor.ListSessionsJson(restaurantId));
                return true;
            }

            if (rest.Equals("sessions", StringComparison.OrdinalIgnoreCase) && method == "POST")
            {
                HttpResponseWriter.WriteJson(response, 200, _floor.OpenSession(restaurantId, body));
                // Each local write pushes the outbox after its reply has been written.
                AfterLocalMutation();
                return true;
            }

            if (rest.Equals("cash-register/current", StringComparison.OrdinalIgnoreCase) && method == "GET")
            {
                HttpResponseWriter.WriteJson(response, 200, _floor.GetCashRegisterJson(restaurantId));
                return true;
            }

            if (rest.Equals("cash-register/open", StringComparison.OrdinalIgnoreCase) && method == "POST")
            {
                HttpResponseWriter.WriteJson(response, 200, _floor.OpenCashRegister(restaurantId, body, "Local"));
                AfterLocalMutation();
                return true;
            }

            if (rest.Equals("cash-register/close", StringComparison.OrdinalIgnoreCase) && method == "POST")
            {
                HttpResponseWriter.WriteJson(response, 200, _floor.CloseCashRegister(restaurantId, body));
                AfterLocalMutation();
                return true;
            }

            if (rest.Equals("terminals", StringComparison.OrdinalIgnoreCase) && method == "GET")
            {
                HttpResponseWriter.WriteJson(response, 200, _floor.ListTerminalsJson(restaurantId));
                return true;
            }

            if (rest.Equals("terminals", StringComparison.OrdinalIgnoreCase) && method == "POST")
            {
                // Unlike the other local writes here, creating a terminal is not followed by
                // AfterLocalMutation.
                HttpResponseWriter.WriteJson(response, 200, _floor.CreateTerminal(restaurantId, body));
                return true;
            }

            if (rest.StartsWith("terminals/", StringComparison.OrdinalIgnoreCase) &&
                rest.EndsWith("/ping", StringComparison.OrdinalIgnoreCase) && method == "POST")
            {
                // Takes the id from between "terminals/" and "/ping". For "terminals/t7/ping"
                // (length 17), the call is Substring(10, 17 - 10 - 5 = 2), which gives "t7".
                var terminalId = rest.Substring("terminals/".Length, rest.Length - "terminals/".Length - "/ping".Length);
                try
                {
                    _floor.PingTerminal(restaurantId, terminalId);
                }
                catch
                {
                    // Terminal válido en cloud pero aún no sincronizado al SQLite local
                }
                // Una PC registrada acá tiene id local: la nube la conoce por el id mapeado al subir
                // la caja, o todavía no la conoce y responde este servidor.
                if (HasCloudApi())
                {
                    try
                    {
                        // If the store maps the local id to a cloud id, the path is rewritten with
                        // that id, so terminals/t7/ping becomes terminals/c9/ping when t7 maps to
                        // c9. Otherwise the id is sent unchanged.
                        var cloudId = _store.ResolveSyncId(terminalId) ?? terminalId;
                        HttpResponseWriter.WriteJson(response, 200, _auth.ProxyPost(
                            path.Replace("terminals/" + terminalId + "/", "terminals/" + cloudId + "/"),
                            HttpResponseWriter.GetBearerToken(request), HttpResponseWriter.ReadBody(request)));
                        return true;
                    }
                    catch (ApiException ex)
                    {
                        // When the cloud call fails for a terminal the local store knows, the
                        // cloud error is dropped and the local ping reply below is used. For an
                        // unknown terminal, the cloud error is returned.
                        if (!_store.TerminalExists(terminalId))
                        {
                            HttpResponseWriter.WriteError(response, ex.StatusCode > 0 ? ex.StatusCode : 502, ex.Message);
                            return true;
                        }
                    }
                }
                // Reached when no cloud URL is configured, or after a cloud failure for a locally
                // known terminal. This pings the local store a second time and returns that
                // result.
                HttpResponseWriter.WriteJson(response, 200, _floor.PingTerminal(restaurantId, terminalId));
                return true;
            }

            // Fiscal padron lookups are forwarded with their query string.
            if (rest.StartsWith("fiscal/padron/", StringComparison.OrdinalIgnoreCase) && method == "GET")
            {
                ProxyCloudGet(request, response, path + (request.Url.Query ?? string.Empty));
                return true;
            }

            // Fiscal PDFs are fetched as bytes so the file is streamed instead of being wrapped in
            // JSON.
            if (rest.StartsWith("fiscal/documents/", StringComparison.OrdinalIgnoreCase) &&
                rest.EndsWith("/pdf", StringComparison.OrdinalIgnoreCase) && method == "GET")
            {
                ProxyCloudBinaryGet(request, response, proxyPath);
                return true;
            }

            // The salon staff and salon delivery routes below are forwarded without the query
            // string.
            if (rest.Equals("salon-staff/quick", StringComparison.OrdinalIgnoreCase) && method == "POST")
            {
                ProxyCloudPost(request, response, path);
                return true;
            }

            if (rest.Equals("salon-delivery-orders", StringComparison.OrdinalIgnoreCase) && method == "POST")
            {
                ProxyCloudPost(request, response, path);
                return true;
            }

            if (rest.StartsWith("salon-delivery-orders/", StringComparison.OrdinalIgnoreCase) &&
                rest.EndsWith("/items", StringComparison.OrdinalIgnoreCase) && method == "POST")
            {
                ProxyCloudPost(request, response, path);
                return true;
            }

            if (rest.StartsWith("salon-delivery-orders/", StringComparison.OrdinalIgnoreCase) &&
                rest.EndsWith("/cancel", StringComparison.OrdinalIgnoreCase) && method == "POST")
            {
                ProxyCloudPost(request, response, path);
                return true;
            }

            if (rest.StartsWith("salon-delivery-orders/", StringComparison.OrdinalIgnoreCase) && method == "PATCH")
            {
                ProxyCloudPatch(request, response, path);
                return true;
            }

            // Every path under sessions/ that was not matched above is routed by RouteSession,
            // which receives the body parsed at the start of this method.
            if (rest.StartsWith("sessions/", StringComparison.OrdinalIgnoreCase))
                return RouteSession(request, response, rest, method, restaurantId, body);

            return false;
        }

        /// <summary>
        /// Handles every /api/tables/ path once the request is authorized. The table listing
        /// prefers the cloud and falls back to local tables only when no cloud URL is configured.
        /// All other methods are proxied to the cloud, and after a write the local copy is
        /// refreshed or patched.
        /// </summary>
        private bool RouteTables(HttpListenerRequest request, HttpListenerResponse response, string path, string method, string restaurantId)
        {
            if (!path.StartsWith("/api/tables/", StringComparison.OrdinalIgnoreCase))
                return false;

            var expectedSegment = "/restaurant/" + restaurantId;
            // The restaurant segment may appear anywhere in the path. For example,
            // "/api/tables/restaurant/r1/positions" passes for r1, while a path without it is
            // refused with 403.
            if (path.IndexOf(expectedSegment, StringComparison.OrdinalIgnoreCase) < 0)
            {
                HttpResponseWriter.WriteError(response, 403, "Restaurante no autorizado");
                return true;
            }

            if (string.Equals(path, "/api/tables/restaurant/" + restaurantId, StringComparison.OrdinalIgnoreCase) && method == "GET")
            {
                var cloudPath = path + (request.Url.Query ?? string.Empty);
                // TryProxyCloudGet returns false without writing when there is no cloud URL, no
                // token, or any error. With a cloud URL configured, a failure therefore becomes a
                // 502 rather than a reply built from local data.
                if (TryProxyCloudGet(request, response, cloudPath))
                    return true;
                if (HasCloudApi())
                {
                    HttpResponseWriter.WriteError(response, 502, "No se pudieron leer mesas desde Telrevio Cloud");
                    return true;
                }

                HttpResponseWriter.WriteJson(response, 200, _floor.ListTablesJson(restaurantId));
                return true;
            }

            // The body and token are read before the method checks, so every branch below shares
            // them.
            var proxyPath = path + (request.Url.Query ?? string.Empty);
            var body = HttpResponseWriter.ReadBody(request);
            var bearerToken = HttpResponseWriter.GetBearerToken(request);

            try
            {
                if (method == "GET")
                {
                    var json = _auth.ProxyGet(proxyPath, bearerToken);
                    HttpResponseWriter.WriteJson(response, 200, json);
                    return true;
                }

                if (method == "POST")
                {
                    // After a table is created in the cloud, a table pull refreshes the local
                    // copy.
                    var json = _auth.ProxyPost(proxyPath, bearerToken, body);
                    if (_sync != null)
                        _sync.PullTablesNow();
                    HttpResponseWriter.WriteJson(response, 200, json);
                    return true;
                }

                if (method == "PATCH")
                {
                    var json = _auth.ProxyPatch(proxyPath, bearerToken, body);
                    // A positions update is written into the local store directly from the request
                    // body's "positions" list, instead of triggering a full table pull.
                    if (path.EndsWith("/positions", StringComparison.OrdinalIgnoreCase))
                    {
                        var parsed = JsonHelper.ParseObject(body);
                        _store.UpdateTablePositions(restaurantId, JsonHelper.GetList(parsed, "positions"));
                    }
                    else if (_sync != null)
                        _sync.PullTablesNow();
                    HttpResponseWriter.WriteJson(response, 200, json);
                    return true;
                }

                if (method == "DELETE")
                {
                    _auth.ProxyDelete(proxyPath, bearerToken);
                    if (_sync != null)
                        _sync.PullTablesNow();
                    HttpResponseWriter.WriteJson(response, 200, "{}");
                    return true;
                }

                HttpResponseWriter.WriteError(response, 405, "Método no permitido");
                return true;
            }
            catch (ApiException ex)
            {
                HttpResponseWriter.WriteError(response, ex.StatusCode > 0 ? ex.StatusCode : 502, ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Splits the path remainder on '/', dropping empty pieces. "sessions/s1/items" gives
        /// [sessions, s1, items], so the session id is s1 and the sub-route is items. Segments
        /// beyond the third are ignored, so "sessions/s1/items/x" routes like items.
        /// </summary>
        private bool RouteSession(HttpListenerRequest request, HttpListenerResponse response, string rest, string method, string restaurantId, Dictionary<string, object> body)
        {
            var sessionParts = rest.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (sessionParts.Length < 2 || !string.Equals(sessionParts[0], "sessions", StringComparison.OrdinalIgnoreCase))
                return false;

            var sessionId = sessionParts[1];
            var sub = sessionParts.Length > 2 ? sessionParts[2] : null;

            // Reads the session locally first. A local session with status CLOSED is answered as
            // 404. If the session is not found locally, the cloud is tried; with a cloud URL
            // configured a failure is a 502, and without one the local reply is returned as it is.
            if (string.IsNullOrEmpty(sub) && method == "GET")
            {
                var localJson = _floor.GetSessionJson(restaurantId, sessionId);
                var localEnvelope = JsonHelper.ParseObject(localJson);
                var localSession = JsonHelper.GetObject(localEnvelope, "session");
                if (localSession != null)
                {
                    if (string.Equals(JsonHelper.GetString(localSession, "status"), "CLOSED", StringComparison.OrdinalIgnoreCase))
                    {
                        HttpResponseWriter.WriteError(response, 404, "Cuenta no encontrada");
                        return true;
                    }
                    HttpResponseWriter.WriteJson(response, 200, localJson);
                    return true;
                }

                var cloudPath = "/api/restaurants/" + restaurantId + "/floor/sessions/" + sessionId;
                if (TryProxyCloudGet(request, response, cloudPath))
                    return true;
                if (HasCloudApi())
                {
                    HttpResponseWriter.WriteError(response, 502, "No se pudo leer la cuenta desde Telrevio Cloud");
                    return true;
                }

                HttpResponseWriter.WriteJson(response, 200, localJson);
                return true;
            }

            if (string.Equals(sub, "items", StringComparison.OrdinalIgnoreCase) && method == "POST")
            {
                HttpResponseWriter.WriteJson(response, 200, _floor.AddItems(restaurantId, sessionId, body));
                AfterLocalMutation();
                return true;
            }

            if (string.Equals(sub, "send-kitchen", StringComparison.OrdinalIgnoreCase) && method == "POST")
            {
                HttpResponseWriter.WriteJson(response, 200, _floor.SendKitchen(restaurantId, sessionId, body));
                AfterLocalMutation();
                return true;
            }

            if (string.Equals(sub, "close", StringComparison.OrdinalIgnoreCase) && method == "POST")
            {
                // The session is closed locally first. The cloud fiscal step can only add a
                // fiscalDocument to the local reply; when it cannot run or fails, the local JSON
                // is returned unchanged.
                var localJson = _floor.CloseSession(restaurantId, sessionId, body);
                localJson = TryMergeCloudFiscalClose(restaurantId, sessionId, body, localJson);
                HttpResponseWriter.WriteJson(response, 200, localJson);
                AfterLocalMutation();
                return true;
            }

            if (string.Equals(sub, "close-preview", StringComparison.OrdinalIgnoreCase) && method == "GET")
            {
                var query = request.Url.Query ?? string.Empty;
                // paymentMethod defaults to "cash". itemIds is a comma-separated list, so
                // "itemIds=a,b,,c" gives [a, b, c].
                var paymentMethod = ParseQueryValue(query, "paymentMethod") ?? "cash";
                var itemIds = ParseQueryItemIds(query);
                // The cloud preview is preferred. On any reason the cloud path declines, the local
                // preview is computed instead.
                if (TryCloudClosePreview(response, restaurantId, sessionId, paymentMethod, itemIds))
                    return true;
                HttpResponseWriter.WriteJson(response, 200, _floor.ClosePreview(restaurantId, sessionId, paymentMethod, itemIds));
                return true;
            }

            if (string.Equals(sub, "void", StringComparison.OrdinalIgnoreCase) && method == "POST")
            {
                HttpResponseWriter.WriteJson(response, 200, _floor.VoidSession(restaurantId, sessionId, body));
                AfterLocalMutation();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only checks that a cloud URL is configured, not that the cloud can be reached.
        /// </summary>
        private bool HasCloudApi()
        {
            return !string.IsNullOrEmpty(_config.CloudApiUrl);
        }

        /// <summary>
        /// Asks the sync worker to pull active sessions using the caller's token. It returns early
        /// when there is no worker, no restaurant id or no token.
        /// </summary>
        private void PullCloudSessions(HttpListenerRequest request, string restaurantId)
        {
            if (_sync == null || string.IsNullOrEmpty(restaurantId))
                return;
            try
            {
                var bearerToken = HttpResponseWriter.GetBearerToken(request);
                if (string.IsNullOrEmpty(bearerToken))
                    return;
                _sync.PullActiveSessionsNow(bearerToken);
            }
            catch
            {
                // mantener caché SQLite
            }
        }

        /// <summary>
        /// Writes a reply only on success. It returns false when there is no cloud URL, no bearer
        /// token, or any exception, and leaves the fallback choice to the caller.
        /// </summary>
        private bool TryProxyCloudGet(HttpListenerRequest request, HttpListenerResponse response, string pathWithQuery)
        {
            if (!HasCloudApi())
                return false;
            try
            {
                var bearerToken = HttpResponseWriter.GetBearerToken(request);
                if (string.IsNullOrEmpty(bearerToken))
                    return false;
                var json = _auth.ProxyGet(pathWithQuery, bearerToken);
                HttpResponseWriter.WriteJson(response, 200, json);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Requires a configured access token and a cloud id mapped for the local session. If
        /// either is missing, the health ping fails, or any exception occurs, it returns false
        /// without writing anything. The cloud preview is flattened into a JSON object, and a null
        /// payment method in the reply falls back to the requested one.
        /// </summary>
        private bool TryCloudClosePreview(
            HttpListenerResponse response,
            string restaurantId,
            string localSessionId,
            string paymentMethod,
            IList<string> itemIds)
        {
            if (string.IsNullOrEmpty(_config.AccessToken))
                return false;
            var cloudSessionId = _store.ResolveSyncId(localSessionId);
            if (string.IsNullOrEmpty(cloudSessionId))
                return false;
            try
            {
                var client = _auth.CreateAuthedClient();
                if (!client.PingHealth())
                    return false;
                var floor = new FloorApi(client, restaurantId);
                var preview = floor.PreviewClose(cloudSessionId, paymentMethod, itemIds);
                var dict = new Dictionary<string, object>
                {
                    { "subtotal", preview.Subtotal },
                    { "paymentMethodDiscount", preview.PaymentMethodDiscount },
                    { "discountPercent", preview.DiscountPercent },
                    { "total", preview.Total },
                    { "paymentMethod", preview.PaymentMethod ?? paymentMethod },
                    { "itemCount", preview.ItemCount },
                    { "pendingKitchenCount", preview.PendingKitchenCount },
                    { "partial", preview.Partial },
                    { "remainingItemCount", preview.RemainingItemCount },
                    { "remainingSubtotal", preview.RemainingSubtotal }
                };
                HttpResponseWriter.WriteJson(response, 200, JsonHelper.Serialize(dict));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs only for fiscal document types other than INTERNAL_TICKET, and only with an access
        /// token and a resolvable cloud session id. Otherwise the local close reply is returned
        /// untouched. Prerequisites for the session are pushed before the cloud close, and the
        /// local item ids are mapped to cloud ids. On success, the cloud fiscal document is added
        /// to the local reply and CompletePendingSessionOutbox is called for the session.
        /// </summary>
        private string TryMergeCloudFiscalClose(
            string restaurantId,
            string localSessionId,
            Dictionary<string, object> body,
            string localJson)
        {
            var fiscalType = JsonHelper.GetString(body, "fiscalDocumentType");
            if (string.IsNullOrEmpty(fiscalType) ||
                string.Equals(fiscalType, "INTERNAL_TICKET", StringComparison.OrdinalIgnoreCase))
                return localJson;

            var envelope = JsonHelper.ParseObject(localJson);
            if (string.IsNullOrEmpty(_config.AccessToken))
                return localJson;
            var cloudSessionId = _store.TryResolveCloudSessionId(localSessionId);
            if (string.IsNullOrEmpty(cloudSessionId))
                return localJson;

            try
            {
                if (_sync != null)
                    _sync.PushPrerequisitesForSession(localSessionId);
                var client = _auth.CreateAuthedClient();
                if (!client.PingHealth())
                    return localJson;
                var floor = new FloorApi(client, restaurantId);
                var closeRequest = BuildCloseRequestFromBody(body);
                if (closeRequest.ItemIds != null && closeRequest.ItemIds.Count > 0)
                {
                    var resolvedIds = CloudSessionItemMapper.ResolveCloudItemIds(
                        _store,
                        floor,
                        restaurantId,
                        localSessionId,
                        cloudSessionId,
                        closeRequest.ItemIds);
                    // Every requested item must resolve. If 3 ids were sent but only 2 mapped to
                    // cloud ids, the cloud close is skipped and the local reply is returned.
                    if (resolvedIds == null || resolvedIds.Count != closeRequest.ItemIds.Count)
                        return localJson;
                    closeRequest.ItemIds = resolvedIds;
                }

                var cloudResult = floor.CloseSessionForCloudSync(
                    cloudSessionId,
                    closeRequest,
                    JsonHelper.GetString(body, "clientMutationId"));
                if (cloudResult != null && cloudResult.FiscalDocument != null)
                    envelope["fiscalDocument"] = SerializeFiscalDocument(cloudResult.FiscalDocument);
                _store.CompletePendingSessionOutbox(localSessionId);
                return JsonHelper.Serialize(envelope);
            }
            catch (Exception syncEx)
            {
                // When the cloud reports that the session is not open,
                // CompletePendingSessionOutbox is called for the session as on success. Any other
                // failure only returns the local reply.
                if (IsSessionNotOpenCloudError(syncEx))
                    _store.CompletePendingSessionOutbox(localSessionId);
                return localJson;
            }
        }

        /// <summary>
        /// Case-insensitive search for the cloud's Spanish "session not open" message text. A null
        /// exception or an empty message gives false.
        /// </summary>
        private static bool IsSessionNotOpenCloudError(Exception ex)
        {
            var message = ex != null ? ex.Message : null;
            return !string.IsNullOrEmpty(message) &&
                   message.IndexOf("La cuenta no está abierta", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Maps the close body to the cloud request. The payment method defaults to "cash" and the
        /// fiscal type to "INTERNAL_TICKET"; customer fields stay null when absent.
        /// </summary>
        private static CloseSessionRequest BuildCloseRequestFromBody(Dictionary<string, object> body)
        {
            return new CloseSessionRequest
            {
                PaymentMethod = JsonHelper.GetString(body, "paymentMethod") ?? "cash",
                ItemIds = ParseBodyItemIds(body),
                FiscalDocumentType = JsonHelper.GetString(body, "fiscalDocumentType") ?? "INTERNAL_TICKET",
                CustomerName = JsonHelper.GetString(body, "customerName"),
                CustomerDocType = JsonHelper.GetString(body, "customerDocType"),
                CustomerDocNumber = JsonHelper.GetString(body, "customerDocNumber"),
                CustomerIvaCondition = JsonHelper.GetInt(body, "customerIvaCondition")
            };
        }

        /// <summary>
        /// Returns null rather than an empty list when no ids were sent, which the Count &gt; 0
        /// check in TryMergeCloudFiscalClose relies on. Each entry is converted with
        /// Convert.ToString, so a numeric 5 becomes "5".
        /// </summary>
        private static IList<string> ParseBodyItemIds(Dictionary<string, object> body)
        {
            var list = JsonHelper.GetList(body, "itemIds");
            if (list.Count == 0)
                return null;
            var result = new List<string>();
            foreach (var item in list)
                result.Add(Convert.ToString(item));
            return result;
        }

        /// <summary>
        /// Copies a fixed set of fiscal fields into a dictionary for the JSON reply. A null
        /// document gives null.
        /// </summary>
        private static Dictionary<string, object> SerializeFiscalDocument(FiscalDocumentSummary document)
        {
            if (document == null)
                return null;
            return new Dictionary<string, object>
            {
                { "id", document.Id },
                { "type", document.Type },
                { "status", document.Status },
                { "cae", document.Cae },
                { "puntoVenta", document.PuntoVenta },
                { "numero", document.Numero },
                { "total", document.Total }
            };
        }

        /// <summary>
        /// Finds "key=" by a case-insensitive substring search and reads up to the next '&amp;' or
        /// the end. For "?paymentMethod=card&amp;itemIds=a%2Cb", the key itemIds gives "a%2Cb",
        /// which is unescaped to "a,b". An absent key or an empty query gives null.
        /// </summary>
        private static string ParseQueryValue(string query, string key)
        {
            if (string.IsNullOrEmpty(query) || string.IsNullOrEmpty(key))
                return null;
            var needle = key + "=";
            var idx = query.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
                return null;
            var start = idx + needle.Length;
            var end = query.IndexOf('&', start);
            var raw = end >= 0 ? query.Substring(start, end - start) : query.Substring(start);
            return Uri.UnescapeDataString(raw);
        }

        /// <summary>
        /// Splits the itemIds value on commas and drops empty pieces. Null comes back when nothing
        /// is left, so the preview call sees null rather than an empty list.
        /// </summary>
        private static IList<string> ParseQueryItemIds(string query)
        {
            var raw = ParseQueryValue(query, "itemIds");
            if (string.IsNullOrEmpty(raw))
                return null;
            var parts = raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return null;
            return parts;
        }

        /// <summary>
        /// Pushes the outbox after a local write; without a sync worker it does nothing.
        /// </summary>
        private void AfterLocalMutation()
        {
            if (_sync != null)
                _sync.PushPendingNow();
        }
    }
}

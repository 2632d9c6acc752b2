using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using Telrevio.Salon.Core.Api;

namespace TaldeNex.Http
{
    /// <summary>Escritura de respuestas JSON/binarias y lectura del pedido para ApiRouter.</summary>
    public static class HttpResponseWriter
    {
        // The router reads a body more than once (RouteFloor, then the cloud proxies), and the
        // request stream can only be read once, so the text is kept per request.
        private static readonly ConditionalWeakTable<HttpListenerRequest, string> Bodies =
            new ConditionalWeakTable<HttpListenerRequest, string>();

        public static void WriteJson(HttpListenerResponse response, int status, string json)
        {
            Write(response, status, Encoding.UTF8.GetBytes(json ?? string.Empty), "application/json; charset=utf-8", null);
        }

        /// <summary>Mismo formato de error que la nube: {statusCode, message, error}.</summary>
        public static void WriteError(HttpListenerResponse response, int status, string message)
        {
            var payload = new Dictionary<string, object>
            {
                { "statusCode", status },
                { "message", message ?? string.Empty },
                { "error", ReasonPhrase(status) }
            };
            WriteJson(response, status, JsonHelper.Serialize(payload));
        }

        public static void WriteBytes(HttpListenerResponse response, int status, byte[] data, string contentType, string contentDisposition)
        {
            Write(response, status, data ?? new byte[0], contentType ?? "application/octet-stream", contentDisposition);
        }

        public static string GetBearerToken(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"];
            if (string.IsNullOrEmpty(header) || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return null;
            var token = header.Substring("Bearer ".Length).Trim();
            return token.Length == 0 ? null : token;
        }

        public static string ReadBody(HttpListenerRequest request)
        {
            return Bodies.GetValue(request, r =>
            {
                if (!r.HasEntityBody)
                    return string.Empty;
                using (var reader = new StreamReader(r.InputStream, Encoding.UTF8))
                    return reader.ReadToEnd();
            });
        }

        private static void Write(HttpListenerResponse response, int status, byte[] data, string contentType, string contentDisposition)
        {
            // A client that hung up, or a response already sent, must not turn into a second
            // error: the router calls this from its catch blocks too.
            try
            {
                response.StatusCode = status;
                response.ContentType = contentType;
                if (!string.IsNullOrEmpty(contentDisposition))
                    response.AddHeader("Content-Disposition", contentDisposition);
                response.ContentLength64 = data.Length;
                response.OutputStream.Write(data, 0, data.Length);
                response.Close();
            }
            catch
            {
            }
        }

        private static string ReasonPhrase(int status)
        {
            switch (status)
            {
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 409: return "Conflict";
                case 502: return "Bad Gateway";
                case 503: return "Service Unavailable";
                default: return status >= 500 ? "Internal Server Error" : "Error";
            }
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;

namespace Telrevio.Salon.Core.Api
{
    /// <summary>
    /// Error of a call made through TelrevioApiClient. StatusCode 0 means no HTTP response arrived
    /// (refused, DNS, timeout, TLS); otherwise it holds the HTTP status, the raw body and the
    /// server's message.
    /// </summary>
    public sealed class ApiException : Exception
    {
        public ApiException(int statusCode, string message, string responseBody, Exception innerException)
            : base(message, innerException)
        {
            StatusCode = statusCode;
            ResponseBody = responseBody;
        }

        public int StatusCode { get; }

        public string ResponseBody { get; }

        /// <summary>Texto para mostrar al usuario.</summary>
        public string ToUserMessage()
        {
            // Sin respuesta: el mensaje ya incluye el error de red original (p. ej. SSL/TLS).
            if (StatusCode == 0) return Message;
            var server = ServerMessage(ResponseBody);
            if (!string.IsNullOrEmpty(server)) return server;
            if (StatusCode == 401) return "Sesión expirada. Iniciá sesión nuevamente.";
            return "El servidor respondió con un error (" + StatusCode + "): " + Message;
        }

        internal static ApiException NoResponse(Exception inner)
        {
            return new ApiException(0, "No se pudo conectar con el servidor: " + inner.Message, null, inner);
        }

        /// <summary>Message of an HTTP error: the JSON message, else its error, else the reason phrase.</summary>
        internal static ApiException FromHttp(int statusCode, string reason, string body)
        {
            var message = ServerMessage(body);
            if (string.IsNullOrEmpty(message)) message = JsonHelper.GetString(JsonHelper.ParseObject(body), "error");
            if (string.IsNullOrEmpty(message)) message = string.IsNullOrEmpty(reason) ? "HTTP " + statusCode : reason;
            return new ApiException(statusCode, message, body, null);
        }

        /// <summary>The body's "message": a string, or an array of strings joined with "; ".</summary>
        private static string ServerMessage(string body)
        {
            object raw;
            if (!JsonHelper.ParseObject(body).TryGetValue("message", out raw) || raw == null) return null;
            if (raw is string s) return s;
            if (raw is IEnumerable parts)
            {
                var texts = new List<string>();
                foreach (var p in parts)
                    if (p != null) texts.Add(p.ToString());
                return string.Join("; ", texts);
            }

            return raw.ToString();
        }
    }
}

using System;
using System.Net;
using System.Threading;

namespace TaldeNex.Http
{
    /// <summary>HttpListener en http://+:{port}/ que entrega cada pedido a ApiRouter.</summary>
    public sealed class LocalHttpServer : IDisposable
    {
        private readonly int _port;
        private readonly ApiRouter _router;
        private HttpListener _listener;
        private Thread _acceptThread;

        public LocalHttpServer(int port, ApiRouter router)
        {
            _port = port;
            _router = router;
        }

        /// <summary>Lanza si el puerto no se puede tomar (reserva de URL o puerto en uso).</summary>
        public void Start()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://+:" + _port + "/");
            listener.Start();
            _listener = listener;
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "TaldeNex HTTP" };
            _acceptThread.Start();
        }

        private void AcceptLoop()
        {
            var listener = _listener;
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch
                {
                    // Stop/Close makes GetContext throw; that ends the loop.
                    break;
                }
                ThreadPool.QueueUserWorkItem(Handle, context);
            }
        }

        private void Handle(object state)
        {
            var context = (HttpListenerContext)state;
            try
            {
                _router.Handle(context);
            }
            catch
            {
            }
            finally
            {
                // The router writes and closes the response itself; this covers paths that did not.
                try { context.Response.Close(); } catch { }
            }
        }

        public void Dispose()
        {
            var listener = _listener;
            _listener = null;
            if (listener == null)
                return;
            try { listener.Close(); } catch { }
        }
    }
}

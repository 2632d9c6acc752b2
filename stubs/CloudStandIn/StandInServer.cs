// Stand-in for the Telrevio cloud backend (the real one can't be had here).
// HttpListener server (default http://127.0.0.1:4000/) answering the calls the desktop, Core and TaldeNex make,
// on in-memory state seeded from seed.json. Errors use the shape {statusCode, message, error}.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using D = System.Collections.Generic.Dictionary<string, object>;

namespace CloudStandIn;

/// <summary>The in-process server. Tests start it on a free port; Program.Main starts it on 4000.</summary>
public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();
    private readonly StandInData _data;
    private readonly object _lock = new object();
    // clientMutationId idempotency: "METHOD path|mutationId" -> the first successful reply.
    private readonly Dictionary<string, Reply> _mutations = new Dictionary<string, Reply>();

    public string Prefix { get; }

    private StandInServer(string prefix, StandInData data)
    {
        Prefix = prefix;
        _data = data;
    }

    /// <summary>Starts listening on <paramref name="prefix"/> (e.g. "http://127.0.0.1:4000/"). A null seed path
    /// means seed.json next to this assembly.</summary>
    public static StandInServer Start(string prefix, string seedPath)
    {
        if (!prefix.EndsWith("/")) prefix += "/";
        if (string.IsNullOrEmpty(seedPath))
            seedPath = Path.Combine(Path.GetDirectoryName(typeof(StandInServer).Assembly.Location), "seed.json");
        var server = new StandInServer(prefix, StandInData.Load(seedPath));
        server._listener.Prefixes.Add(prefix);
        server._listener.Start();
        new Thread(server.Loop) { IsBackground = true, Name = "CloudStandIn" }.Start();
        return server;
    }

    public void Stop()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
    }

    public void Dispose() => Stop();

    private void Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = _listener.GetContext(); } catch { return; }
            ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        Reply reply;
        try
        {
            var req = new Req(ctx.Request);
            var mutation = J.S(req.Body, "clientMutationId");
            var key = mutation == null ? null : req.Method + " " + req.Path + "|" + mutation;
            lock (_lock)
            {
                if (key == null || !_mutations.TryGetValue(key, out reply))
                {
                    var result = Route(req);
                    reply = result as Reply ?? new Reply(J.Write(result));
                    if (key != null) _mutations[key] = reply;
                }
            }
        }
        catch (ApiError e) { reply = Error(e.Status, e.Message); }
        catch (Exception e) { reply = Error(500, e.Message); }
        try
        {
            var res = ctx.Response;
            res.StatusCode = reply.Status;
            res.ContentType = reply.ContentType;
            if (reply.FileName != null) res.AddHeader("Content-Disposition", "attachment; filename=\"" + reply.FileName + "\"");
            res.ContentLength64 = reply.Data.Length;
            if (ctx.Request.HttpMethod != "HEAD") res.OutputStream.Write(reply.Data, 0, reply.Data.Length);
            res.Close();
        }
        catch (Exception) { } // the client went away; nothing to tell it
    }

    private static Reply Error(int status, string message)
    {
        var reason = status == 400 ? "Bad Request" : status == 401 ? "Unauthorized" : status == 403 ? "Forbidden"
            : status == 404 ? "Not Found" : status == 409 ? "Conflict" : "Internal Server Error";
        return new Reply(J.Write(new D { ["statusCode"] = status, ["message"] = message, ["error"] = reason })) { Status = status };
    }

    private object Route(Req q)
    {
        if (q.Is("GET", "api/health")) return new D { ["status"] = "ok", ["telrevioMode"] = "cloud" };
        if (q.Is("POST", "api/auth/login")) return _data.Login(J.S(q.Body, "email"), J.S(q.Body, "password"));
        if (q.Is("GET", "api/public/desktop/latest")) return _data.LatestRelease(q.BaseUrl);
        if ((q.Method == "GET" || q.Method == "HEAD") && q.Path.StartsWith("api/uploads/", StringComparison.Ordinal))
            return _data.Upload(q.Path.Substring("api/uploads/".Length));

        // Bearer routes: /api/auth/*, /api/tables/restaurant/{rid}/..., /api/restaurants/{rid}/...
        bool auth = q.Seg(1) == "auth", tables = q.Seg(1) == "tables" && q.Seg(2) == "restaurant";
        if (q.Seg(0) != "api" || !(auth || tables || q.Seg(1) == "restaurants")) throw new ApiError(404, "Ruta no encontrada");
        var user = _data.Authenticate(q.Bearer);
        if (q.Is("GET", "api/auth/restaurants")) return _data.AccessibleRestaurants(user);
        if (q.Is("POST", "api/auth/switch-restaurant")) return _data.Switch(user, J.S(q.Body, "restaurantId"));
        if (auth) throw new ApiError(404, "Ruta no encontrada");
        var r = _data.Restaurant(q.Seg(tables ? 3 : 2), user);
        q.Shift(tables ? 4 : 3);
        return tables ? RouteTables(q, r) : RouteRestaurant(q, r, user);
    }

    private object RouteTables(Req q, D r)
    {
        var b = q.Body;
        if (q.Is("GET", "")) return _data.Tables(r);
        if (q.Is("POST", "areas")) return _data.CreateArea(r, b);
        if (q.Is("PATCH", "areas/*")) return _data.UpdateArea(r, q.Arg, b);
        if (q.Is("DELETE", "areas/*")) return _data.DeleteArea(r, q.Arg);
        if (q.Is("POST", "areas/*/tables/bulk")) return _data.BulkCreate(r, q.Arg, b);
        if (q.Is("POST", "tables")) return _data.CreateTable(r, b);
        if (q.Is("PATCH", "positions")) return _data.UpdatePositions(r, b);
        if (q.Is("PATCH", "tables/*/status")) return _data.SetTableStatus(r, q.Arg, J.S(b, "status"));
        if (q.Is("PATCH", "tables/*")) return _data.UpdateTable(r, q.Arg, b);
        if (q.Is("DELETE", "tables/*")) return _data.DeleteTable(r, q.Arg);
        throw new ApiError(404, "Ruta no encontrada");
    }

    private object RouteRestaurant(Req q, D r, D user)
    {
        var b = q.Body;
        if (q.Is("GET", "")) return _data.Profile(r);
        if (q.Is("GET", "menu")) return new D { ["categories"] = r["menu"] };
        if (q.Is("GET", "dishes/*/modifiers")) return _data.Modifiers(r, q.Arg);
        if (q.Is("GET", "users")) return _data.Users(r);
        if (q.Is("GET", "orders")) return _data.Orders(r, q.Query["limit"]);
        if (q.Is("PATCH", "orders/*/status")) return _data.SetOrderStatus(r, q.Arg, J.S(b, "status"));
        if (q.Is("PATCH", "orders/*/payment")) return _data.MarkOrderPaid(r, q.Arg, J.S(b, "paymentMethod"));
        if (q.Is("POST", "orders/*/salon-dispatch")) return _data.Dispatch(r, q.Arg, J.S(b, "driverId"), J.S(b, "paymentMethod"), true);
        if (q.Is("POST", "delivery/orders/*/assign")) return _data.Dispatch(r, q.Arg, J.S(b, "driverId"), null, false);
        if (q.Is("GET", "delivery/drivers")) return _data.Drivers(r, q.Query["isActive"] == "true");
        if (q.Is("POST", "delivery/drivers")) return _data.CreateDriver(r, b);
        if (q.Is("POST", "delivery/quote")) return _data.Quote(r, J.S(b, "address"), J.S(b, "zoneId"));

        if (q.Seg(0) != "floor") throw new ApiError(404, "Ruta no encontrada");
        q.Shift(1);
        if (q.Is("GET", "sessions")) return _data.OpenSessions(r);
        if (q.Is("POST", "sessions")) return _data.OpenSession(r, b);
        if (q.Is("GET", "sessions/*")) return new D { ["session"] = _data.SessionOut(r, _data.Session(r, q.Arg, false)) };
        if (q.Is("POST", "sessions/*/items")) return _data.AddItems(r, q.Arg, b);
        if (q.Is("POST", "sessions/*/send-kitchen")) return _data.SendKitchen(r, q.Arg, b);
        if (q.Is("GET", "sessions/*/close-preview"))
            return _data.ClosePreview(r, q.Arg, q.Query["paymentMethod"], (q.Query["itemIds"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        if (q.Is("POST", "sessions/*/close")) return _data.Close(r, q.Arg, b);
        if (q.Is("POST", "sessions/*/void")) return _data.Void(r, q.Arg, b);
        if (q.Is("GET", "cash-register/current")) return new D { ["session"] = _data.CashOut(_data.OpenRegister(r)) };
        if (q.Is("POST", "cash-register/open")) return _data.OpenCash(r, b, J.S(user, "name"));
        if (q.Is("POST", "cash-register/close")) return _data.CloseCash(r, b);
        if (q.Is("GET", "terminals")) return new D { ["terminals"] = r["terminals"] };
        if (q.Is("POST", "terminals")) return _data.CreateTerminal(r, J.S(b, "name"));
        if (q.Is("POST", "terminals/*/ping")) return _data.PingTerminal(r, q.Arg);
        if (q.Is("POST", "salon-staff/quick")) return _data.QuickWaiter(r, J.S(b, "name"), J.S(b, "phone"));
        if (q.Is("POST", "salon-delivery-orders")) return _data.CreateSalonDelivery(r, b);
        if (q.Is("PATCH", "salon-delivery-orders/*")) return _data.UpdateSalonDelivery(r, q.Arg, b);
        if (q.Is("POST", "salon-delivery-orders/*/items")) return _data.AddSalonDeliveryItems(r, q.Arg, b);
        if (q.Is("POST", "salon-delivery-orders/*/cancel")) return _data.SetOrderStatus(r, q.Arg, "CANCELLED");
        if (q.Is("GET", "fiscal/padron/*")) return _data.Padron(q.Arg);
        if (q.Is("GET", "fiscal/documents/*/pdf")) return _data.DocumentPdf(r, q.Arg);
        throw new ApiError(404, "Ruta no encontrada");
    }

    /// <summary>One request: method, path segments (a prefix can be shifted off), the '*' capture, query and body.</summary>
    private sealed class Req
    {
        private readonly string[] _segs;
        private int _from;
        public readonly string Method, Path, Bearer, BaseUrl;
        public readonly NameValueCollection Query;
        public readonly D Body;
        public string Arg { get; private set; }

        public Req(HttpListenerRequest r)
        {
            Method = r.HttpMethod;
            Path = r.Url.AbsolutePath.Trim('/');
            _segs = Array.ConvertAll(Path.Split('/'), Uri.UnescapeDataString);
            Query = r.QueryString;
            using (var reader = new StreamReader(r.InputStream, Encoding.UTF8)) Body = J.Parse(reader.ReadToEnd());
            BaseUrl = r.Url.GetLeftPart(UriPartial.Authority);
            var auth = r.Headers["Authorization"] ?? "";
            Bearer = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : null;
        }

        public string Seg(int i) => _from + i < _segs.Length ? _segs[_from + i] : null;
        public void Shift(int n) => _from += n;

        public bool Is(string method, string pattern)
        {
            var p = pattern.Length == 0 ? new string[0] : pattern.Split('/');
            if (method != Method || p.Length != _segs.Length - _from) return false;
            string arg = null;
            for (var i = 0; i < p.Length; i++)
            {
                if (p[i] == "*") arg = Seg(i);
                else if (p[i] != Seg(i)) return false;
            }
            Arg = arg;
            return true;
        }
    }
}

/// <summary>An HTTP error with its Spanish message.</summary>
internal sealed class ApiError : Exception
{
    public readonly int Status;
    public ApiError(int status, string message) : base(message) { Status = status; }
}

/// <summary>What is sent back: JSON by default, or a file (PDF, PNG).</summary>
internal sealed class Reply
{
    public int Status = 200;
    public byte[] Data;
    public string ContentType = "application/json; charset=utf-8", FileName;
    public Reply() { }
    public Reply(string json) { Data = Encoding.UTF8.GetBytes(json); }
}

// Stand-in for the Telrevio cloud backend (the real one can't be had here): the in-memory state and what each
// call does to it. Every method runs under the server's lock. Messages are the Spanish texts the callers match on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using D = System.Collections.Generic.Dictionary<string, object>;

namespace CloudStandIn;

internal sealed class StandInData
{
    private static readonly string[] DocTypes = { "INTERNAL_TICKET", "FACTURA_A", "FACTURA_B", "FACTURA_C" };
    private static readonly string[] OrderStatuses = { "PENDING", "PAID", "CONFIRMED", "PREPARING", "READY", "ON_THE_WAY", "DELIVERED", "CANCELLED" };
    private static readonly string[] TableStatuses = { "AVAILABLE", "OCCUPIED", "RESERVED", "CLEANING" };

    private readonly List<object> _users, _restaurants, _taxpayers;
    private readonly D _release;
    private readonly Dictionary<string, string> _uploads = new Dictionary<string, string>(); // file -> label drawn on it
    private readonly Random _random = new Random();

    public static StandInData Load(string seedPath) => new StandInData(J.Parse(File.ReadAllText(seedPath, Encoding.UTF8)));

    private StandInData(D seed)
    {
        _users = J.L(seed, "users");
        _taxpayers = J.L(seed, "taxpayers");
        _release = J.O(seed, "release");
        _restaurants = J.L(seed, "restaurants");
        foreach (D r in _restaurants)
        {
            foreach (var a in Rows(r, "areas")) foreach (var t in Rows(a, "tables")) t["areaId"] = a["id"];
            foreach (var d in Rows(r, "menu").SelectMany(c => Rows(c, "dishes"))) AddUpload(J.S(d, "image"), J.S(d, "name"));
            AddUpload(J.S(r, "logoUrl"), J.S(r, "name"));
            var seedOrders = J.L(r, "orders");
            var seedSessions = J.L(r, "sessions");
            foreach (var key in new[] { "terminals", "drivers", "deliveryZones", "modifierGroups" }) r[key] = J.L(r, key);
            // A seeded driver with no isAvailable is free when active, as a created one is.
            foreach (var d in Rows(r, "drivers").Where(d => !d.ContainsKey("isAvailable"))) d["isAvailable"] = J.B(d, "isActive") != false;
            foreach (var key in new[] { "orders", "sessions", "cashRegisters", "documents" }) r[key] = new List<object>();
            r["seq"] = new Dictionary<string, int>();
            // Seeded orders and sessions go through the same code as the live calls.
            foreach (D o in seedOrders)
            {
                var order = NewOrder(r, o);
                AddOrderItems(r, order, J.L(o, "items"));
                order["createdAt"] = Iso(DateTime.UtcNow.AddMinutes(-(J.I(o, "minutesAgo") ?? 0)));
            }
            foreach (D s in seedSessions) AddItems(r, Id((D)OpenSession(r, s)["session"]), s);
        }
    }

    private void AddUpload(string url, string label)
    {
        if (url != null && url.StartsWith("/api/uploads/", StringComparison.Ordinal)) _uploads[url.Substring(13)] = label;
    }

    // ---- auth, restaurants, users, public ----

    public D Login(string email, string password)
    {
        var u = Find(_users, x => !string.IsNullOrEmpty(email) && string.Equals(J.S(x, "email"), email.Trim(), StringComparison.OrdinalIgnoreCase));
        if (u == null || string.IsNullOrEmpty(password) || J.S(u, "password") != password || J.B(u, "isActive") == false)
            throw new ApiError(401, "Email o contraseña incorrectos");
        var rids = J.L(u, "restaurants");
        return LoginBody(u, rids.Count == 1 ? (string)rids[0] : null);
    }

    public D Switch(D user, string restaurantId) => LoginBody(user, Required(restaurantId, "Restaurante requerido"));

    /// <summary>With no restaurant (a user of several) restaurantId is "" and restaurant null: the desktop lists and switches.</summary>
    private D LoginBody(D u, string rid)
    {
        var r = rid == null ? null : Restaurant(rid, u);
        return new D
        {
            ["accessToken"] = "standin." + Convert.ToBase64String(Encoding.UTF8.GetBytes(Id(u) + "|" + rid)),
            ["user"] = Pick(u, "id", "name", "email", "roleName"),
            ["restaurantId"] = r == null ? "" : r["id"],
            ["restaurantSlug"] = r == null ? "" : r["slug"],
            ["restaurant"] = r == null ? null : Pick(r, "id", "slug", "name")
        };
    }

    /// <summary>Tokens are "standin." + base64("userId|restaurantId"), so they outlive a restart of the stand-in.</summary>
    public D Authenticate(string token)
    {
        string userId = null;
        if (token != null && token.StartsWith("standin.", StringComparison.Ordinal))
            try { userId = Encoding.UTF8.GetString(Convert.FromBase64String(token.Substring(8))).Split('|')[0]; } catch (FormatException) { }
        var u = Find(_users, x => userId != null && Id(x) == userId);
        return u != null && J.B(u, "isActive") != false ? u : throw new ApiError(401, "No autorizado");
    }

    public D AccessibleRestaurants(D user) =>
        new D { ["restaurants"] = J.L(user, "restaurants").Select(id => Pick(Restaurant((string)id, user), "id", "name", "slug")).ToList() };

    public D Restaurant(string rid, D user)
    {
        var r = Find(_restaurants, x => Id(x) == rid) ?? throw new ApiError(404, "Restaurante no encontrado");
        if (!J.L(user, "restaurants").Contains(rid)) throw new ApiError(403, "No tenés acceso a este restaurante");
        return r;
    }

    public D Profile(D r) => new D { ["restaurant"] = Pick(r, "id", "name", "slug", "logoUrl", "businessRules") };

    public D LatestRelease(string baseUrl) => new D
    {
        ["version"] = J.S(_release, "version"),
        ["installerUrl"] = baseUrl + "/api/uploads/" + J.S(_release, "installer"),
        ["changelog"] = J.L(_release, "changelog")
    };

    public Reply Upload(string file) => _uploads.TryGetValue(file, out var label)
        ? new Reply { Data = StandInFiles.Png(label), ContentType = "image/png" }
        : throw new ApiError(404, "Archivo no encontrado");

    public D Users(D r) => new D
    {
        ["users"] = _users.Cast<D>().Where(u => J.L(u, "restaurants").Contains(r["id"])).Select(u =>
        {
            var o = Pick(u, "id", "name", "email", "isActive", "roleName");
            o["role"] = new D { ["name"] = u["roleName"] };
            return o;
        }).ToList()
    };

    public D QuickWaiter(D r, string name, string phone)
    {
        var u = new D
        {
            ["id"] = NewId("usr"), ["name"] = Required(name, "El nombre es obligatorio"), ["phone"] = phone, ["roleName"] = "waiter",
            ["isActive"] = true, ["restaurants"] = new List<object> { r["id"] }
        };
        _users.Add(u);
        return Pick(u, "id", "name", "roleName");
    }

    // ---- tables and zones ----

    public D Tables(D r) => new D { ["areas"] = r["areas"] };

    private IEnumerable<D> AllTables(D r) => Rows(r, "areas").SelectMany(a => Rows(a, "tables"));
    private D FindTable(D r, string id) => AllTables(r).FirstOrDefault(t => Id(t) == id);
    private D Table(D r, string id) => FindTable(r, id) ?? throw new ApiError(404, "Mesa no encontrada");
    private D Area(D r, string id) => Find(J.L(r, "areas"), a => Id(a) == id) ?? throw new ApiError(404, "Zona no encontrada");
    private bool HasOpenSession(D r, string tableId) => Rows(r, "sessions").Any(s => J.S(s, "tableId") == tableId && J.S(s, "status") == "OPEN");

    public D CreateArea(D r, D b)
    {
        var a = new D { ["id"] = NewId("area"), ["name"] = Required(J.S(b, "name"), "El nombre de la zona es obligatorio"), ["tables"] = new List<object>() };
        J.L(r, "areas").Add(a);
        return new D { ["area"] = a };
    }

    public D UpdateArea(D r, string id, D b)
    {
        var a = Area(r, id);
        a["name"] = Required(J.S(b, "name"), "El nombre de la zona es obligatorio");
        return new D { ["area"] = a };
    }

    /// <summary>Deletes the zone with its tables, unless one of them has an open account.</summary>
    public D DeleteArea(D r, string id)
    {
        var a = Area(r, id);
        if (Rows(a, "tables").Any(t => HasOpenSession(r, Id(t)))) throw new ApiError(400, "La zona tiene mesas con cuenta abierta");
        J.L(r, "areas").Remove(a);
        return new D { ["ok"] = true };
    }

    public D CreateTable(D r, D b) => new D { ["table"] = AddTable(r, Area(r, J.S(b, "areaId")), J.S(b, "number"), J.I(b, "capacity")) };

    private D AddTable(D r, D area, string number, int? capacity)
    {
        number = Required(number, "El número de mesa es obligatorio");
        if (AllTables(r).Any(t => J.S(t, "number") == number)) throw new ApiError(409, "Ya existe una mesa con ese número");
        var t = new D
        {
            ["id"] = NewId("tbl"), ["number"] = number, ["capacity"] = capacity ?? 4, ["status"] = "AVAILABLE",
            ["position"] = new D { ["x"] = 0, ["y"] = 0 }, ["areaId"] = area["id"]
        };
        J.L(area, "tables").Add(t);
        return t;
    }

    /// <summary>Numbers that already exist are skipped and reported.</summary>
    public D BulkCreate(D r, string areaId, D b)
    {
        var area = Area(r, areaId);
        var created = 0;
        var skipped = new List<object>();
        foreach (D spec in J.L(b, "tables"))
        {
            var number = (J.S(spec, "number") ?? "").Trim();
            if (number.Length == 0 || AllTables(r).Any(t => J.S(t, "number") == number)) skipped.Add(number);
            else { AddTable(r, area, number, J.I(spec, "capacity")); created++; }
        }
        return new D { ["created"] = created, ["skipped"] = skipped.Count, ["skippedNumbers"] = skipped };
    }

    public D UpdateTable(D r, string id, D b)
    {
        var t = Table(r, id);
        var number = Required(J.S(b, "number"), "El número de mesa es obligatorio");
        if (number != J.S(t, "number") && AllTables(r).Any(x => J.S(x, "number") == number)) throw new ApiError(409, "Ya existe una mesa con ese número");
        t["number"] = number;
        t["capacity"] = J.I(b, "capacity") ?? J.I(t, "capacity");
        return new D { ["table"] = t };
    }

    public D UpdatePositions(D r, D b)
    {
        var list = Rows(b, "positions").ToList();
        foreach (var p in list) Table(r, J.S(p, "tableId"))["position"] = Pick(J.O(p, "position"), "x", "y");
        return new D { ["ok"] = true, ["updated"] = list.Count };
    }

    public D SetTableStatus(D r, string id, string status)
    {
        var t = Table(r, id);
        if (!TableStatuses.Contains(status)) throw new ApiError(400, "Estado de mesa inválido");
        t["status"] = status;
        return new D { ["table"] = t };
    }

    public D DeleteTable(D r, string id)
    {
        var t = Table(r, id);
        if (HasOpenSession(r, id)) throw new ApiError(400, "La mesa tiene una cuenta abierta");
        J.L(Area(r, J.S(t, "areaId")), "tables").Remove(t);
        return new D { ["ok"] = true };
    }

    // ---- menu ----

    private D Dish(D r, string id) =>
        Rows(r, "menu").SelectMany(c => Rows(c, "dishes")).FirstOrDefault(d => Id(d) == id) ?? throw new ApiError(404, "Plato no encontrado");

    private static decimal Price(D dish) => J.V(dish, "salonPrice") != null ? J.M(dish, "salonPrice") : J.M(dish, "price");

    private IEnumerable<D> DishGroups(D r, string dishId) => Rows(r, "modifierGroups").Where(g => J.L(g, "dishIds").Contains(dishId));

    public D Modifiers(D r, string dishId) => new D { ["groups"] = DishGroups(r, Id(Dish(r, dishId))).ToList() };

    // ---- floor sessions ----

    public D Session(D r, string id, bool mustBeOpen)
    {
        var s = Find(J.L(r, "sessions"), x => Id(x) == id) ?? throw new ApiError(404, "Cuenta no encontrada");
        if (mustBeOpen && J.S(s, "status") != "OPEN") throw new ApiError(400, "La cuenta no está abierta");
        return s;
    }

    /// <summary>Open sessions total their unpaid items; closed ones total the orders that paid them.</summary>
    public D SessionOut(D r, D s)
    {
        var o = new D(s);
        var t = FindTable(r, J.S(s, "tableId"));
        o["table"] = t == null ? null : Pick(t, "id", "number");
        var open = J.S(s, "status") == "OPEN";
        var paid = Rows(r, "orders").Where(x => !open && J.S(x, "tableSessionId") == Id(s) && J.S(x, "orderSource") == "FLOOR_FINAL").ToList();
        o["subtotal"] = open ? Unpaid(s).Sum(i => J.M(i, "subtotal")) : paid.Sum(x => J.M(x, "subtotal"));
        o["discount"] = paid.Sum(x => J.M(x, "discount"));
        o["total"] = J.M(o, "subtotal") - J.M(o, "discount");
        return o;
    }

    public D OpenSessions(D r) =>
        new D { ["sessions"] = Rows(r, "sessions").Where(s => J.S(s, "status") == "OPEN").Select(s => SessionOut(r, s)).ToList() };

    public D OpenSession(D r, D b)
    {
        var t = Table(r, J.S(b, "tableId"));
        if (HasOpenSession(r, Id(t))) throw new ApiError(400, "La mesa ya tiene una cuenta abierta");
        var s = new D
        {
            ["id"] = NewId("ses"), ["tableId"] = t["id"], ["status"] = "OPEN", ["guestCount"] = J.I(b, "guestCount") ?? 2,
            ["waiterName"] = J.S(b, "waiterName") ?? "", ["sessionNumber"] = Next(r, "session").ToString(), ["comandaRound"] = 0,
            ["openedAt"] = Now(), ["closedAt"] = null, ["items"] = new List<object>()
        };
        J.L(r, "sessions").Add(s);
        t["status"] = "OCCUPIED";
        return new D { ["session"] = SessionOut(r, s) };
    }

    /// <summary>Unit price = salon price (or price) + the modifiers' adjustments; lines with sendToKitchen go out as one round.</summary>
    public D AddItems(D r, string sessionId, D b)
    {
        var s = Session(r, sessionId, true);
        var added = new List<D>();
        var kitchen = new List<D>();
        foreach (var line in Rows(b, "items"))
        {
            var dish = Dish(r, J.S(line, "dishId"));
            if (J.B(dish, "isAvailableInSalon") == false) throw new ApiError(400, "El plato no está disponible en salón");
            var unit = Price(dish);
            var mods = new List<object>();
            foreach (var m in Rows(line, "modifiers"))
            {
                var opt = DishGroups(r, Id(dish)).SelectMany(g => Rows(g, "options"))
                    .FirstOrDefault(x => Id(x) == J.S(m, "modifierId") && J.B(x, "isAvailable") != false)
                    ?? throw new ApiError(400, "Modificador no válido para el plato");
                unit += J.M(opt, "priceAdjustment");
                mods.Add(new D { ["modifierId"] = opt["id"], ["name"] = opt["name"], ["priceAdjustment"] = opt["priceAdjustment"] });
            }
            var qty = J.I(line, "quantity") ?? 1;
            var item = new D
            {
                ["id"] = NewId("itm"), ["dishId"] = dish["id"], ["name"] = dish["name"], ["quantity"] = qty, ["unitPrice"] = unit,
                ["subtotal"] = unit * qty, ["kitchenStatus"] = "PENDING", ["notes"] = J.S(line, "notes"), ["paidInOrderId"] = null, ["modifiers"] = mods
            };
            added.Add(item);
            if (J.B(line, "sendToKitchen") == true) kitchen.Add(item);
        }
        if (added.Count == 0) throw new ApiError(400, "No hay ítems para agregar");
        J.L(s, "items").AddRange(added);
        if (kitchen.Count > 0) ToKitchen(r, s, kitchen);
        return new D { ["session"] = SessionOut(r, s) };
    }

    public D SendKitchen(D r, string sessionId, D b)
    {
        var s = Session(r, sessionId, true);
        var filter = J.L(b, "itemIds");
        var pending = Unpaid(s).Where(i => J.S(i, "kitchenStatus") == "PENDING" && (filter.Count == 0 || filter.Contains(Id(i)))).ToList();
        if (pending.Count == 0) throw new ApiError(400, "No hay ítems pendientes para enviar a cocina");
        var order = ToKitchen(r, s, pending);
        return new D { ["session"] = SessionOut(r, s), ["comandaOrderId"] = order["id"], ["orderNumber"] = J.S(order, "orderNumber") };
    }

    /// <summary>A kitchen round: the items go SENT, the session's round number goes up and a comanda order is made.</summary>
    private D ToKitchen(D r, D s, List<D> items)
    {
        items.ForEach(i => i["kitchenStatus"] = "SENT");
        s["comandaRound"] = (J.I(s, "comandaRound") ?? 0) + 1;
        var order = SessionOrder(r, s, "FLOOR_COMANDA", "PREPARING", items, null);
        order["comandaRound"] = s["comandaRound"];
        return order;
    }

    private D SessionOrder(D r, D s, string source, string status, List<D> items, string paymentMethod)
    {
        var order = NewOrder(r, new D
        {
            ["type"] = "DINE_IN", ["orderSource"] = source, ["status"] = status, ["paymentStatus"] = paymentMethod == null ? "PENDING" : "PAID",
            ["paymentMethod"] = paymentMethod, ["tableId"] = s["tableId"], ["tableNumber"] = J.S(FindTable(r, J.S(s, "tableId")), "number"),
            ["tableSessionId"] = s["id"]
        });
        J.L(order, "items").AddRange(items.Select(i => Pick(i, "id", "dishId", "name", "quantity", "unitPrice", "notes")));
        Recalc(order);
        return order;
    }

    private static List<D> Unpaid(D s) =>
        Rows(s, "items").Where(i => J.V(i, "paidInOrderId") == null && J.S(i, "kitchenStatus") != "CANCELLED").ToList();

    /// <summary>The unpaid items to charge: all of them, or the ones named (each must be unpaid).</summary>
    private static List<D> Select(D s, IList<string> itemIds)
    {
        var unpaid = Unpaid(s);
        if (itemIds.Count == 0) return unpaid;
        if (itemIds.Any(id => !unpaid.Any(i => Id(i) == id))) throw new ApiError(400, "Hay ítems inválidos o ya cobrados");
        return unpaid.Where(i => itemIds.Contains(Id(i))).ToList();
    }

    private static decimal DiscountPercent(D r, string method) => J.M(J.O(J.O(r, "businessRules"), "paymentMethodDiscounts"), method);
    private static decimal Discount(decimal subtotal, decimal percent) => Math.Round(subtotal * percent / 100m, 2, MidpointRounding.AwayFromZero);

    public D ClosePreview(D r, string sessionId, string paymentMethod, IList<string> itemIds)
    {
        var s = Session(r, sessionId, true);
        var selected = Select(s, itemIds);
        var remaining = Unpaid(s).Except(selected).ToList();
        var method = Pm(paymentMethod);
        var subtotal = selected.Sum(i => J.M(i, "subtotal"));
        var percent = DiscountPercent(r, method);
        var discount = Discount(subtotal, percent);
        return new D
        {
            ["subtotal"] = subtotal, ["paymentMethodDiscount"] = discount, ["discountPercent"] = percent, ["total"] = subtotal - discount,
            ["paymentMethod"] = method, ["itemCount"] = selected.Count, ["pendingKitchenCount"] = selected.Count(i => J.S(i, "kitchenStatus") == "PENDING"),
            ["partial"] = itemIds.Count > 0 && remaining.Count > 0, ["remainingItemCount"] = remaining.Count,
            ["remainingSubtotal"] = remaining.Sum(i => J.M(i, "subtotal"))
        };
    }

    /// <summary>Charges the named items (or all unpaid ones) in a paid FLOOR_FINAL order, issues the document, and
    /// closes the session and frees the table when nothing unpaid is left.</summary>
    public D Close(D r, string sessionId, D b)
    {
        var s = Session(r, sessionId, true);
        var method = Pm(J.S(b, "paymentMethod"));
        var type = J.S(b, "fiscalDocumentType") ?? "INTERNAL_TICKET";
        if (!DocTypes.Contains(type)) throw new ApiError(400, "Tipo de comprobante inválido");
        if (type != "INTERNAL_TICKET" && J.B(Fiscal(r), "enabled") != true) throw new ApiError(400, "La facturación electrónica no está habilitada");
        if (type == "FACTURA_A" && string.IsNullOrWhiteSpace(J.S(b, "customerDocNumber"))) throw new ApiError(400, "Factura A requiere CUIT del cliente");
        var selected = Select(s, J.L(b, "itemIds").Select(x => Convert.ToString(x)).ToList());
        var order = SessionOrder(r, s, "FLOOR_FINAL", "DELIVERED", selected, method);
        order["discount"] = Discount(J.M(order, "subtotal"), DiscountPercent(r, method));
        Recalc(order);
        selected.ForEach(i => i["paidInOrderId"] = order["id"]);
        var register = OpenRegister(r);
        if (method == "cash" && register != null) register["cashSales"] = J.M(register, "cashSales") + J.M(order, "total");
        var doc = IssueDocument(r, type, order, b);
        var remaining = Unpaid(s).Count;
        if (remaining == 0)
        {
            s["status"] = "CLOSED";
            s["closedAt"] = Now();
            if (FindTable(r, J.S(s, "tableId")) is D t) t["status"] = "AVAILABLE";
        }
        var result = Pick(order, "subtotal", "total");
        result["ok"] = true;
        result["partial"] = remaining > 0;
        result["orderId"] = order["id"];
        result["paymentMethodDiscount"] = order["discount"];
        result["fiscalDocument"] = Pick(doc, "id", "type", "status", "cae", "puntoVenta", "numero", "total");
        return result;
    }

    public D Void(D r, string sessionId, D b)
    {
        var s = Session(r, sessionId, true);
        s["status"] = "CANCELLED";
        s["closedAt"] = Now();
        s["voidReason"] = J.S(b, "reason");
        if (FindTable(r, J.S(s, "tableId")) is D t) t["status"] = J.B(b, "markTableCleaning") == false ? "AVAILABLE" : "CLEANING";
        return new D { ["ok"] = true, ["session"] = SessionOut(r, s) };
    }

    // ---- fiscal ----

    private static D Fiscal(D r) => J.O(J.O(r, "businessRules"), "fiscal");

    /// <summary>Fiscal types get a CAE and their own running number per type; internal tickets are numbered too.</summary>
    private D IssueDocument(D r, string type, D order, D b)
    {
        var fiscal = type != "INTERNAL_TICKET";
        var doc = Pick(b, "customerName", "customerDocType", "customerDocNumber", "customerIvaCondition");
        if (string.IsNullOrWhiteSpace(J.S(doc, "customerName"))) doc["customerName"] = J.S(Taxpayer(J.S(b, "customerDocNumber")), "razonSocial");
        foreach (var key in new[] { "subtotal", "discount", "total", "paymentMethod", "items" }) doc[key] = order[key];
        doc["id"] = NewId("doc");
        doc["type"] = type;
        doc["status"] = fiscal ? "AUTHORIZED" : "ISSUED";
        doc["cae"] = fiscal ? _random.Next(10000000, 99999999).ToString() + _random.Next(100000, 999999) : null;
        doc["caeVencimiento"] = fiscal ? DateTime.Today.AddDays(10).ToString("yyyy-MM-dd") : null;
        doc["puntoVenta"] = J.I(Fiscal(r), "puntoVenta") ?? 1;
        doc["numero"] = Next(r, "doc:" + type);
        doc["issuedAt"] = Now();
        J.L(r, "documents").Add(doc);
        return doc;
    }

    public Reply DocumentPdf(D r, string id)
    {
        var doc = Find(J.L(r, "documents"), d => Id(d) == id) ?? throw new ApiError(404, "Comprobante no encontrado");
        return new Reply
        {
            Data = StandInFiles.Pdf(r, doc), ContentType = "application/pdf",
            FileName = J.S(doc, "type") + "-" + J.I(doc, "puntoVenta")?.ToString("D4") + "-" + J.I(doc, "numero")?.ToString("D8") + ".pdf"
        };
    }

    private D Taxpayer(string cuit)
    {
        var digits = new string((cuit ?? "").Where(char.IsDigit).ToArray());
        return Find(_taxpayers, t => J.S(t, "cuit") == digits);
    }

    public D Padron(string cuit)
    {
        var valid = cuit.Length == 11 && cuit.All(char.IsDigit);
        var tp = valid ? Taxpayer(cuit) : null;
        return new D
        {
            ["ok"] = valid && tp != null, ["cuit"] = cuit, ["razonSocial"] = J.S(tp, "razonSocial"), ["condicionIvaId"] = J.I(tp, "condicionIvaId"),
            ["message"] = !valid ? "CUIT inválido" : tp == null ? "CUIT no encontrado en el padrón" : null
        };
    }

    // ---- cash register and terminals ----

    public D OpenRegister(D r) => Find(J.L(r, "cashRegisters"), c => J.S(c, "status") == "OPEN");

    /// <summary>Expected cash = opening float + the cash closes (after discount) since it opened.</summary>
    public D CashOut(D register)
    {
        if (register == null) return null;
        var o = new D(register);
        o.Remove("cashSales");
        o["expectedCash"] = (int)Math.Round(J.M(register, "openingFloat") + J.M(register, "cashSales"), MidpointRounding.AwayFromZero);
        return o;
    }

    public D OpenCash(D r, D b, string openedBy)
    {
        if (OpenRegister(r) != null) throw new ApiError(400, "Ya hay una caja parcial abierta");
        var terminalId = J.S(b, "terminalId");
        var register = new D
        {
            ["id"] = NewId("caja"), ["status"] = "OPEN", ["openedByName"] = openedBy, ["openingFloat"] = J.I(b, "openingFloat") ?? 0, ["cashSales"] = 0m,
            ["countedCash"] = null, ["difference"] = null, ["openedAt"] = Now(), ["closedAt"] = null, ["notes"] = J.S(b, "notes"),
            ["terminal"] = string.IsNullOrEmpty(terminalId) ? null : Pick(Terminal(r, terminalId), "id", "name")
        };
        J.L(r, "cashRegisters").Add(register);
        return new D { ["session"] = CashOut(register) };
    }

    public D CloseCash(D r, D b)
    {
        var register = OpenRegister(r) ?? throw new ApiError(400, "No hay caja parcial abierta");
        var expected = (int)CashOut(register)["expectedCash"];
        var summary = new D { ["expectedCash"] = expected, ["countedCash"] = J.I(b, "countedCash") ?? 0 };
        summary["difference"] = (int)summary["countedCash"] - expected;
        foreach (var pair in summary) register[pair.Key] = pair.Value;
        register["status"] = "CLOSED";
        register["closedAt"] = Now();
        return new D { ["session"] = CashOut(register), ["summary"] = summary };
    }

    private D Terminal(D r, string id) => Find(J.L(r, "terminals"), t => Id(t) == id) ?? throw new ApiError(404, "Terminal no encontrada");

    public D CreateTerminal(D r, string name)
    {
        name = Required(name, "El nombre de la terminal es obligatorio");
        if (Rows(r, "terminals").Any(t => string.Equals(J.S(t, "name"), name, StringComparison.OrdinalIgnoreCase)))
            throw new ApiError(409, "Ya existe una terminal con ese nombre");
        var terminal = new D { ["id"] = NewId("term"), ["name"] = name, ["isActive"] = true, ["lastSeenAt"] = null };
        J.L(r, "terminals").Add(terminal);
        return new D { ["terminal"] = terminal };
    }

    public D PingTerminal(D r, string id)
    {
        var t = Terminal(r, id);
        t["lastSeenAt"] = Now();
        return new D { ["terminal"] = t };
    }

    // ---- orders and delivery ----

    /// <summary>Orders are numbered per restaurant from 1001; a paid one gets a payment id.</summary>
    private D NewOrder(D r, D f)
    {
        var o = Pick(f, "status", "paymentStatus", "type", "orderSource", "customerName", "customerPhone", "deliveryAddress", "tableId", "tableNumber", "tableSessionId");
        o["id"] = NewId("ord");
        o["orderNumber"] = 1000 + Next(r, "order");
        o["status"] = J.S(o, "status") ?? "PENDING";
        o["paymentStatus"] = J.S(o, "paymentStatus") ?? "PENDING";
        o["paymentMethod"] = Pm(J.S(f, "paymentMethod"));
        o["paymentId"] = J.S(o, "paymentStatus") == "PAID" ? NewId("pay") : null;
        o["sourceType"] = o["type"];
        o["discount"] = o["deliveryFee"] = 0m;
        o["createdAt"] = Now();
        o["items"] = new List<object>();
        SetZone(r, o, J.S(f, "deliveryZoneId"));
        Recalc(o);
        J.L(r, "orders").Add(o);
        return o;
    }

    private static void Recalc(D o)
    {
        o["subtotal"] = Rows(o, "items").Sum(i => J.M(i, "unitPrice") * (J.I(i, "quantity") ?? 1));
        o["total"] = J.M(o, "subtotal") - J.M(o, "discount") + J.M(o, "deliveryFee");
    }

    /// <summary>Delivery orders take the zone given, else the one zone whose keywords the address names.</summary>
    private void SetZone(D r, D o, string zoneId)
    {
        if (J.S(o, "type") != "DELIVERY") return;
        var zone = string.IsNullOrWhiteSpace(zoneId) ? MatchZone(r, J.S(o, "deliveryAddress")) : Zone(r, zoneId.Trim());
        o["deliveryZoneId"] = zone?["id"];
        o["deliveryFee"] = J.M(zone, "deliveryFee");
        Recalc(o);
    }

    private D Zone(D r, string id) => Find(J.L(r, "deliveryZones"), z => Id(z) == id) ?? throw new ApiError(404, "Zona de entrega no encontrada");

    private D MatchZone(D r, string address)
    {
        var a = (address ?? "").Trim().ToLowerInvariant();
        var found = Rows(r, "deliveryZones").Where(z => a.Length > 0 && J.L(z, "keywords").Any(k => a.Contains((string)k))).ToList();
        return found.Count == 1 ? found[0] : null;
    }

    /// <summary>Adds the lines at the dish's salon price; true when one asks to go to the kitchen.</summary>
    private bool AddOrderItems(D r, D o, List<object> lines)
    {
        foreach (D line in lines)
        {
            var dish = Dish(r, J.S(line, "dishId"));
            J.L(o, "items").Add(new D
            {
                ["id"] = NewId("oit"), ["dishId"] = dish["id"], ["name"] = dish["name"], ["quantity"] = J.I(line, "quantity") ?? 1,
                ["unitPrice"] = Price(dish), ["notes"] = J.S(line, "notes")
            });
        }
        Recalc(o);
        return lines.Cast<D>().Any(l => J.B(l, "sendToKitchen") == true);
    }

    private D Order(D r, string id)
    {
        var o = Find(J.L(r, "orders"), x => Id(x) == id) ?? throw new ApiError(404, "Pedido no encontrado");
        if (J.S(o, "status") == "CANCELLED") throw new ApiError(400, "El pedido está cancelado");
        return o;
    }

    public D Orders(D r, string limit)
    {
        var n = int.TryParse(limit, out var l) ? Math.Max(1, l) : 50;
        return new D { ["orders"] = Rows(r, "orders").OrderByDescending(o => J.S(o, "createdAt")).Take(n).ToList() };
    }

    public D SetOrderStatus(D r, string id, string status)
    {
        var o = Order(r, id);
        if (!OrderStatuses.Contains(status)) throw new ApiError(400, "Estado de pedido inválido");
        o["status"] = status;
        return new D { ["order"] = o };
    }

    public D MarkOrderPaid(D r, string id, string paymentMethod)
    {
        var o = Order(r, id);
        o["paymentStatus"] = "PAID";
        o["paymentMethod"] = Pm(paymentMethod);
        o["paymentId"] = J.S(o, "paymentId") ?? NewId("pay");
        return new D { ["order"] = o };
    }

    /// <summary>
    /// Assigns a driver (who is then busy); a salon dispatch also sends the order out (ON_THE_WAY) and, given a
    /// payment method, records the payment collected on dispatch.
    /// </summary>
    public D Dispatch(D r, string orderId, string driverId, string paymentMethod, bool salon)
    {
        var o = Order(r, orderId);
        if (J.S(o, "type") != "DELIVERY") throw new ApiError(400, "El pedido no es de delivery");
        var d = Find(J.L(r, "drivers"), x => Id(x) == driverId) ?? throw new ApiError(404, "Repartidor no encontrado");
        o["driverId"] = d["id"];
        o["driverName"] = d["name"];
        d["isAvailable"] = false;
        if (salon) o["status"] = "ON_THE_WAY";
        if (!string.IsNullOrEmpty(paymentMethod)) MarkOrderPaid(r, orderId, paymentMethod);
        return new D { ["order"] = o };
    }

    public D Drivers(D r, bool activeOnly) => new D { ["drivers"] = Rows(r, "drivers").Where(d => !activeOnly || J.B(d, "isActive") != false).ToList() };

    public D CreateDriver(D r, D b)
    {
        var d = new D { ["id"] = NewId("drv"), ["name"] = Required(J.S(b, "name"), "El nombre es obligatorio"), ["phone"] = J.S(b, "phone"), ["isActive"] = true, ["isAvailable"] = true };
        J.L(r, "drivers").Add(d);
        return new D { ["driver"] = d };
    }

    public D Quote(D r, string address, string zoneId)
    {
        var zone = string.IsNullOrWhiteSpace(zoneId) ? MatchZone(r, address) : Zone(r, zoneId.Trim());
        return new D
        {
            ["available"] = zone != null, ["requiresZoneSelection"] = zone == null, ["message"] = zone == null ? "Elegí la zona de entrega" : null,
            ["deliveryFee"] = J.M(zone, "deliveryFee"), ["zone"] = zone == null ? null : Pick(zone, "id", "name"),
            ["zones"] = Rows(r, "deliveryZones").Select(z => Pick(z, "id", "name", "deliveryFee")).ToList()
        };
    }

    public D CreateSalonDelivery(D r, D b)
    {
        var f = Pick(b, "paymentMethod", "customerName", "customerPhone", "deliveryZoneId");
        f["deliveryAddress"] = Required(J.S(b, "deliveryAddress"), "La dirección de entrega es obligatoria");
        f["type"] = "DELIVERY";
        f["orderSource"] = "SALON_PHONE";
        f["status"] = "CONFIRMED";
        return new D { ["order"] = NewOrder(r, f) };
    }

    public D UpdateSalonDelivery(D r, string id, D b)
    {
        var o = Order(r, id);
        o["deliveryAddress"] = Required(J.S(b, "deliveryAddress"), "La dirección de entrega es obligatoria");
        if (b.ContainsKey("customerPhone")) o["customerPhone"] = J.S(b, "customerPhone");
        if (!string.IsNullOrWhiteSpace(J.S(b, "customerName"))) o["customerName"] = J.S(b, "customerName");
        SetZone(r, o, J.S(b, "deliveryZoneId"));
        return new D { ["order"] = o };
    }

    /// <summary>Lines sent to the kitchen move a confirmed order to PREPARING.</summary>
    public D AddSalonDeliveryItems(D r, string id, D b)
    {
        var o = Order(r, id);
        if (J.L(b, "items").Count == 0) throw new ApiError(400, "No hay ítems para agregar");
        if (AddOrderItems(r, o, J.L(b, "items")) && J.S(o, "status") == "CONFIRMED") o["status"] = "PREPARING";
        return new D { ["order"] = o };
    }

    // ---- helpers ----

    /// <summary>Payment-method keys: cash, debit-card, credit-card, bank-transfer, mercadopago (null -> cash).</summary>
    private static string Pm(string method)
    {
        var k = (method ?? "").Trim().ToLowerInvariant().Replace('_', '-');
        switch (k)
        {
            case "": case "efectivo": return "cash";
            case "debit": case "debito": return "debit-card";
            case "credit": case "credito": return "credit-card";
            case "transfer": case "transferencia": return "bank-transfer";
            case "mercado-pago": return "mercadopago";
            default: return k;
        }
    }

    private static IEnumerable<D> Rows(D d, string key) => J.L(d, key).Cast<D>();
    private static D Find(List<object> list, Func<D, bool> match) => list.Cast<D>().FirstOrDefault(match);
    private static string Id(D d) => J.S(d, "id");

    /// <summary>A new object with the given keys copied (null when missing).</summary>
    private static D Pick(D d, params string[] keys) => keys.ToDictionary(k => k, k => J.V(d, k));

    private static string Required(string value, string message) =>
        string.IsNullOrWhiteSpace(value) ? throw new ApiError(400, message) : value.Trim();

    private static int Next(D r, string counter)
    {
        var seq = (Dictionary<string, int>)r["seq"];
        seq.TryGetValue(counter, out var n);
        return seq[counter] = n + 1;
    }

    private static string NewId(string prefix) => prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 12);
    private static string Now() => Iso(DateTime.UtcNow);
    private static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
}

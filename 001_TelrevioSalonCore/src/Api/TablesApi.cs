/*
 * Reads and edits one restaurant's zones and tables: listing, creating, editing and deleting zones
 * and tables, bulk table creation, and position and status updates. Writes serialize a dictionary
 * through JsonHelper. Replies that should carry an area or table object throw
 * InvalidOperationException with the caller's text when that object is missing. Every table passes
 * through ParseTable, so defaults are the same for listed and single replies, and tables without a
 * zone collect into a bucket whose id only this class assigns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Telrevio.Salon.Core.Models;

namespace Telrevio.Salon.Core.Api
{
    /// <summary>
    /// Zones (areas) and tables of one restaurant. Every path is under
    /// /api/tables/restaurant/{rid}, the prefix the local server accepts for this restaurant.
    /// </summary>
    public sealed class TablesApi
    {
        /// <summary>Id of the bucket that holds tables without a zone.</summary>
        private const string NoAreaId = "no-area";

        private readonly TelrevioApiClient _client;
        private readonly string _restaurantId;

        public TablesApi(TelrevioApiClient client, string restaurantId)
        {
            if (client == null) throw new ArgumentNullException("client");
            if (string.IsNullOrEmpty(restaurantId)) throw new ArgumentException("restaurantId required");
            _client = client;
            _restaurantId = restaurantId;
        }

        /// <summary>
        /// The path prefix is rebuilt from the fixed id on each use, and every request path in the
        /// class starts with it.
        /// </summary>
        private string Base => "/api/tables/restaurant/" + _restaurantId;

        public IList<TableAreaInfo> ListAreasWithTables()
        {
            // The reply may hold tables inside each zone and also at top level; both lists are
            // passed so that the top-level ones end up in the no-zone bucket.
            var root = JsonHelper.ParseObject(_client.Get(Base));
            return ParseAreas(JsonHelper.GetList(root, "areas"), JsonHelper.GetList(root, "tables"));
        }

        /// <summary>Zone whose name matches ignoring case and surrounding spaces; null if none.</summary>
        public TableAreaInfo FindAreaByName(string name)
        {
            var wanted = (name ?? string.Empty).Trim();
            foreach (var area in ListAreasWithTables())
            {
                // The bucket is excluded even though its name could match, so a search for "Sin
                // zona" finds only a real zone of that name. Each call refetches the whole list.
                if (area.Id != NoAreaId && string.Equals((area.Name ?? string.Empty).Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                    return area;
            }

            return null;
        }

        public TableAreaInfo CreateArea(string name)
        {
            // A null name is sent as an empty string, and the reply must contain an area object or
            // the call throws.
            var body = JsonHelper.Serialize(new Dictionary<string, object> { { "name", name ?? string.Empty } });
            return ParseAreaReply(_client.PostJson(Base + "/areas", body, true), "Respuesta inválida al crear zona");
        }

        public TableAreaInfo UpdateArea(string areaId, string name)
        {
            var body = JsonHelper.Serialize(new Dictionary<string, object> { { "name", name ?? string.Empty } });
            // This call gets the same reply shape as CreateArea, so both use ParseAreaReply.
            return ParseAreaReply(_client.PatchJson(Base + "/areas/" + areaId, body, true), "Respuesta inválida al editar zona");
        }

        public void DeleteArea(string areaId)
        {
            _client.Delete(Base + "/areas/" + areaId, true);
        }

        /// <summary>Specs for count tables numbered from startAt, all with the same capacity.</summary>
        public static IList<Dictionary<string, object>> BuildUniformSpecs(int startAt, int count, int capacity)
        {
            var specs = new List<Dictionary<string, object>>();
            // Numbers are consecutive strings: startAt 5 and count 3 give "5", "6", "7". A count
            // of 0 or less gives an empty list.
            for (var i = 0; i < count; i++)
            {
                specs.Add(new Dictionary<string, object>
                {
                    { "number", (startAt + i).ToString(CultureInfo.InvariantCulture) },
                    { "capacity", capacity }
                });
            }

            return specs;
        }

        /// <summary>Creates the tables in the zone; numbers that already exist are skipped by the server.</summary>
        public BulkCreateTablesResult BulkCreate(string areaId, IList<Dictionary<string, object>> specs)
        {
            // A null spec list is sent as an empty tables array rather than null.
            var body = JsonHelper.Serialize(new Dictionary<string, object>
            {
                { "tables", specs ?? new List<Dictionary<string, object>>() }
            });
            var root = JsonHelper.ParseObject(_client.PostJson(Base + "/areas/" + areaId + "/tables/bulk", body, true));
            var skipped = new List<string>();
            // Skipped numbers become text whatever their JSON type was, and nulls are dropped.
            foreach (var n in JsonHelper.GetList(root, "skippedNumbers"))
                if (n != null) skipped.Add(Convert.ToString(n, CultureInfo.InvariantCulture));
            // Skipped prefers the server's count; without it the length of skippedNumbers is used,
            // so ["3","4"] gives 2.
            return new BulkCreateTablesResult
            {
                Created = JsonHelper.GetInt(root, "created") ?? 0,
                Skipped = JsonHelper.GetInt(root, "skipped") ?? skipped.Count,
                SkippedNumbers = skipped
            };
        }

        public TableInfo CreateTable(string areaId, string number, int capacity)
        {
            var body = JsonHelper.Serialize(new Dictionary<string, object>
            {
                { "areaId", areaId },
                { "number", number ?? string.Empty },
                { "capacity", capacity }
            });
            // ParseTable gets no zone here, so AreaId comes only from the reply and AreaName stays
            // null.
            return ParseTableReply(_client.PostJson(Base + "/tables", body, true), "Respuesta inválida al crear mesa");
        }

        /// <summary>Null areaId or position leaves that value as it is on the server.</summary>
        public TableInfo UpdateTable(string tableId, string number, int capacity, string areaId, double? positionX, double? positionY)
        {
            var body = new Dictionary<string, object>
            {
                { "number", number ?? string.Empty },
                { "capacity", capacity }
            };
            // An empty areaId is omitted as well as a null one. Position is sent only when both
            // coordinates are given, and a single coordinate is dropped.
            if (!string.IsNullOrEmpty(areaId)) body["areaId"] = areaId;
            if (positionX.HasValue && positionY.HasValue) body["position"] = Position(positionX.Value, positionY.Value);
            return ParseTableReply(
                _client.PatchJson(Base + "/tables/" + tableId, JsonHelper.Serialize(body), true),
                "Respuesta inválida al editar mesa");
        }

        public void DeleteTable(string tableId)
        {
            _client.Delete(Base + "/tables/" + tableId, true);
        }

        public void BulkUpdatePositions(IList<TablePositionUpdate> updates)
        {
            if (updates == null || updates.Count == 0) return;
            var positions = new List<object>();
            foreach (var u in updates)
            {
                // Entries without a table id are dropped; if every entry is dropped, the request
                // is still sent with an empty positions array.
                if (u == null || string.IsNullOrEmpty(u.TableId)) continue;
                positions.Add(new Dictionary<string, object>
                {
                    { "tableId", u.TableId },
                    { "position", Position(u.X, u.Y) }
                });
            }

            _client.PatchJson(Base + "/positions",
                JsonHelper.Serialize(new Dictionary<string, object> { { "positions", positions } }), true);
        }

        public void SetTableStatus(string tableId, string status)
        {
            _client.PatchJson(Base + "/tables/" + tableId + "/status",
                JsonHelper.Serialize(new Dictionary<string, object> { { "status", status } }), true);
        }

        /// <summary>
        /// Parses {areas:[{id,name,tables:[...]}]}. Tables outside any zone (a top-level tables
        /// list or a zone without id) go into the "no-area" bucket, added only when it has tables.
        /// </summary>
        internal static IList<TableAreaInfo> ParseAreas(IList areas, IList looseTables)
        {
            var result = new List<TableAreaInfo>();
            // The bucket is made up front so that zones without an id and top-level tables can
            // both fill it, and it is appended after all real zones.
            var noArea = new TableAreaInfo { Id = NoAreaId, Name = "Sin zona", Tables = new List<TableInfo>() };
            foreach (var aObj in areas ?? new List<object>())
            {
                var a = aObj as Dictionary<string, object>;
                if (a == null) continue;
                var id = JsonHelper.GetString(a, "id");
                var name = JsonHelper.GetString(a, "name");
                // A zone without an id merges its tables into the bucket, and that zone's own name
                // is not used for them.
                var target = string.IsNullOrEmpty(id)
                    ? noArea
                    : new TableAreaInfo { Id = id, Name = name, Tables = new List<TableInfo>() };
                foreach (var tObj in JsonHelper.GetList(a, "tables"))
                {
                    var t = tObj as Dictionary<string, object>;
                    // Tables are parsed with the target zone's id and name, so the bucket's tables
                    // get "no-area" unless a table carries its own areaId.
                    if (t != null) target.Tables.Add(ParseTable(t, target.Id, target.Name));
                }

                if (target != noArea) result.Add(target);
            }

            foreach (var tObj in looseTables ?? new List<object>())
            {
                var t = tObj as Dictionary<string, object>;
                if (t != null) noArea.Tables.Add(ParseTable(t, NoAreaId, noArea.Name));
            }

            // An empty bucket is left out, so a restaurant whose tables all sit in zones shows no
            // "Sin zona" entry.
            if (noArea.Tables.Count > 0) result.Add(noArea);
            return result;
        }

        private static TableInfo ParseTable(Dictionary<string, object> t, string areaId, string areaName)
        {
            // A nested position object wins over the flat positionX and positionY fields, and a
            // position object lacking x gives 0, not the flat value.
            var position = JsonHelper.GetObject(t, "position");
            // A missing capacity reads as 0 and a missing status as "AVAILABLE". An areaId on the
            // table overrides the zone it was listed under, while AreaName is always the caller's
            // value.
            return new TableInfo
            {
                Id = JsonHelper.GetString(t, "id"),
                Number = JsonHelper.GetString(t, "number"),
                Capacity = JsonHelper.GetInt(t, "capacity") ?? 0,
                Status = JsonHelper.GetString(t, "status") ?? "AVAILABLE",
                AreaId = JsonHelper.GetString(t, "areaId") ?? areaId,
                AreaName = areaName,
                PositionX = (double)(position != null ? JsonHelper.GetDecimal(position, "x") : JsonHelper.GetDecimal(t, "positionX")),
                PositionY = (double)(position != null ? JsonHelper.GetDecimal(position, "y") : JsonHelper.GetDecimal(t, "positionY"))
            };
        }

        private static TableAreaInfo ParseAreaReply(string json, string error)
        {
            var root = JsonHelper.ParseObject(json);
            var a = JsonHelper.GetObject(root, "area");
            // An empty or unreadable reply has no area object, so it throws with the caller's
            // message.
            if (a == null) throw new InvalidOperationException(error);
            var area = new TableAreaInfo
            {
                Id = JsonHelper.GetString(a, "id"),
                Name = JsonHelper.GetString(a, "name"),
                Tables = new List<TableInfo>()
            };
            foreach (var tObj in JsonHelper.GetList(a, "tables"))
            {
                var t = tObj as Dictionary<string, object>;
                if (t != null) area.Tables.Add(ParseTable(t, area.Id, area.Name));
            }

            return area;
        }

        private static TableInfo ParseTableReply(string json, string error)
        {
            var t = JsonHelper.GetObject(JsonHelper.ParseObject(json), "table");
            if (t == null) throw new InvalidOperationException(error);
            return ParseTable(t, null, null);
        }

        /// <summary>The server stores whole-number positions.</summary>
        private static Dictionary<string, object> Position(double x, double y)
        {
            // Each coordinate is rounded half away from zero and cast to int: 12.5 gives 13, -12.5
            // gives -13 and 12.49 gives 12.
            return new Dictionary<string, object>
            {
                { "x", (int)Math.Round(x, MidpointRounding.AwayFromZero) },
                { "y", (int)Math.Round(y, MidpointRounding.AwayFromZero) }
            };
        }
    }
}

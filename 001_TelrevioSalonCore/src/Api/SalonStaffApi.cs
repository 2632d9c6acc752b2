/*
 * Lists the restaurant's active salon staff and quick-adds waiters, turning user records into
 * SalonStaffMember objects through SalonStaffHelper. QuickAddWaiter depends on ListSalonStaff:
 * after creating the user it re-reads the staff list, so the member it returns matches what a list
 * call would produce.
 */
using System;
using System.Collections.Generic;
using Telrevio.Salon.Core.Models;
using Telrevio.Salon.Core.Staff;

namespace Telrevio.Salon.Core.Api
{
    public sealed class SalonStaffApi
    {
        private readonly TelrevioApiClient _client;
        private readonly string _restaurantId;

        public SalonStaffApi(TelrevioApiClient client, string restaurantId)
        {
            if (client == null) throw new ArgumentNullException("client");
            if (String.IsNullOrEmpty(restaurantId)) throw new ArgumentException("restaurantId required");
            _client = client;
            _restaurantId = restaurantId;
        }

        public IList<SalonStaffMember> ListSalonStaff()
        {
            Dictionary<string, object> root = JsonHelper.ParseObject(
                _client.Get("/api/restaurants/" + _restaurantId + "/users"));
            List<object> users = JsonHelper.GetList(root, "users");
            var list = new List<SalonStaffMember>();
            // index counts only members actually added, so positions stay consecutive from 1;
            // skipped users do not use up a number.
            int index = 1;
            foreach (object item in users)
            {
                Dictionary<string, object> user = item as Dictionary<string, object>;
                if (user == null) continue;
                // Only an explicit false skips the user here; the isActive value is also passed to
                // IsSalonStaffUser below, which decides together with the role key.
                if (JsonHelper.GetBool(user, "isActive") == false) continue;

                string roleKey = SalonStaffHelper.NormalizeStaffRoleKey(
                    JsonHelper.GetString(user, "roleName"),
                    JsonHelper.GetObject(user, "role"));
                if (!SalonStaffHelper.IsSalonStaffUser(JsonHelper.GetBool(user, "isActive"), roleKey)) continue;

                string id = JsonHelper.GetString(user, "id");
                string name = JsonHelper.GetString(user, "name");
                // Users without a name are dropped even if their role qualifies.
                if (String.IsNullOrEmpty(name)) continue;
                list.Add(SalonStaffHelper.ToStaffMember(id, name, roleKey, index));
                index++;
            }
            return list;
        }

        public SalonStaffMember QuickAddWaiter(string name, string phone)
        {
            var payload = new Dictionary<string, object> { { "name", name } };
            if (!String.IsNullOrEmpty(phone))
                payload["phone"] = phone;
            string body = JsonHelper.Serialize(payload);
            Dictionary<string, object> root = JsonHelper.ParseObject(
                _client.PostJson("/api/restaurants/" + _restaurantId + "/floor/salon-staff/quick", body, true));
            string userId = JsonHelper.GetString(root, "id");
            string displayName = JsonHelper.GetString(root, "name");
            // The create response must carry both an id and a name; if either is missing, the call
            // throws.
            if (String.IsNullOrEmpty(userId) || String.IsNullOrEmpty(displayName))
                throw new InvalidOperationException("Respuesta inválida al agregar mozo");

            // Re-listing costs a second request but returns the member with the role key and index
            // that ListSalonStaff assigns. If the new user is not in the list, a member is built
            // with role key waiter and the next index, for example 5 when four staff were listed.
            IList<SalonStaffMember> all = ListSalonStaff();
            foreach (SalonStaffMember m in all)
            {
                if (m.Id == userId) return m;
            }
            return SalonStaffHelper.ToStaffMember(userId, displayName, "waiter", all.Count + 1);
        }
    }
}

using System;
using System.Collections.Generic;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;

namespace Telrevio.Salon.Core.Staff
{
    /// <summary>Role keys, floor-staff filter and display names for restaurant users.</summary>
    public static class SalonStaffHelper
    {
        private static readonly Dictionary<string, string> RoleAliases =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["mozo"] = "waiter", ["moza"] = "waiter", ["mesero"] = "waiter", ["camarero"] = "waiter",
                ["cajero"] = "cashier", ["cajera"] = "cashier",
                ["encargado"] = "manager", ["encargada"] = "manager", ["gerente"] = "manager",
                ["administrador"] = "admin", ["administrator"] = "admin",
                ["dueño"] = "owner", ["propietario"] = "owner",
                ["cocina"] = "kitchen", ["cocinero"] = "kitchen", ["chef"] = "kitchen",
                ["repartidor"] = "delivery", ["driver"] = "delivery",
            };

        /// <summary>Roles that serve the floor, with their labels.</summary>
        private static readonly Dictionary<string, string> SalonRoleLabels =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["waiter"] = "Mozo",
                ["cashier"] = "Cajero",
                ["manager"] = "Encargado",
                ["admin"] = "Administrador",
                ["owner"] = "Dueño",
            };

        /// <summary>
        /// Lower-case role key from roleName, else from the role object (key, slug or name); ""
        /// when neither has one. Spanish names map to the English keys ("Mozo" gives "waiter").
        /// </summary>
        public static string NormalizeStaffRoleKey(string roleName, Dictionary<string, object> role)
        {
            var raw = roleName;
            if (string.IsNullOrWhiteSpace(raw)) raw = JsonHelper.GetString(role, "key");
            if (string.IsNullOrWhiteSpace(raw)) raw = JsonHelper.GetString(role, "slug");
            if (string.IsNullOrWhiteSpace(raw)) raw = JsonHelper.GetString(role, "name");
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            var key = raw.Trim().ToLowerInvariant().Replace('_', '-').Replace(' ', '-');
            string alias;
            return RoleAliases.TryGetValue(key, out alias) ? alias : key;
        }

        /// <summary>Active (a missing flag counts as active) and in a floor role.</summary>
        public static bool IsSalonStaffUser(bool? isActive, string roleKey)
        {
            return isActive != false && !string.IsNullOrEmpty(roleKey) && SalonRoleLabels.ContainsKey(roleKey);
        }

        public static SalonStaffMember ToStaffMember(string id, string name, string roleKey, int index)
        {
            string label;
            return new SalonStaffMember
            {
                Id = id,
                Name = name,
                Code = index,
                RoleKey = roleKey,
                RoleLabel = roleKey != null && SalonRoleLabels.TryGetValue(roleKey, out label) ? label : "Personal"
            };
        }

        /// <summary>"Juan Pérez" gives "Juan P."; a single word stays as it is; null gives "".</summary>
        public static string ShortName(string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName)) return string.Empty;
            var parts = fullName.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1) return parts[0];
            return parts[0] + " " + char.ToUpperInvariant(parts[parts.Length - 1][0]) + ".";
        }
    }
}

/*
 * Plain data for an AFIP taxpayer lookup, a floor staff member and a restaurant profile with its
 * raw business rules.
 */
using System.Collections.Generic;

namespace Telrevio.Salon.Core.Models
{
    /// <summary>AFIP taxpayer lookup by CUIT.</summary>
    public sealed class AfipPadronResult
    {
        public bool Ok { get; set; }
        public string Cuit { get; set; }
        public string RazonSocial { get; set; }
        /// <summary>
        /// Nullable, so a missing IVA condition is distinct from condition 0.
        /// </summary>
        public int? CondicionIvaId { get; set; }
        public string Message { get; set; }
    }

    /// <summary>Floor staff member; Code is its 1-based position in the staff listing.</summary>
    public sealed class SalonStaffMember
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Code { get; set; }
        public string RoleKey { get; set; }
        public string RoleLabel { get; set; }
    }

    public sealed class RestaurantProfile
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Slug { get; set; }
        public string LogoUrl { get; set; }
        /// <summary>
        /// Parsed JSON in the form FloorPaymentDiscountHelper.Apply and SalonFiscalConfigHelper
        /// read.
        /// </summary>
        public Dictionary<string, object> BusinessRules { get; set; }
    }
}

using System;

namespace Telrevio.Salon.Core
{
    public static class SalonTableStatusReconcile
    {
        /// <summary>
        /// Asked for a table with no open session: an OCCUPIED status is then left over from a
        /// session that was closed elsewhere.
        /// </summary>
        public static bool IsStaleOccupied(string status)
        {
            return string.Equals(status, "OCCUPIED", StringComparison.OrdinalIgnoreCase);
        }
    }
}

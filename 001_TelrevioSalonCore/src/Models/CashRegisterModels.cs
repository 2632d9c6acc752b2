/*
 * Data for a cash register session and for the result of closing one; amounts are whole numbers,
 * and counted cash and difference are nullable.
 */
using System;

namespace Telrevio.Salon.Core.Models
{
    public sealed class CashRegisterSessionInfo
    {
        public string Id { get; set; }
        public string Status { get; set; }
        public string OpenedByName { get; set; }
        public int OpeningFloat { get; set; }
        public int ExpectedCash { get; set; }
        public int? CountedCash { get; set; }
        public int? Difference { get; set; }
        public DateTime OpenedAt { get; set; }
        public string Notes { get; set; }
        public string TerminalName { get; set; }

        /// <summary>
        /// Compared case-insensitively, so "open" also counts; a null or other status is not open.
        /// </summary>
        public bool IsOpen => string.Equals(Status, "OPEN", StringComparison.OrdinalIgnoreCase);
    }

    public sealed class CashRegisterCloseResult
    {
        public CashRegisterSessionInfo Session { get; set; }
        public int ExpectedCash { get; set; }
        public int CountedCash { get; set; }
        public int Difference { get; set; }
    }
}

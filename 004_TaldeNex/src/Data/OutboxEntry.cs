/*
 * Holds one outbox record: its id, entity type, JSON payload, status and error text.
 */
namespace TaldeNex.Data
{
    public sealed class OutboxEntry
    {
        public string Id { get; set; }
        public string EntityType { get; set; }
        public string PayloadJson { get; set; }
        public string Status { get; set; }
        public string Error { get; set; }
    }
}

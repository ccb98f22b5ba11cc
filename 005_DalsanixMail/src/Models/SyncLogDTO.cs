/*
 * Record for one sync log entry of an account: start and finish ticks, saved count, status and
 * message, with snake_case JSON names except the ID key.
 */
using System.Text.Json.Serialization;

namespace Dalsanix.Mail.Models
{
    public record SyncLogDTO
    {
        [JsonPropertyName("ID")]
        public long ID { get; set; } = 0;

        [JsonPropertyName("account_id")]
        public long AccountId { get; set; } = 0;

        [JsonPropertyName("account_type")]
        public string AccountType { get; set; } = string.Empty;

        [JsonPropertyName("account_name")]
        public string AccountName { get; set; } = string.Empty;

        /// <summary>
        /// Both tick fields default to zero, so zero is what an entry holds when no tick was
        /// assigned.
        /// </summary>
        [JsonPropertyName("started_at_tick")]
        public long StartedAtTick { get; set; } = 0;

        [JsonPropertyName("finished_at_tick")]
        public long FinishedAtTick { get; set; } = 0;

        [JsonPropertyName("saved_count")]
        public int SavedCount { get; set; } = 0;

        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;

        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;
    }
}

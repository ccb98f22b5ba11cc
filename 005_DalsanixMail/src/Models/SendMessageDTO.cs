/*
 * Outgoing message and its attachments as JSON records with camelCase names; every list and every
 * string starts empty, so an unset field serializes as an empty value rather than null.
 */
using System.Text.Json.Serialization;

namespace Dalsanix.Mail.Models
{
    /// <summary>
    /// Record equality compares the List properties by reference, so two messages with the same
    /// recipients held in different list instances are not equal.
    /// </summary>
    public record SendMessageDTO
    {
        [JsonPropertyName("to")]
        public List<string> To { get; set; } = new();

        [JsonPropertyName("cc")]
        public List<string> Cc { get; set; } = new();

        [JsonPropertyName("bcc")]
        public List<string> Bcc { get; set; } = new();

        [JsonPropertyName("subject")]
        public string Subject { get; set; } = string.Empty;

        [JsonPropertyName("body")]
        public string Body { get; set; } = string.Empty;

        [JsonPropertyName("isHtml")]
        public bool IsHtml { get; set; } = false;

        [JsonPropertyName("inReplyTo")]
        public string InReplyTo { get; set; } = string.Empty;

        [JsonPropertyName("references")]
        public string References { get; set; } = string.Empty;

        [JsonPropertyName("attachments")]
        public List<SendAttachmentDTO> Attachments { get; set; } = new();
    }

    public record SendAttachmentDTO
    {
        [JsonPropertyName("fileName")]
        public string FileName { get; set; } = string.Empty;

        [JsonPropertyName("mimeType")]
        public string MimeType { get; set; } = string.Empty;

        [JsonPropertyName("contentId")]
        public string ContentId { get; set; } = string.Empty;

        [JsonPropertyName("data")]
        public string Data { get; set; } = string.Empty;
    }
}

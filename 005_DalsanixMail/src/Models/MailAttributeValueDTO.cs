/*
 * Record holding one attribute value for a mail, keyed by mail id and attribute id, with
 * snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace Dalsanix.Mail.Models
{
    public record MailAttributeValueDTO
    {
        #region Properties

        [JsonPropertyName("mail_id")]
        public long MailId { get; set; } = 0;

        [JsonPropertyName("attribute_id")]
        public long AttributeId { get; set; } = 0;

        [JsonPropertyName("value")]
        public string Value { get; set; } = string.Empty;
        #endregion
    }
}

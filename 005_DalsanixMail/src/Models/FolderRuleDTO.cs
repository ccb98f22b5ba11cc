/*
 * Serializable record for one folder rule: a target folder ID, a field/operator/value comparison,
 * a Conj word and a sort position, mapped to snake_case JSON names.
 */
using System.Text.Json.Serialization;
namespace Dalsanix.Mail.Models;
/// <summary>フォルダ自動振り分けルール。</summary>
public record FolderRuleDTO
{
    [JsonPropertyName("id")] public long ID { get; set; }
    [JsonPropertyName("folder_id")] public long FolderId { get; set; }
    [JsonPropertyName("field")] public string Field { get; set; } = string.Empty;
    /// <summary>
    /// Operator starts as "=" and Conj as "AND", so these defaults remain when the incoming JSON
    /// omits those keys.
    /// </summary>
    [JsonPropertyName("operator")] public string Operator { get; set; } = "=";
    [JsonPropertyName("value")] public string Value { get; set; } = string.Empty;
    [JsonPropertyName("conj")] public string Conj { get; set; } = "AND";
    [JsonPropertyName("sort_order")] public int SortOrder { get; set; }
}

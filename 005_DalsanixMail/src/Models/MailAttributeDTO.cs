/*
 * Serializable attribute definition holding a name, a text type, an options string, a sort
 * position and a creation tick, plus an enum view of the type.
 */
using Dalsanix.Mail.Constants;
using System.Text.Json.Serialization;

namespace Dalsanix.Mail.Models;
/// <summary>
/// 属性DTO
/// </summary>
public record MailAttributeDTO
{
    [JsonPropertyName("id")]
    public long ID { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Type starts as "text". TypeEnum is parsed from this string on every read and is left out of
    /// JSON.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "text";

    [JsonPropertyName("options")]
    public string Options { get; set; } = string.Empty;

    [JsonPropertyName("sort_order")]
    public int SortOrder { get; set; }

    // 行が作成された時刻。
    [JsonPropertyName("created_at_tick")]
    public long CreatedAtTick { get; set; }

    /// <summary>
    /// 属性の種別。<see cref="Type"/>（テキスト）から解釈する。
    /// </summary>
    [JsonIgnore]
    public EnumAttributeType TypeEnum => AttributeTypeNames.Parse(Type);
}

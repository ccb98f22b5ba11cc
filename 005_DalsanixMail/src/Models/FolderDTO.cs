using System.Text.Json.Serialization;

namespace Dalsanix.Mail.Models;

/// <summary>
/// 文件夹数据传输对象 - 用于JSON序列化
/// 字段类型与数据库schema完全一致
/// </summary>
public record FolderDTO
{
    /// <summary>
    /// 文件夹ID
    /// </summary>
    [JsonPropertyName("id")]
    public long ID { get; set; }

    /// <summary>
    /// 账户ID
    /// </summary>
    [JsonPropertyName("account_id")]
    public long AccountId { get; set; }

    /// <summary>
    /// 父文件夹ID，0表示根文件夹
    /// </summary>
    [JsonPropertyName("parent_id")]
    public long ParentId { get; set; }

    /// <summary>
    /// 文件夹类型（Inbox/Sent/Drafts/Trash/Archive/Spam/Custom）
    /// </summary>
    [JsonPropertyName("folder_type")]
    public string FolderType { get; set; } = string.Empty;

    /// <summary>
    /// 文件夹名称
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// 排序号
    /// </summary>
    [JsonPropertyName("sort_order")]
    public int SortOrder { get; set; }

    /// <summary>
    /// 是否为系统文件夹
    /// </summary>
    [JsonPropertyName("is_system")]
    public bool IsSystem { get; set; } = true;

    /// <summary>
    /// 创建时间（UTC ticks）
    /// </summary>
    [JsonPropertyName("created_at_tick")]
    public long CreatedAtTick { get; set; }
}

/*
 * Lowercase folder-kind names, one per EnumFolderType member; FindByPage defaults folderType to
 * "inbox".
 */
namespace Dalsanix.Mail.Constants;

public static class FolderTypeNames
{
    public const string Inbox = "inbox";
    public const string Sent = "sent";
    public const string Trash = "trash";
    public const string View = "view";
    public const string Junk = "junk";
    public const string Draft = "draft";
}

/*
 * Folder kinds; FolderTypeNames has one lowercase text name for each member.
 */
namespace Dalsanix.Mail.Constants;

public enum EnumFolderType
{
    Inbox,
    Sent,
    Trash,
    View,
    Junk,
    Draft,
}

/*
 * Folders that IImapService.ReceiveSystemFolderMailListAsync can read separately.
 */
namespace Dalsanix.Mail.Constants;

public enum EnumImapSystemFolder
{
    Sent,
    Trash,
    Junk,
}

/*
 * Retention choices for received mail; SaveAndDeleteByDate is the default value.
 */
namespace Dalsanix.Mail.Constants;

public enum EnumSavingOption
{
    SaveAndDeleteByDate,
    SaveAndDeleteByCount,
    SaveAndKeepStarred,
    NoSave
}

/*
 * Outcome record of unpacking an update package: success flag, message and file counts.
 */
namespace CupperUpdater;

public sealed record ExtractResult(bool Ok, string Message, int FileCount, int SkippedSelfCount);

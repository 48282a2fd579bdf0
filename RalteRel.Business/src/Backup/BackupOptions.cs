/*
 * Carries a backup destination and whether images are included, which defaults to true.
 */
namespace RalteRel.Business.Backup;

public sealed record BackupOptions(string Destination, bool IncludeImages = true);

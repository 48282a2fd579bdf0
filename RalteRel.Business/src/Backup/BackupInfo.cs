using System;

namespace RalteRel.Business.Backup;

/// <summary>Backup-file metadata displayed in the backup list.</summary>
public sealed record BackupInfo(
    string FilePath,
    string FileName,
    DateTime CreatedAt,
    long SizeBytes,
    string ShopName,
    string Version);

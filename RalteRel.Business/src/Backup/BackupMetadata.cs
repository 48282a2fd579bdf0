using System;

namespace RalteRel.Business.Backup;

/// <summary>Serialised into metadata.json inside each backup zip.</summary>
public sealed record BackupMetadata(
    string Version,
    string ShopName,
    DateTime CreatedAt,
    string CurrencyCode,
    int RowCountSnapshot);

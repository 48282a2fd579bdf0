namespace RalteRel.Business.Updates;

/// <summary>TotalBytes is null when the server sends no length; PercentComplete is then null too.</summary>
public sealed record DownloadProgress(long BytesReceived, long? TotalBytes)
{
    public double? PercentComplete => TotalBytes > 0 ? BytesReceived * 100d / TotalBytes : null;
}

namespace ZALNEVIK.Core.Library;

/// <summary>A picture: its MIME type and its bytes.</summary>
public sealed record Id3Picture(string MimeType, byte[] Data);

namespace ZALNEVIK.Core.Library;

/// <summary>
/// An optional Windows codec package from the Microsoft Store: its name, Store product id, the
/// package name its installed copies begin with, and whether it is free.
/// </summary>
public sealed record CodecExtension(string Name, string StoreProductId, string Package, bool Free)
{
    public string StoreUrl => "ms-windows-store://pdp/?ProductId=" + StoreProductId;
    public string WebUrl => "https://apps.microsoft.com/detail/" + StoreProductId;
}

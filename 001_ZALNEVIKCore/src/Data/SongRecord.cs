namespace ZALNEVIK.Core.Data;

/// Ένα τραγούδι της βιβλιοθήκης με όσα εξάγονται από το όνομα ή το αρχείο του.
/// <paramref name="ContentKey"/>: σχετικό μονοπάτι — αγνοεί κεφαλαία, επεκτάσεις· ενώνει .cdg/.mp3.
public sealed record SongRecord(string Path, string CdgPath, string LrcPath, SongKind Kind,
    string Artist, string Title, long DurationMs, long Size, long Mtime, string ContentKey,
    bool ArtistFromFile = false, bool TitleFromFile = false);

namespace ZALNEVIK.Core.Kfn;

/// <summary>Type code of an entry in a KFN file's index.</summary>
public enum KfnEntryType
{
    SongIni = 1,
    Music = 2,
    Image = 3,
    Font = 4,
    Video = 5,
}

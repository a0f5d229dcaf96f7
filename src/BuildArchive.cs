/// <summary>
/// Platform kinds and a plain record of one build archive's key, size, platform and version.
/// </summary>
public enum BuildArchiveType
{
    Windows,
    Linux,
    MacOS,
}

public struct BuildArchive
{
    public string Key;
    public uint Size;
    public BuildArchiveType Type;
    public string Version;
}

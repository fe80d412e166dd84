namespace C64UManager.Core.Disk;

/// <summary>GEOS file structure of a directory entry: sequential, VLIR (split), or none.</summary>
public enum GeosFileStructure
{
    None,
    SequentialFile,
    SplitFile,
}

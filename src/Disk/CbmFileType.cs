namespace C64UManager.Core.Disk;

/// <summary>
/// CBM DOS file type; each value is the DOS type code in the low bits of a directory entry's
/// type byte.
/// </summary>
public enum CbmFileType : byte
{
    DEL = 0,
    SEQ = 1,
    PRG = 2,
    USR = 3,
    REL = 4,
    CBM = 5,
    DIR = 6,
}

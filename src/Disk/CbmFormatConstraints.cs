namespace C64UManager.Core.Disk;

/// <summary>
/// CBM PETSCII byte constraints for filenames, disk names, and disk IDs.
///
/// CBM uses a fixed 16-byte filename field padded with $A0 (shifted space)
/// on the right. These are NOT valid in the field and must be rejected before
/// writing to disk:
///   $3D (=)
///   $2C (,) — CBM file type separator
///   $3A (:) — device/filename separator in OPEN and LOAD
///   $2A (*) — CBM wildcard (matches anything in directory commands)
///   $3F (?) — CBM wildcard (matches one character in directory commands)
///   $00     — NUL
///   $A0     — name padding byte
/// </summary>
public static class CbmFormatConstraints
{
    public const int MaxFileNameBytes = 16;
    public const int MaxDiskNameBytes = 16;
    public const int DiskIdBytes = 2;
    public const int DiskIdBlockBytes = 5;
    public const byte NamePadding = 0xA0;

    /// <summary>
    /// These bytes are rejected in both file names and disk names. 0xA0 is included because a name
    /// containing it could not be told apart from its padding.
    /// </summary>
    private static readonly HashSet<byte> ReservedNameBytes = new()
    {
        0x3D, // =
        0x2C, // , — CBM file type separator
        0x3A, // : — device/filename separator
        0x2A, // * — CBM wildcard
        0x3F, // ? — CBM wildcard
        0x00, // NUL
        0xA0, // padding — invalid in any CBM string field
    };

    /// <summary>
    /// Validate and pad a filename to 16 PETSCII bytes, rejecting reserved bytes.
    /// </summary>
    public static byte[] CanonicaliseFileName(ReadOnlySpan<byte> input) =>
        CanonicaliseFileName(input, allowReservedBytes: false);

    /// <summary>
    /// Validate and pad a filename to 16 PETSCII bytes.
    /// </summary>
    /// <param name="allowReservedBytes">
    /// When true, rejection of reserved bytes is skipped — an empty name or a
    /// name over 16 bytes still throws. Intended for writing out bytes taken
    /// from an existing disk, not for new user-typed names.
    /// </param>
    public static byte[] CanonicaliseFileName(ReadOnlySpan<byte> input, bool allowReservedBytes)
    {
        if (input.Length == 0)
            throw new CbmConstraintViolationException("File name may not be empty.");

        if (input.Length > MaxFileNameBytes)
            throw new CbmConstraintViolationException(
                $"File name is {input.Length} bytes; the maximum is {MaxFileNameBytes}.");

        // The length checks above still apply when this is skipped, so raw names taken from an
        // existing disk must still be 1 to 16 bytes long.
        if (!allowReservedBytes)
        {
            for (int i = 0; i < input.Length; i++)
            {
                if (ReservedNameBytes.Contains(input[i]))
                    throw new CbmConstraintViolationException(
                        $"File name contains reserved byte 0x{input[i]:X2} at position {i}.");
            }
        }

        var result = new byte[MaxFileNameBytes];
        input.CopyTo(result);
        // Right-pads with 0xA0 to the fixed field width. For example, a 3-byte name becomes 3 data
        // bytes followed by 13 padding bytes.
        for (int i = input.Length; i < MaxFileNameBytes; i++)
            result[i] = NamePadding;
        return result;
    }

    /// <summary>
    /// Validate and pad to 16 PETSCII bytes for disk names.
    /// The same reserved bytes as for filenames are rejected, including
    /// NamePadding (0xA0). An empty disk name is allowed.
    /// </summary>
    public static byte[] CanonicaliseDiskName(ReadOnlySpan<byte> input)
    {
        // There is no emptiness check, so an empty input produces 16 padding bytes.
        if (input.Length > MaxDiskNameBytes)
            throw new CbmConstraintViolationException(
                $"Disk name is {input.Length} bytes; the maximum is {MaxDiskNameBytes}.");

        for (int i = 0; i < input.Length; i++)
        {
            if (ReservedNameBytes.Contains(input[i]))
                throw new CbmConstraintViolationException(
                    $"Disk name contains reserved byte 0x{input[i]:X2} at position {i}.");
        }

        var result = new byte[MaxDiskNameBytes];
        input.CopyTo(result);
        for (int i = input.Length; i < MaxDiskNameBytes; i++)
            result[i] = NamePadding;
        return result;
    }

    /// <summary>
    /// Validate a disk ID (2 or 5 raw bytes — never padded).
    /// Returns a copy of the input if valid.
    /// </summary>
    public static byte[] CanonicaliseDiskId(ReadOnlySpan<byte> input)
    {
        if (input.Length != DiskIdBytes && input.Length != DiskIdBlockBytes)
            throw new CbmConstraintViolationException(
                $"Disk id must be {DiskIdBytes} or {DiskIdBlockBytes} bytes; got {input.Length}.");

        // The first two bytes form the ID proper. They may be neither NUL nor the padding byte,
        // whether the input is 2 or 5 bytes long.
        for (int i = 0; i < DiskIdBytes && i < input.Length; i++)
        {
            if (input[i] == 0x00 || input[i] == NamePadding)
                throw new CbmConstraintViolationException(
                    $"Disk id byte {i} is invalid (0x{input[i]:X2}).");
        }

        // In a 5-byte block the bytes after the first two may be 0xA0,
        // but none of them may be 0x00.
        for (int i = DiskIdBytes; i < input.Length; i++)
        {
            if (input[i] == 0x00)
                throw new CbmConstraintViolationException(
                    $"Disk id byte {i} is invalid (0x{input[i]:X2}).");
        }

        // Returns a fresh array, so the caller owns the result separately from the input span.
        return input.ToArray();
    }

    /// <summary>
    /// Compare filenames over 16 bytes; bytes beyond a span's length count as
    /// padding, so a short name equals its padded form.
    /// </summary>
    public static bool NamesEqual(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        const int Len = MaxFileNameBytes;
        for (int i = 0; i < Len; i++)
        {
            // A span longer than 16 bytes is compared only on its first 16 bytes. For example,
            // "AB" equals "AB" followed by fourteen 0xA0 bytes.
            byte aByte = i < a.Length ? a[i] : NamePadding;
            byte bByte = i < b.Length ? b[i] : NamePadding;
            if (aByte != bByte) return false;
        }
        return true;
    }

    /// <summary>
    /// Deliberate no-op: lock bits are tracked and reflected, not enforced
    /// as a refusal of operations.
    /// </summary>
    public static void RequireUnlocked(CbmEntry entry, string operation)
    {
    }

    /// <summary>
    /// Derive a CBM filename from a PC filename.
    ///
    ///   1. Take the file name and split it into base and extension.
    ///   2. Truncate the base to 12 characters, or pad it with spaces to 12.
    ///   3. If the PC name is at most 16 characters, has an extension of 1..4
    ///      characters (dot included) and is free, try <c>{Base(12)}{Ext}</c>.
    ///   4. Otherwise try <c>{Base(12)}.NNN</c> for NNN = 001 … 999.
    ///   5. If all are taken, fall back to <c>{Base(12)}.999</c>.
    /// </summary>
    public static string DeriveCbmFileNameFromPcFilename(
        string pcFileNameOrPath,
        Func<string, bool>? isNameTaken = null)
    {
        // With no callback, every name counts as free, so the first candidate is always returned.
        isNameTaken ??= _ => false;

        // 1. Extract basename and extension.
        string pcName = Path.GetFileName(pcFileNameOrPath);
        // An input ending in a directory separator gives an empty pcName. The base then becomes 12
        // spaces, and the extension is empty.
        string base_ = Path.GetFileNameWithoutExtension(pcName);
        // GetExtension includes the dot. For example, "game.prg" gives ".prg" (4 characters), so
        // the extension limit of 1 to 4 allows a dot plus up to 3 characters.
        string ext   = Path.GetExtension(pcName);

        // 2. Truncate or pad base to 12 characters.
        string baseTruncated = base_.Length >= 12 ? base_.Substring(0, 12) : base_.PadRight(12);

        // 3. Try {Base}{Ext} if the PC name fits in 16 chars and isn't taken.
        if (pcName.Length <= 16 && ext.Length >= 1 && ext.Length <= 4 && !isNameTaken(pcName))
        {
            // Base and extension together are at most 16 characters, which fits the file name
            // field. For example, "game.prg" gives "game" plus 8 spaces plus ".prg", which is 16
            // characters.
            string attempt = baseTruncated + ext;
            if (!isNameTaken(attempt)) return attempt;
        }

        // 4. Fall back to {Base(12)}.001..999
        for (int i = 1; i <= 999; i++)
        {
            // For example, a base of 12 characters plus ".001" gives 16 characters, always within
            // the 16-character limit.
            string attempt = $"{baseTruncated}.{i:D3}";
            if (!isNameTaken(attempt)) return attempt;
        }

        // 5. All exhausted — return highest suffix.
        return baseTruncated + ".999";
    }
}

/// <summary>
/// Thrown by CbmFormatConstraints when byte input fails the CBM format rules.
/// Callers should treat this as a user input error.
/// </summary>
public class CbmConstraintViolationException : ArgumentException
{
    /// <summary>
    /// This derives from ArgumentException, so callers catching ArgumentException also catch these
    /// format violations.
    /// </summary>
    public CbmConstraintViolationException(string message) : base(message) { }
}

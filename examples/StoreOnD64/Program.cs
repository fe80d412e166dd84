// Example: store a host file on a D64 image and list the disk like a 1541 does.
// Usage: StoreOnD64 <image.d64> <host file>
// The image is created blank when it does not exist, else opened and added to.
using C64UManager.Core.Disk;

if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: StoreOnD64 <image.d64> <host file>");
    return 1;
}
string imagePath = args[0], hostPath = args[1];

var writer = File.Exists(imagePath)
    ? new D64Writer(File.ReadAllBytes(imagePath))
    : D64Writer.CreateBlank(35, Petscii.FromAscii("EXAMPLE DISK"), Petscii.FromAscii("EX"));

var existing = D64Image.Open(writer.ToBytes()).Entries;
string cbmName = CbmFormatConstraints.DeriveCbmFileNameFromPcFilename(hostPath,
    name => existing.Any(e => CbmFormatConstraints.NamesEqual(e.NameBytes, Petscii.FromAscii(name))));
writer.WriteFile(Petscii.FromAscii(cbmName), CbmFileType.PRG, File.ReadAllBytes(hostPath));
File.WriteAllBytes(imagePath, writer.ToBytes());

var disk = D64Image.Open(writer.ToBytes());
Console.WriteLine($"0 \"{Petscii.ToAscii(disk.DiskNameBytes)}\" {Petscii.ToAscii(disk.DiskIdBytes)}");
foreach (var entry in disk.Entries)
{
    string name = "\"" + entry.Name + "\"";
    Console.WriteLine($"{entry.SizeBlocks,-5}{name,-19}{entry.TypeString.ToUpperInvariant()}");
}
Console.WriteLine($"{disk.BlocksFree} BLOCKS FREE.");
return 0;

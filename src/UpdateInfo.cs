/*
 * Holds a file list for updates, each entry with a name, checksum and size.
 */
namespace SelnoFen
{
    public class UpdateInfo
    {
        public UpdateFile[] files { get; set; }
    }

    public class UpdateFile
    {
        public string name { get; set; }
        public string checksum { get; set; }
        public long size { get; set; }
    }
}

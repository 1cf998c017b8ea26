// Stand-in for LORVIVIO.ManagedRage.Packfile, the engine's archive reader: here the archive is a
// zip file.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace LORVIVIO.ManagedRage
{
    public class Packfile
    {
        private List<ZipArchiveEntry> entries = new List<ZipArchiveEntry>();

        /// <summary>
        /// False when the file is missing or is not a readable archive.
        /// </summary>
        public bool Load(string path)
        {
            try
            {
                using (ZipArchive archive = new ZipArchive(File.OpenRead(path)))
                {
                    entries = archive.Entries.ToList();
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }

        /// <summary>
        /// The entry of that name, ignoring case, or null.
        /// </summary>
        public ZipArchiveEntry FindEntry(string name)
        {
            return entries.FirstOrDefault(e => String.Equals(e.FullName, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}

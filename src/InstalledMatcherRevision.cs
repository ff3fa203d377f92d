/*
 * Reads the revision number of the installed mode from its workshop packages. Read asks
 * Steam.InspectForWorkshop for the workshop folder, then tries each top-level .vpk file there in
 * the order the file system lists them. It returns the first positive client_version found in a
 * matcher_config text entry. Zero means there is no workshop folder, no such entry or no usable
 * number, while a malformed package throws and ends the search.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SelreRa {
    public static class InstalledMatcherRevision {
        /// <summary>
        /// Uses the built-in workshop id; the overload below takes any other id.
        /// </summary>
        public static int Read(string selectedSteam) { return Read(selectedSteam, Game.WorkshopId); }
        internal static int Read(string selectedSteam, string workshopId) {
            Installation installation = Steam.InspectForWorkshop(selectedSteam, workshopId);
            if (!installation.WorkshopPresent) return 0;
            // The listing is not sorted, so when several packages carry a revision, whichever is
            // listed first wins.
            foreach (string vpk in Directory.EnumerateFiles(installation.WorkshopDirectory, "*.vpk", SearchOption.TopDirectoryOnly)) { int revision = ReadVpk(vpk); if (revision > 0) return revision; }
            return 0;
        }

        /// <summary>
        /// Decodes the collected bytes as UTF-8 and caps a string at 1024 bytes.
        /// </summary>
        static string Word(BinaryReader reader) {
            using (MemoryStream bytes = new MemoryStream()) {
                while (true) {
                    byte value = reader.ReadByte();
                    if (value == 0) return Encoding.UTF8.GetString(bytes.ToArray());
                    if (bytes.Length >= 1024) throw new InvalidDataException("Invalid VPK tree entry");
                    bytes.WriteByte(value);
                }
            }
        }

        static int ReadVpk(string path) {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8)) {
                // Files that are too short or carry another signature return 0 instead of
                // throwing, so a foreign .vpk is simply skipped. The length check comes first so
                // the signature read cannot run past the end of the file.
                if (stream.Length < 12 || reader.ReadUInt32() != 0x55aa1234u) return 0;
                uint version = reader.ReadUInt32(), directoryBytes = reader.ReadUInt32();
                int headerBytes = version == 2 ? 28 : version == 1 ? 12 : 0;
                // Only versions 1 and 2 are accepted, and the tree must be at most 32 MiB and fit
                // inside the file.
                if (headerBytes == 0 || directoryBytes > 32u << 20 || headerBytes + (long)directoryBytes > stream.Length) throw new InvalidDataException("Invalid VPK directory");
                stream.Position = headerBytes;
                byte[] directory = reader.ReadBytes((int)directoryBytes);
                using (MemoryStream memory = new MemoryStream(directory))
                using (BinaryReader tree = new BinaryReader(memory, Encoding.UTF8)) {
                    string extension;
                    while ((extension = Word(tree)).Length > 0) {
                        string folder;
                        while ((folder = Word(tree)).Length > 0) {
                            string name;
                            while ((name = Word(tree)).Length > 0) {
                                tree.ReadUInt32();
                                ushort preload = tree.ReadUInt16(), archive = tree.ReadUInt16();
                                uint offset = tree.ReadUInt32(), length = tree.ReadUInt32();
                                if (tree.ReadUInt16() != ushort.MaxValue || tree.BaseStream.Position + preload > directory.Length) throw new InvalidDataException("Invalid VPK entry");
                                // The inline bytes are read for every entry, which also moves the
                                // tree on to the next name.
                                byte[] preloaded = tree.ReadBytes(preload);
                                if (extension == "txt" && folder == "scripts/npc" && name == "matcher_config") {
                                    // The entry's data is counted from the end of the tree, in
                                    // this same file.
                                    long dataOffset = headerBytes + directoryBytes + offset;
                                    // The entry must be stored in this file rather than in a
                                    // numbered archive, and it may be at most 64 KiB including its
                                    // inline part.
                                    if (archive != 0x7fff || length + preload > 65536u || dataOffset < 0 || dataOffset + length > stream.Length) throw new InvalidDataException("Invalid matcher configuration entry");
                                    stream.Position = dataOffset;
                                    byte[] data = reader.ReadBytes((int)length);
                                    // The inline bytes come first, then the stored bytes.
                                    string text = Encoding.UTF8.GetString(preloaded) + Encoding.UTF8.GetString(data);
                                    // Takes the first quoted value of 1 to 9 digits after
                                    // "client_version", so "client_version"  "42" yields 42, and
                                    // nine digits always fit in an int. The first matching entry
                                    // ends the scan even when it yields 0.
                                    Match match = Regex.Match(text, "\"client_version\"\\s*\"([0-9]{1,9})\"");
                                    return match.Success && int.TryParse(match.Groups[1].Value, out int revision) && revision > 0 ? revision : 0;
                                }
                            }
                        }
                    }
                }
            }
            return 0;
        }
    }
}

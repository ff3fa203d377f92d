/*
 * Finds the match-ready sound in the game's package directory and turns it into a playable WAV
 * byte array. ReadWave passes the installation folder to ReadResource, which walks the directory
 * tree of the package. ReadResource copies the entry's bytes from the directory file or from a
 * numbered archive. DecodePcmWave then checks the resource header and wraps its PCM samples in a
 * RIFF header. An empty path, a missing directory file or an absent entry gives null, while
 * malformed or unsupported data throws.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;

namespace SelreRa {
    internal static class ReadyCheckSound {
        internal static byte[] ReadWave(string dotaDirectory) {
            if (string.IsNullOrEmpty(dotaDirectory)) return null;
            // The package sits two folder levels below the installation directory, and its
            // directory file is the first one opened.
            byte[] sound = ReadResource(Path.Combine(dotaDirectory, "game", "dota"));
            return sound == null ? null : DecodePcmWave(sound);
        }
        /// <summary>
        /// The sharing flags let another process keep the file open for writing or deletion while
        /// it is read.
        /// </summary>
        static FileStream OpenRead(string path) { return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete); }
        /// <summary>
        /// Walks the directory file as three nested lists (extension, then folder path, then file
        /// name), each ended by an empty string. Returns the bytes of the wanted entry, or null if
        /// the tree ends without it.
        /// </summary>
        static byte[] ReadResource(string directory) {
            string directoryPath = Path.Combine(directory, "pak01_dir.vpk");
            if (!File.Exists(directoryPath)) return null;
            using (BinaryReader reader = new BinaryReader(OpenRead(directoryPath), Encoding.UTF8)) {
                // A wrong signature throws instead of returning null, so a damaged directory file
                // is reported rather than treated as absent.
                if (reader.ReadUInt32() != 1437209140) throw new InvalidDataException("Invalid Dota VPK signature.");
                uint version = reader.ReadUInt32(), treeSize = reader.ReadUInt32();
                // Only versions 1 and 2 are understood, with 12-byte and 28-byte headers. The tree
                // starts right after the header, and end marks the first byte after the tree,
                // where the data kept in the directory file itself begins.
                int headerSize = version == 1 ? 12 : version == 2 ? 28 : 0;
                long end = headerSize + (long)treeSize;
                // The tree is capped at 32 MiB and must fit inside the file, so the int cast below
                // cannot overflow.
                if (headerSize == 0 || treeSize > 32u << 20 || end > reader.BaseStream.Length) throw new InvalidDataException("Invalid Dota VPK directory.");
                reader.BaseStream.Position = headerSize;
                using (BinaryReader tree = new BinaryReader(new MemoryStream(reader.ReadBytes((int)treeSize)), Encoding.UTF8)) {
                    string extension, path, name;
                    while ((extension = Word(tree)).Length > 0) {
                        while ((path = Word(tree)).Length > 0) {
                            while ((name = Word(tree)).Length > 0) {
                                // These four bytes are skipped without any check.
                                tree.ReadUInt32();
                                // The preloadSize bytes stored right after the entry form the
                                // start of the file's contents.
                                int preloadSize = tree.ReadUInt16();
                                int archive = tree.ReadUInt16();
                                uint offset = tree.ReadUInt32(), length = tree.ReadUInt32();
                                // Every entry must end with 0xffff and its inline bytes must fit
                                // in the tree; otherwise the walk stops with an exception.
                                if (tree.ReadUInt16() != 0xffff || tree.BaseStream.Position + preloadSize > tree.BaseStream.Length) throw new InvalidDataException("Invalid Dota VPK entry.");
                                if (extension == "vsnd_c" && path == "sounds/ui/stingers" && name == "match_ready_no_focus") {
                                    // Caps the sound at 2 MiB including the inline bytes. The sum
                                    // is taken as long, so a huge length cannot wrap.
                                    if (length > 2097152u || preloadSize + (long)length > 2097152) throw new InvalidDataException("Dota ready sound is too large.");
                                    // Example: 100 inline bytes and a length of 5000 give a
                                    // 5100-byte buffer, with bytes 0 to 99 from the tree and bytes
                                    // 100 to 5099 from the archive.
                                    byte[] sound = new byte[preloadSize + (int)length];
                                    ReadExactly(tree.BaseStream, sound, 0, preloadSize);
                                    // An entry held entirely inline needs no archive read.
                                    if (length == 0) return sound;
                                    // With index 32767 the remaining bytes are read from the
                                    // directory file itself, with offset counted from end.
                                    if (archive == 32767) {
                                        reader.BaseStream.Position = end + offset;
                                        ReadExactly(reader.BaseStream, sound, preloadSize, (int)length);
                                    } else {
                                        // Any other index names a sibling archive with a
                                        // three-digit number, so index 7 opens pak01_007.vpk. A
                                        // missing archive file throws from the FileStream
                                        // constructor.
                                        string archivePath = "pak01_" + archive.ToString("D3", CultureInfo.InvariantCulture) + ".vpk";
                                        using (FileStream stream = OpenRead(Path.Combine(directory, archivePath))) {
                                            stream.Position = offset;
                                            ReadExactly(stream, sound, preloadSize, (int)length);
                                        }
                                    }
                                    return sound;
                                }
                                // Entries that do not match skip their inline bytes, so the next
                                // Word starts at the next name.
                                tree.BaseStream.Position += preloadSize;
                            }
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Reads one zero-terminated string, turning each byte into one char without UTF-8
        /// decoding, which is enough for the ASCII names compared above. Up to 1024 characters are
        /// accepted and a longer string throws. A tree that ends before a terminator makes ReadByte
        /// throw EndOfStreamException.
        /// </summary>
        static string Word(BinaryReader reader) {
            StringBuilder text = new StringBuilder(); byte value;
            while ((value = reader.ReadByte()) != 0) {
                if (text.Length == 1024) throw new InvalidDataException("Invalid Dota VPK path.");
                text.Append((char)value);
            }
            return text.ToString();
        }
        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked. A zero read before count is
        /// filled means the file is shorter than the entry claims, and throws. A count of zero
        /// reads nothing.
        /// </summary>
        static void ReadExactly(Stream stream, byte[] data, int offset, int count) {
            while (count > 0) {
                int read = stream.Read(data, offset, count);
                if (read == 0) throw new EndOfStreamException();
                offset += read; count -= read;
            }
        }
        /// <summary>Converts Dota's uncompressed VSND PCM wrapper to the RIFF WAV accepted by SoundPlayer.</summary>
        static byte[] DecodePcmWave(byte[] sound) {
            // RIFF, WAVE, FMT and DATA are the chunk tags written into the output, each as a
            // little-endian uint, and BLOCK_DATA is the block type searched for.
            const uint RIFF = 1179011410, WAVE = 1163280727, FMT = 544501094, DATA = 1635017060, BLOCK_DATA = 1096040772;
            const long PcmLengthOffset = 28L;
            const int MinimumDataSize = 32;
            using (BinaryReader reader = new BinaryReader(new MemoryStream(sound))) {
                // The header gives the size of the resource proper and then two fields that must
                // be 12 and 1. It ends with the block table offset, counted from byte 8, and the
                // number of 12-byte table entries.
                uint total = reader.ReadUInt32();
                ushort offset = reader.ReadUInt16(), blocks = reader.ReadUInt16();
                long blockPosition = 8 + reader.ReadUInt32();
                uint blockCount = reader.ReadUInt32();
                // These checks keep the block table inside the resource, and the products are
                // taken as long so a large count cannot overflow.
                if (offset != 12 || blocks != 1 || total > sound.Length || blockPosition < 16 || blockPosition + blockCount * 12L > total) throw new InvalidDataException("Unsupported Dota ready sound header.");
                reader.BaseStream.Position = blockPosition;
                for (int i = 0; i < blockCount; i++) {
                    uint type = reader.ReadUInt32();
                    // The data offset is relative to the position of its own field. An entry at
                    // byte 16 has its offset field at byte 20, so a stored 40 points to byte 60.
                    // Both values are read before any seek, so a skipped block leaves the stream
                    // at the next entry.
                    long dataOffset = reader.BaseStream.Position + reader.ReadUInt32(), dataLength = reader.ReadUInt32();
                    if (type != BLOCK_DATA) continue;
                    // The data must hold at least 32 bytes, since the PCM length is read at its
                    // byte 28. It must also start after the block table and end within the
                    // resource.
                    if (dataLength < MinimumDataSize || dataOffset < blockPosition + blockCount * 12L || dataOffset + dataLength > total) throw new InvalidDataException("Invalid Dota ready sound data.");
                    reader.BaseStream.Position = dataOffset;
                    // The low 14 bits of descriptor must equal one accepted value, and the next 16
                    // bits give sampleRate, the output's sample rate.
                    uint descriptor = reader.ReadUInt32(), sampleRate = (descriptor >> 14) & 0xffff;
                    reader.BaseStream.Position = dataOffset + PcmLengthOffset;
                    uint pcmLength = reader.ReadUInt32();
                    // The PCM length must be a positive multiple of 4, the size of one 16-bit
                    // stereo frame. The samples must fill the buffer exactly from total to its
                    // end, so a trailing or missing byte is rejected.
                    if ((descriptor & 0x3fff) != 0x1941 || sampleRate == 0 || pcmLength == 0 || pcmLength % 4 != 0 || (long)total + pcmLength != sound.Length) throw new InvalidDataException("Unsupported Dota ready sound format.");
                    using (MemoryStream output = new MemoryStream()) using (BinaryWriter writer = new BinaryWriter(output)) {
                        // The RIFF size counts everything after its own field: 4 bytes of WAVE, 24
                        // of fmt chunk and 8 of data header make 36. So 400000 PCM bytes give
                        // 400036 here and a 400044-byte WAV.
                        writer.Write(RIFF); writer.Write(pcmLength + 36u); writer.Write(WAVE); writer.Write(FMT); writer.Write(16u);
                        // The fmt chunk declares format 1, 2 channels, frames per second, a byte
                        // rate of sampleRate × 4, a block align of 4 and 16 bits, which is
                        // uncompressed 16-bit stereo PCM.
                        writer.Write((ushort)1); writer.Write((ushort)2); writer.Write(sampleRate); writer.Write(sampleRate * 4u); writer.Write((ushort)4); writer.Write((ushort)16);
                        // The samples are copied unchanged from the tail of the input, and only
                        // the first DATA block is used.
                        writer.Write(DATA); writer.Write(pcmLength); writer.Write(sound, (int)total, (int)pcmLength);
                        return output.ToArray();
                    }
                }
            }
            // Reached when the table has no DATA block, including when blockCount is zero.
            throw new InvalidDataException("Dota ready sound has no DATA block.");
        }
    }
}

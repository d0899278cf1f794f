/*
 * Opens an STFS package and, in the constructor, reads its header and walks the file-table blocks
 * into a list of entries that every later read uses. A file's bytes are found by turning block
 * numbers into offsets that skip the hash tables placed between data blocks (BlockOffset). Unless
 * an entry is marked consecutive, the next block comes from the level-0 hash table (NextBlock,
 * Table). ReadFile returns one root file in memory, and Extract rebuilds the folder tree under a
 * destination. The stream stays open until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Outrun.Setup {
    // Reads the files out of an Xbox 360 content package (an STFS volume): the header, the hash
    // tables that chain a file's blocks, and the file table that names the files and folders.
    internal sealed class StfsPackage : IDisposable {
        /// <summary>
        /// Index is the slot's position across all file-table blocks, 0x40 per block, and is the
        /// number that other entries' Parent holds; Parent 0xFFFF marks the root.
        /// </summary>
        sealed class Entry { internal int Index, Parent, FirstBlock; internal long Size; internal string Name; internal bool Folder, Consecutive; }

        readonly FileStream stream;
        readonly long first;
        /// <summary>
        /// shift is 1 when each hash table is kept twice, which doubles every skipped table span;
        /// top is the highest table level in use; step0 and step1 are table block numbers used in
        /// Level1 and NextBlock.
        /// </summary>
        readonly int shift, top, separation, step0, step1;
        readonly List<Entry> entries = new List<Entry>();

        internal StfsPackage(string path, bool writable) {
            stream = new FileStream(path, FileMode.Open, writable ? FileAccess.ReadWrite : FileAccess.Read, FileShare.Read);
            // A constructor that throws hands back no object to dispose, so the catch below closes
            // the stream itself.
            try {
                byte[] header = Read(0, 0x39D);
                string magic = Encoding.ASCII.GetString(header, 0, 4);
                if (magic != "CON " && magic != "LIVE" && magic != "PIRS") throw new InvalidDataException("This file is not an Xbox 360 package.");
                // Rounded up to a 0x1000 boundary: the 0x971 that StfsBuilder writes becomes
                // 0x1000.
                first = (BigEndian(header, 0x340, 4) + 0xFFF) & ~0xFFFL;
                separation = header[0x37B];
                // Bit 0 set means one copy of each table (shift 0). StfsBuilder writes 1 or 2 for
                // the two cases.
                shift = (separation & 1) == 0 ? 1 : 0;
                step0 = shift == 0 ? 0xAB : 0xAC; step1 = shift == 0 ? 0x718F : 0x723A;
                long allocated = BigEndian(header, 0x395, 4);
                // The allocated block count picks the levels: at most 0xAA gives top 0, at most
                // 0x70E4 gives top 1, more gives top 2.
                top = allocated <= 0xAA ? 0 : allocated <= 0x70E4 ? 1 : 2;
                // These fields are little-endian, unlike the big-endian ones above. File-table
                // blocks after the first are followed with NextBlock, like any chained file.
                int tableBlocks = header[0x37C] | header[0x37D] << 8;
                int block = header[0x37E] | header[0x37F] << 8 | header[0x380] << 16;
                for (int t = 0; t < tableBlocks; t++, block = NextBlock(block)) {
                    byte[] data = Read(BlockOffset(block), 0x1000);
                    for (int slot = 0; slot < 0x40; slot++) {
                        // The low six bits of byte 0x28 are the name length. A length of 0 marks
                        // an empty slot, which is skipped but still uses up its Index.
                        int at = slot * 0x40, length = data[at + 0x28] & 0x3F;
                        if (length == 0) continue;
                        if (length > 0x28) throw new InvalidDataException("The package's file table is damaged.");
                        entries.Add(new Entry {
                            Index = t * 0x40 + slot, Name = Encoding.ASCII.GetString(data, at, length),
                            Folder = (data[at + 0x28] & 0x80) != 0, Consecutive = (data[at + 0x28] & 0x40) != 0,
                            FirstBlock = data[at + 0x2F] | data[at + 0x30] << 8 | data[at + 0x31] << 16,
                            Parent = (int)BigEndian(data, at + 0x32, 2), Size = BigEndian(data, at + 0x34, 4)
                        });
                    }
                }
            } catch { stream.Dispose(); throw; }
        }

        public void Dispose() { stream.Dispose(); }

        static long BigEndian(byte[] data, int at, int count) { long v = 0; for (int i = 0; i < count; i++) v = v << 8 | data[at + i]; return v; }

        byte[] Read(long offset, int count) {
            // Range is checked before seeking, so a bad offset or a cut-off file becomes
            // InvalidDataException instead of a short read.
            if (offset < 0 || offset + count > stream.Length) throw new InvalidDataException("The package is damaged or incomplete.");
            var data = new byte[count];
            stream.Position = offset;
            // Stream.Read may return fewer bytes than asked for. A return of 0 before count means
            // the file ended.
            for (int done = 0, got; done < count; done += got)
                if ((got = stream.Read(data, done, count - done)) <= 0) throw new InvalidDataException("The package is damaged or incomplete.");
            return data;
        }

        // Where data block n sits: the hash tables before it are skipped.
        long BlockOffset(int n) {
            // Example with shift 0: n = 1 gives b = 1 + 1 = 2, so the offset is first + 0x2000,
            // which is where StfsBuilder puts block 1 when it writes one table.
            long b = n + (((n + 0xAA) / 0xAA) << shift);
            if (n >= 0xAA) b += ((n + 0x70E4) / 0x70E4) << shift;
            if (n >= 0x70E4) b += 1 << shift;
            return first + (b << 12);
        }

        // A hash table's address. With two copies of each table (shift 1) the second is taken when
        // the level above marks it active: bit 1 of block separation for the top table, else bit
        // 0x40 of the status byte of its entry in the table one level up.
        long Table(long block, int level, int n) {
            long at = first + (block << 12);
            if (shift == 0) return at;
            bool second;
            if (level == top) second = (separation & 2) != 0;
            else {
                // The parent entry is (n / 0xAA) % 0xAA in the level-1 table for level 0, or n /
                // 0x70E4 in the level-2 table for level 1. The recursion ends at top.
                long parent = level == 0 ? Table(Level1(n), 1, n) + (n / 0xAA) % 0xAA * 0x18 : Table(step1, 2, n) + n / 0x70E4 * 0x18;
                second = (Read(parent + 20, 1)[0] & 0x40) != 0;
            }
            return second ? at + 0x1000 : at;
        }

        long Level1(int n) { return n < 0x70E4 ? step0 : (1 << shift) + (long)(n / 0x70E4) * step1; }

        int NextBlock(int n) {
            long h0 = n < 0xAA ? 0 : (long)(n / 0xAA) * step0 + (((n / 0x70E4) + 1) << shift) + (n >= 0x70E4 ? 1 << shift : 0);
            // The next block is 3 big-endian bytes at +21 of n's 0x18-byte entry. In the sample,
            // track.bin in blocks 6, 4 and 5 reads 4 at entry 6 and 5 at entry 4.
            return (int)BigEndian(Read(Table(h0, 0, n) + (n % 0xAA) * 0x18 + 21, 3), 0, 3);
        }

        void Copy(Entry file, Stream output, Action<long> progress, CancellationToken cancel) {
            int block = file.FirstBlock;
            // Size alone ends the loop. For 9000 bytes it copies 4096, 4096 and then 808, and it
            // asks for a next block only while more than 0x1000 bytes remain, so the chain's end
            // marker is never read. Size 0 reads nothing.
            for (long left = file.Size; left > 0; left -= 0x1000) {
                cancel.ThrowIfCancellationRequested();
                int count = (int)Math.Min(left, 0x1000);
                output.Write(Read(BlockOffset(block), count), 0, count);
                if (progress != null) progress(count);
                if (left > 0x1000) block = file.Consecutive ? block + 1 : NextBlock(block);
            }
        }

        // A file in the package's root.
        internal byte[] ReadFile(string name) {
            // Only root entries match, compared without case, and the first match wins.
            Entry file = entries.FirstOrDefault(e => !e.Folder && e.Parent == 0xFFFF && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            if (file == null) throw new FileNotFoundException("The package holds no " + name + ".", name);
            using (var output = new MemoryStream()) { Copy(file, output, null, CancellationToken.None); return output.ToArray(); }
        }

        // The entry's path below the package root, its folders named by the path indicators.
        string RelativePath(Entry entry) {
            var parts = new List<string>();
            // A parent chain longer than the entry count must loop, and a parent that is missing
            // or is not a folder gives null; both count as damage.
            for (Entry e = entry; ; e = entries.FirstOrDefault(p => p.Index == e.Parent && p.Folder)) {
                if (e == null || parts.Count > entries.Count) throw new InvalidDataException("The package's file table is damaged.");
                Paths.CheckName(e.Name); parts.Insert(0, e.Name);
                if (e.Parent == 0xFFFF) return string.Join("\\", parts);
            }
        }

        internal void Extract(string dest, Action<int, string> report, CancellationToken cancel) {
            Directory.CreateDirectory(dest);
            // The total is at least 1, so the percent never divides by zero. The sample totals
            // 14006 bytes, so its first 4096 bytes report 29.
            long total = Math.Max(1, entries.Where(e => !e.Folder).Sum(e => (long)e.Size)), done = 0;
            int shown = 0;
            report(0, "Reading the package");
            // Folders are made first, so empty ones exist too. Paths.Child keeps every path inside
            // dest.
            foreach (Entry folder in entries.Where(e => e.Folder)) Directory.CreateDirectory(Paths.Child(dest, RelativePath(folder)));
            foreach (Entry file in entries.Where(e => !e.Folder)) {
                cancel.ThrowIfCancellationRequested();
                string target = Paths.Child(dest, RelativePath(file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // CreateNew throws if the file exists, so two entries with the same path fail
                // instead of overwriting.
                using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
                    Copy(file, output, delegate (long count) {
                        done += count;
                        int percent = (int)(done * 100 / total);
                        if (percent != shown) report(shown = percent, file.Name);
                    }, cancel);
            }
            // Makes sure a final 100 is reported, for example when every file is empty.
            if (shown != 100) report(100, "Package read");
        }
    }
}

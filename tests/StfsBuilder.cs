using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Outrun.Tests {
    // Writes a small STFS package: one table level, the file table in block 0, each hash table
    // kept once (block separation 1) or twice with the second copy active (block separation 2). Files are laid out in the blocks given, and a file whose
    // blocks are not consecutive is chained through the hash table's next-block fields.
    sealed class StfsBuilder {
        readonly List<Tuple<string, int, bool, byte[], int[]>> entries = new List<Tuple<string, int, bool, byte[], int[]>>();

        internal int Folder(string name, int parent = 0xFFFF) { entries.Add(Tuple.Create(name, parent, true, (byte[])null, new int[0])); return entries.Count - 1; }
        internal void File(string name, byte[] data, int[] blocks, int parent = 0xFFFF) { entries.Add(Tuple.Create(name, parent, false, data, blocks)); }

        internal byte[] Build(string magic = "CON ", bool twoCopies = false) {
            const int first = 0x1000;
            int tables = twoCopies ? 2 : 1;
            int allocated = 1;
            foreach (var e in entries) foreach (int b in e.Item5) allocated = Math.Max(allocated, b + 1);
            var image = new byte[first + (allocated + tables) * 0x1000];
            Encoding.ASCII.GetBytes(magic).CopyTo(image, 0);
            BigEndian(image, 0x340, 0x971, 4);
            image[0x379] = 0x24; image[0x37B] = (byte)(twoCopies ? 2 : 1);
            image[0x37C] = 1; // one file table block, block 0
            BigEndian(image, 0x395, allocated, 4);
            for (int k = 0; k < entries.Count; k++) {
                var e = entries[k]; int at = first + tables * 0x1000 + k * 0x40; int[] blocks = e.Item5;
                Encoding.ASCII.GetBytes(e.Item1).CopyTo(image, at);
                bool consecutive = true;
                for (int i = 1; i < blocks.Length; i++) consecutive &= blocks[i] == blocks[i - 1] + 1;
                image[at + 0x28] = (byte)(e.Item1.Length | (e.Item3 ? 0x80 : 0) | (consecutive && !e.Item3 ? 0x40 : 0));
                LittleEndian(image, at + 0x29, blocks.Length); LittleEndian(image, at + 0x2C, blocks.Length);
                LittleEndian(image, at + 0x2F, blocks.Length > 0 ? blocks[0] : 0);
                BigEndian(image, at + 0x32, e.Item2, 2);
                if (e.Item3) continue;
                BigEndian(image, at + 0x34, e.Item4.Length, 4);
                for (int i = 0; i < blocks.Length; i++) {
                    int count = Math.Min(0x1000, e.Item4.Length - i * 0x1000);
                    Array.Copy(e.Item4, i * 0x1000, image, first + (blocks[i] + tables) * 0x1000, count);
                    BigEndian(image, first + (tables - 1) * 0x1000 + blocks[i] * 0x18 + 21, i + 1 < blocks.Length ? blocks[i + 1] : 0xFFFFFF, 3);
                }
            }
            return image;
        }

        static void BigEndian(byte[] b, int at, long v, int n) { for (int i = n - 1; i >= 0; i--, v >>= 8) b[at + i] = (byte)v; }
        static void LittleEndian(byte[] b, int at, int v) { b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); b[at + 2] = (byte)(v >> 16); }

        internal static byte[] Bytes(int count, int seed) { var data = new byte[count]; new Random(seed).NextBytes(data); return data; }

        // default.xex and a second root file in consecutive blocks, a chained file in a folder.
        internal static StfsBuilder Sample() {
            var b = new StfsBuilder();
            b.File("default.xex", Bytes(5000, 1), new[] { 1, 2 });
            b.File("title.txt", Encoding.ASCII.GetBytes("OutRun"), new[] { 3 });
            int folder = b.Folder("media");
            b.File("track.bin", Bytes(9000, 2), new[] { 6, 4, 5 }, folder);
            return b;
        }
    }
}

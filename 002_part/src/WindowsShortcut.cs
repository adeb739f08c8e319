/*
 * Writes and reads a minimal Windows shell link (.lnk) file that points at a local path. Save
 * writes a fixed header, then a link-info block holding the target twice, once in the default code
 * page and once in UTF-16, and then the working directory as a counted UTF-16 string. Target skips
 * to that link-info block and returns the stored path, or null when there is none. The tests use
 * Target to check where a shortcut points.
 */
using System;
using System.IO;
using System.Text;

internal static class WindowsShortcut {
    internal static void Save(string lnk, string target, string workingDirectory) {
        byte[] ansi = Encoding.Default.GetBytes(target), wide = Encoding.Unicode.GetBytes(target);
        // Offsets are relative to the start of the link-info block. A 10-character ASCII target
        // gives local 53, suffix 64, localUnicode 65 and suffixUnicode 87, for a block size of 89.
        int local = 0x24 + 0x11, suffix = local + ansi.Length + 1, localUnicode = suffix + 1, suffixUnicode = localUnicode + wide.Length + 2;
        using (BinaryWriter w = new BinaryWriter(File.Create(lnk))) {
            w.Write(0x4C); w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray()); w.Write(0x2 | 0x10 | 0x80); w.Write(0); w.Write(new byte[24]); w.Write(0); w.Write(0); w.Write(1); w.Write((ushort)0); w.Write(new byte[10]);
            foreach (int v in new[] { suffixUnicode + 2, 0x24, 1, 0x24, local, 0, suffix, localUnicode, suffixUnicode }) w.Write(v);
            w.Write(0x11); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);
            w.Write(ansi); w.Write((byte)0); w.Write((byte)0); w.Write(wide); w.Write((ushort)0); w.Write((ushort)0);
            w.Write((ushort)workingDirectory.Length); w.Write(Encoding.Unicode.GetBytes(workingDirectory)); w.Write(0);
        }
    }
    internal static string Target(string lnk) {
        using (BinaryReader r = new BinaryReader(File.OpenRead(lnk))) {
            // These skips cover the 76-byte (0x4C) header, reading only its flags field.
            r.ReadBytes(20); uint flags = r.ReadUInt32(); r.ReadBytes(52);
            if ((flags & 0x1) != 0) r.ReadBytes(r.ReadUInt16());
            if ((flags & 0x2) == 0) return null;
            // The block's first int is its own size, so the stream is rewound and the whole block
            // is read, size field included, because its stored offsets count from its start.
            long start = r.BaseStream.Position; int size = r.ReadInt32(); r.BaseStream.Position = start; byte[] info = r.ReadBytes(size);
            if ((BitConverter.ToInt32(info, 8) & 1) == 0) return null;
            // A header size below 0x24 means there are no Unicode offset fields, so the ANSI path
            // is read up to its zero byte. Save writes 0x24, so its files take the Unicode branch
            // below.
            if (BitConverter.ToInt32(info, 4) < 0x24) { int a = BitConverter.ToInt32(info, 16); return Encoding.Default.GetString(info, a, Array.IndexOf(info, (byte)0, a) - a); }
            int o = BitConverter.ToInt32(info, 28), e = o;
            while (info[e] != 0 || info[e + 1] != 0) e += 2;
            return Encoding.Unicode.GetString(info, o, e - o);
        }
    }
}

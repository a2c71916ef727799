// Stand-in for the chip, a device that can't be had here. It speaks the upload protocol that ImageUpload writes and
// reads, on standard input and output (stubs/chip/start puts it behind a pty), and stores each image or font it is
// sent in the output folder named on its command line. Every answer comes from what was received.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

static class Chip
{
    const byte RESP_DONE = 0xB2;
    const byte RESP_FAIL = 0xB3;

    // One kind of item: images take commands 0xA0 to 0xA5, fonts 0xC0 to 0xC5.
    class Item
    {
        public string kind;
        public int[] announced = new int[2];                              // 0 metadata, 1 data
        public List<byte>[] received = { new List<byte>(), new List<byte>() };
        public byte[] meta;
    }

    static void Main(string[] args)
    {
        string outDir = args[0];
        Directory.CreateDirectory(outDir);
        var items = new Dictionary<int, Item> { [0xA0] = new Item { kind = "image" }, [0xC0] = new Item { kind = "font" } };
        Stream input = Console.OpenStandardInput();
        Stream output = Console.OpenStandardOutput();

        var encoded = new List<byte>();
        int b;
        while ((b = input.ReadByte()) >= 0)
        {
            if (b != 0)
            {
                encoded.Add((byte)b);
                continue;
            }

            // Frame: [cmd][seq][payload...][crc8]
            byte[] frame = CobsDecode(encoded);
            encoded.Clear();
            if (frame.Length < 2) continue;

            byte cmd = frame[0];
            bool ok = frame.Length >= 3 && Crc8(frame, frame.Length - 1) == frame[frame.Length - 1]
                && items.TryGetValue(cmd & 0xF0, out Item item) && (cmd & 0x0F) <= 5
                && Take(item, cmd & 0x0F, frame.Skip(2).Take(frame.Length - 3).ToArray(), outDir);

            byte[] answer = { ok ? RESP_DONE : RESP_FAIL, frame[1], 0 };
            answer[2] = Crc8(answer, 2);
            byte[] reply = CobsEncode(answer);
            output.Write(reply, 0, reply.Length);
            output.Flush();
        }
    }

    // Steps 0-2 are META_BEGIN, META_CHUNK, META_SAVE; 3-5 the same for the data.
    static bool Take(Item item, int step, byte[] payload, string outDir)
    {
        int part = step / 3;
        List<byte> got = item.received[part];
        switch (step % 3)
        {
            case 0:
                if (payload.Length != 2 && payload.Length != 4) return false;   // u16 or u32, little-endian
                item.announced[part] = payload.Select((x, i) => x << 8 * i).Sum();
                got.Clear();
                return true;
            case 1:
                if (got.Count + payload.Length > item.announced[part]) return false;
                got.AddRange(payload);
                return true;
        }
        if (got.Count != item.announced[part]) return false;
        if (part == 0)
        {
            item.meta = got.Count == 128 && got[0] == 0x5A && got[1] == 0xA5 ? got.ToArray() : null;
            return item.meta != null;
        }
        if (item.meta == null) return false;

        // Metadata: 5A A5, name (32), width, height, data size (u32 LE)...
        string name = Encoding.ASCII.GetString(item.meta, 2, 32).TrimEnd('\0');
        string file = Path.Combine(outDir, name + "." + item.kind);
        File.WriteAllBytes(file, item.meta.Concat(got).ToArray());
        Console.Error.WriteLine($"{item.kind} {name} {item.meta[34]}x{item.meta[35]}, {got.Count} data bytes -> {file}");
        return true;
    }

    static byte Crc8(byte[] data, int length)
    {
        int crc = 0;
        for (int i = 0; i < length; i++)
        {
            crc ^= data[i];
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 0x80) != 0 ? (crc << 1 ^ 0x07) & 0xFF : crc << 1 & 0xFF;
        }
        return (byte)crc;
    }

    static byte[] CobsDecode(List<byte> encoded)
    {
        var raw = new List<byte>();
        for (int i = 0; i < encoded.Count;)
        {
            int code = encoded[i++];
            for (int j = 1; j < code && i < encoded.Count; j++) raw.Add(encoded[i++]);
            if (code != 0xFF && i < encoded.Count) raw.Add(0);
        }
        return raw.ToArray();
    }

    static byte[] CobsEncode(byte[] raw)
    {
        var encoded = new List<byte> { 0 };
        int codeAt = 0;
        foreach (byte x in raw)
        {
            if (x != 0) encoded.Add(x);
            if (x == 0 || encoded.Count - codeAt == 0xFF)
            {
                encoded[codeAt] = (byte)(encoded.Count - codeAt);
                codeAt = encoded.Count;
                encoded.Add(0);
            }
        }
        encoded[codeAt] = (byte)(encoded.Count - codeAt);
        encoded.Add(0);
        return encoded.ToArray();
    }
}

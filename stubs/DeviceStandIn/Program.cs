// Stand-in for the sound announcer device, for runs and tests without the hardware. It sits on the
// device's end of the cable (a pty), answers only its own address, keeps its NAND in memory (64
// blocks of 64 pages of 2112 bytes, 2048 of them data; 0xFF when erased), applies erase and write,
// prints one line per command, and on play prints what its header pages in block 0 say of the track.
// Usage: DeviceStandIn.exe <port> <address>
using System;
using System.IO.Ports;
using System.Text;

class DeviceStandIn
{
    const int PageTotal = 2112, PageData = 2048, BlockPages = 64, Blocks = 64, HeaderSeg = 1, HeaderTrack = 128;
    static byte[][] nand = new byte[Blocks * BlockPages][];
    static SerialPort port;

    static void Main(string[] args)
    {
        int address = int.Parse(args[1]);
        for (int i = 0; i < nand.Length; ++i)
            nand[i] = Erased();
        port = new SerialPort(args[0], 250000);
        port.Open();
        Console.WriteLine("device " + address + " on " + args[0]);

        while (true)
        {
            // Frames are address, length, command code and the code's arguments; the length byte is
            // skipped (a page write does not fit it) and zero bytes between frames are passed over.
            int to = port.ReadByte();
            if (to == 0)
                continue;
            port.ReadByte();
            int code = port.ReadByte();
            byte[] arguments = Read(code == 3 ? 4 + PageTotal : code == 1 ? 0 : 2);
            if (to != address)
                continue;

            int first = arguments.Length >= 2 ? Number(arguments, 0) : 0;
            if (code == 1)
            {
                Console.WriteLine("info");
                Answer(address, code, PageTotal, PageData, BlockPages, Blocks, HeaderSeg, HeaderTrack);
            }
            else if (code == 2 && first < Blocks)
            {
                for (int page = 0; page < BlockPages; ++page)
                    nand[first * BlockPages + page] = Erased();
                Console.WriteLine("erase block " + first);
                Answer(address, code);
            }
            else if (code == 3 && first < Blocks && Number(arguments, 2) < BlockPages)
            {
                int page = Number(arguments, 2);
                Array.Copy(arguments, 4, nand[first * BlockPages + page], 0, PageTotal);
                Console.WriteLine("write block " + first + " page " + page);
                Answer(address, code);
            }
            else if (code == 4)
            {
                Console.WriteLine(Play(first));
                Answer(address, code);
            }
            else
                Console.WriteLine("refused command " + code);
        }
    }

    static byte[] Erased()
    {
        byte[] page = new byte[PageTotal];
        for (int i = 0; i < page.Length; ++i)
            page[i] = 0xFF;
        return page;
    }

    static byte[] Read(int count)
    {
        byte[] buff = new byte[count];
        for (int got = 0; got < count; )
            got += port.Read(buff, got, count - got);
        return buff;
    }

    static int Number(byte[] buff, int at)
    {
        return buff[at] << 8 | buff[at + 1];
    }

    // Answer: address, length, code and the payload as 2-byte numbers, high byte first.
    static void Answer(int address, int code, params int[] payload)
    {
        byte[] frame = new byte[3 + payload.Length * 2];
        frame[0] = (byte)address;
        frame[1] = (byte)(1 + payload.Length * 2);
        frame[2] = (byte)code;
        for (int i = 0; i < payload.Length; ++i)
        {
            frame[3 + i * 2] = (byte)(payload[i] >> 8);
            frame[4 + i * 2] = (byte)payload[i];
        }
        port.Write(frame, 0, frame.Length);
    }

    // A header slot holds the start block, number, sample rate and resolution (the first of four
    // copies), then the name from byte 28; a page's attributes after its data hold the byte count
    // and the next block, and the last block points to itself.
    static string Play(int number)
    {
        for (int page = 0; page < HeaderSeg * BlockPages; ++page)
        {
            byte[] header = nand[page];
            for (int slot = 0; slot + HeaderTrack <= PageData; slot += HeaderTrack)
            {
                if (header[slot] == 0xFF || Number(header, slot + 2) != number)
                    continue;

                int start = Number(header, slot), bytes = 0;
                int end = Array.IndexOf(header, (byte)0, slot + 28);
                string name = Encoding.Default.GetString(header, slot + 28, end - slot - 28);
                for (int block = start, hops = 0; hops < Blocks; ++hops)
                {
                    int next = block;
                    for (int i = 0; i < BlockPages; ++i)
                    {
                        byte[] data = nand[block * BlockPages + i];
                        if (Number(data, PageData) == 0xFFFF)
                            continue;
                        bytes += Number(data, PageData);
                        next = Number(data, PageData + 2);
                    }
                    if (next == block || next >= Blocks)
                        break;
                    block = next;
                }
                return "play " + number + ": " + name + ", " + Number(header, slot + 4) + " Hz " + header[slot + 6] +
                       " bit, start block " + start + ", bytes " + bytes;
            }
        }
        return "play " + number + ": no track with this number";
    }
}

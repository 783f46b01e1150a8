/*
 * Checks SerialGate over the pty pair, with a plain SerialPort on the device end as the peer; each
 * test gets a new cable from its field initializer. ReadAtLeast loops because a single Read may
 * return only part of what was written, and it times out after two seconds. RecvSome polls up to
 * 100 times, 20 ms apart, because gate.Recv returns at once even when no data has arrived.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Serial;
using Xunit;

public class SerialGateTests : IDisposable
{
    private PtyPair cable = new PtyPair();

    public void Dispose()
    {
        cable.Dispose();
    }

    private static byte[] ReadAtLeast(SerialPort peer, int count)
    {
        byte[] buff = new byte[count];
        int got = 0;
        peer.ReadTimeout = 2000;
        while (got < count)
            got += peer.Read(buff, got, count - got);
        return buff;
    }

    private static byte[] RecvSome(SerialGate gate)
    {
        for (int i = 0; i < 100; ++i)
        {
            byte[] got = gate.Recv();
            if (got.Length != 0)
                return got;
            Thread.Sleep(20);
        }
        return new byte[0];
    }

    [Fact]
    public void BytesCrossBothWays()
    {
        SerialGate gate = new SerialGate();
        Assert.True(gate.Open(PtyPair.Port, 250000));
        using (SerialPort peer = new SerialPort(PtyPair.DevicePort, 250000))
        {
            peer.Open();
            Assert.True(gate.Send(new byte[] { 1, 2, 3 }));
            // Only the first two bytes, 4 and 5, go out.
            Assert.True(gate.Send(new byte[] { 4, 5, 6 }, 2));
            Assert.True(gate.Send("ok"));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, (byte)'o', (byte)'k' }, ReadAtLeast(peer, 7));

            // An open gate with nothing arrived gives an empty array, while a gate that was never
            // opened gives null.
            Assert.Empty(gate.Recv());
            peer.Write(new byte[] { 9, 8, 7 }, 0, 3);
            Assert.Equal(new byte[] { 9, 8, 7 }, RecvSome(gate));

            peer.Write(Encoding.ASCII.GetBytes("ab"), 0, 2);
            // The pause lets both bytes arrive, so a single Recv into the 16-byte buffer returns
            // 2.
            Thread.Sleep(200);
            byte[] buff = new byte[16];
            Assert.Equal(2, gate.Recv(ref buff));
            Assert.Equal((byte)'a', buff[0]);
            Assert.Equal((byte)'b', buff[1]);
        }
        Assert.True(gate.Close());
        Assert.False(gate.Send(new byte[] { 1 }));
    }

    [Fact]
    public void GetPortNamesFindsThePort()
    {
        Assert.Contains(PtyPair.Port, new SerialGate().GetPortNames());
    }

    [Fact]
    public void RefusesWhatItChecks()
    {
        SerialGate gate = new SerialGate();
        // A misspelt name, a null name and an absent port all fail to open. A gate that is not
        // open refuses data, yet a zero-byte Send still counts as a success.
        Assert.False(gate.Open("CO7", 250000));
        Assert.False(gate.Open(null, 250000));
        Assert.False(gate.Open("COM99", 250000));
        Assert.False(gate.Send(new byte[] { 1 }));
        Assert.False(gate.Send("x"));
        Assert.True(gate.Send(new byte[] { 1 }, 0));
        byte[] buff = new byte[4];
        Assert.Equal(0, gate.Recv(ref buff));
        Assert.Null(gate.Recv());
    }
}

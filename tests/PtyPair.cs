using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The cable for the tests: socat makes two linked pseudo-terminals, COM7 for the program and
// device7 for the peer, in the working folder (the serial shim must be in LD_PRELOAD).
public class PtyPair : IDisposable
{
    public const string Port = "COM7";
    public const string DevicePort = "device7";
    private Process socat;

    public PtyPair()
    {
        socat = Process.Start(new ProcessStartInfo("socat",
            "pty,raw,echo=0,link=" + Port + " pty,raw,echo=0,link=" + DevicePort) { UseShellExecute = false });
        for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(DevicePort)); ++i)
            Thread.Sleep(50);
    }

    public void Dispose()
    {
        socat.Kill();
        socat.WaitForExit();
    }
}

[CollectionDefinition("pty")]
public class PtyCollection : ICollectionFixture<PtyPair> { }

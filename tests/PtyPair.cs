using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Windows Forms and the one cable: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The cable for the tests: socat makes two linked pseudo-terminals, COM7 for the program and
// device7 for the peer, in the working folder (the serial shim must be in LD_PRELOAD). Each test
// gets a new one, so no bytes left from another test are waiting in it.
public class PtyPair : IDisposable
{
    public const string Port = "COM7";
    public const string DevicePort = "device7";
    private Process socat;

    public PtyPair()
    {
        File.Delete(Port);
        File.Delete(DevicePort);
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

// The device stand-in on the other end of the cable, at the given address; keeps what it prints.
public class Device : IDisposable
{
    private List<string> lines = new List<string>();
    private Process process;

    public Device(int address)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceStandIn.exe");
        process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + PtyPair.DevicePort + " " + address)
            { UseShellExecute = false, RedirectStandardOutput = true });
        process.OutputDataReceived += (sender, e) => { lock (lines) if (e.Data != null) lines.Add(e.Data); };
        process.BeginOutputReadLine();
        Ui.Until(() => Printed("device " + address + " on " + PtyPair.DevicePort));
    }

    public bool Printed(string line)
    {
        lock (lines)
            return lines.Contains(line);
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
    }
}

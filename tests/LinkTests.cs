using System;
using System.Windows.Forms;
using Xunit;

public class LinkTests : IDisposable
{
    private PtyPair cable = new PtyPair();

    public void Dispose()
    {
        cable.Dispose();
    }

    private static MainForm NewForm(params string[] wavs)
    {
        MainForm form = new MainForm();
        form.Show();
        form.AddFiles(wavs);
        for (int i = 0; i < wavs.Length; ++i)
            form.reporter.SetTrackReferenceNumber(i, i + 1);
        form.reporter.UpdateDataGreedView();
        return form;
    }

    private static void Connect(MainForm form, int address)
    {
        form.portBox.Text = PtyPair.Port;
        form.addressBox.Value = address;
        form.connectButton.PerformClick();
        // Only the opening of the port is checked here; each caller waits for the device's answer
        // itself.
        Assert.True(form.connected);
    }

    private static void LoadAll(MainForm form)
    {
        Connect(form, 1);
        // Loading starts only once the device's memory size is known; meanwhile Until keeps the
        // message loop running, and with it the form's timers.
        Assert.True(Ui.Until(() => form.reporter.numBlocksNAND != 0));
        form.loadButton.PerformClick();
        // The add button is off while the load runs and must be on again once isBuzy drops.
        Assert.False(form.addButton.Enabled);
        Assert.True(Ui.Until(() => !form.reporter.isBuzy));
        Assert.True(form.addButton.Enabled);
    }

    private static void Play(MainForm form, int row)
    {
        form.grid.ClearSelection();
        form.grid.Rows[row].Selected = true;
        form.playButton.PerformClick();
    }

    [Fact]
    public void ConnectGetsMemoryFromItsOwnAddressOnly()
    {
        using (Device device = new Device(1))
        using (MainForm form = NewForm(Ui.Wav("small", 1, 8000, 8, 1000), Ui.Wav("too big", 1, 8000, 8, 9000000)))
        {
            Connect(form, 2);
            Assert.False(Ui.Until(() => form.reporter.GetIsExist(), 2));
            form.connectButton.PerformClick();
            Assert.False(form.connected);

            Connect(form, 1);
            Assert.True(Ui.Until(() => form.reporter.GetIsExist() && form.reporter.numBlocksNAND != 0));
            Assert.Equal(2048 * 64 * 64, form.reporter.GetReporterTotalMemorySize());
            Assert.Contains("Связь есть", form.status.Text);
            Assert.NotEqual(System.Drawing.Color.Yellow, form.grid.Rows[0].DefaultCellStyle.BackColor);
            // The 9,000,000-byte track exceeds the 8,388,608 bytes and is marked yellow, while the
            // 1000-byte one is not.
            Assert.Equal(System.Drawing.Color.Yellow, form.grid.Rows[1].DefaultCellStyle.BackColor);
        }
    }

    [Fact]
    public void LoadsTracksOfBothFormatsAndPlaysThem()
    {
        using (Device device = new Device(1))
        using (MainForm form = NewForm(Ui.Wav("bell", 1, 8000, 8, 5000), Ui.Wav("voice", 2, 22050, 16, 10000)))
        {
            LoadAll(form);
            Assert.Equal(true, form.grid.Rows[0].Cells["IsLoaded"].Value);
            Assert.Equal(true, form.grid.Rows[1].Cells["IsLoaded"].Value);
            Assert.Contains("Трек №2 загружен", form.log.Text);

            Play(form, 1);
            Play(form, 0);
            Assert.True(Ui.Until(() => device.Printed("play 1: bell, 8000 Hz 8 bit, start block 1, bytes 5000")));
            // Block 0 holds the headers, so tracks start at block 1; the 10000-byte two-channel
            // 16-bit file is expected to be counted on the device as 5000 bytes.
            Assert.True(device.Printed("play 2: voice, 22050 Hz 16 bit, start block 2, bytes 5000"));
        }
    }

    [Fact]
    public void InvalidTrackIsSkippedWithItsBlocksFreed()
    {
        using (Device device = new Device(1))
        using (MainForm form = NewForm(Ui.Wav("odd rate", 1, 12345, 8, 3000), Ui.Wav("good", 1, 8000, 8, 3000)))
        {
            LoadAll(form);
            Track odd = (Track)form.reporter.tracks[0];
            // The 12345 Hz track is expected to be skipped with no blocks kept, while the next
            // track still loads.
            Assert.False(odd.isLoaded);
            Assert.Empty(odd.trackBlocks);
            Assert.False(form.reporter.blocks[1]);
            Assert.True(((Track)form.reporter.tracks[1]).isLoaded);
            Assert.Contains("не может быть загружен", form.log.Text);
        }
    }

    [Fact]
    public void StopFreesTheTrackBeingLoaded()
    {
        using (Device device = new Device(1))
        using (MainForm form = NewForm(Ui.Wav("long", 1, 8000, 8, 200000)))
        {
            Connect(form, 1);
            Assert.True(Ui.Until(() => form.reporter.numBlocksNAND != 0));
            form.loadButton.PerformClick();
            // At 64 × 2048 = 131,072 bytes a block, the 200,000-byte track needs blocks 1 and 2;
            // Stop comes once block 1 page 1 is written, and both blocks must then be free again.
            Assert.True(Ui.Until(() => device.Printed("write block 1 page 1")));
            form.stopButton.PerformClick();
            Assert.True(Ui.Until(() => !form.reporter.isBuzy));

            Track track = (Track)form.reporter.tracks[0];
            Assert.False(track.isLoaded);
            Assert.Empty(track.trackBlocks);
            Assert.False(form.reporter.blocks[1] || form.reporter.blocks[2]);
            Assert.False(form.grid.ReadOnly);
        }
    }

    [Fact]
    public void QueuedCommandComesBackWholeAndOneTooLongIsRefused()
    {
        using (MainForm form = NewForm())
        {
            byte[] cmd = new byte[2127];
            for (int i = 0; i < cmd.Length; ++i)
                cmd[i] = (byte)(i + 1);
            form.reporter.AddCmd(cmd);
            byte[] sent = form.reporter.GetCmd();
            // A 2127-byte command comes back 2128 bytes long, with the length in byte 1 and the
            // last byte shifted one place on.
            Assert.Equal(2128, sent.Length);
            Assert.Equal(2126 & 0xFF, sent[1]);          // the length byte holds the low 8 bits
            Assert.Equal(cmd[2126], sent[2127]);

            form.reporter.ResetPreviewCmd();
            // A 2128-byte command is one byte over what is accepted, so neither the queue nor the
            // preview keeps it, and GetCmd gives only a single byte.
            form.reporter.AddCmd(new byte[2128]);
            form.reporter.SaveToPreviewCmd(new byte[2128]);
            Assert.Single(form.reporter.GetCmd());
        }
    }

    [Fact]
    public void PlayWantsOneLoadedTrack()
    {
        // With no selection, and then with a track that is neither connected nor loaded, Play
        // shows an error box each time and queues nothing.
        using (MainForm form = NewForm(Ui.Wav("bell", 1, 8000, 8, 1000)))
        using (MessageBoxes boxes = new MessageBoxes(DialogResult.OK, DialogResult.OK))
        {
            form.grid.ClearSelection();
            form.playButton.PerformClick();
            Play(form, 0);
            Assert.Equal(new[] { "Ошибка", "Ошибка" }, boxes.Captions);
            Assert.Single(form.reporter.GetCmd());
        }
    }
}

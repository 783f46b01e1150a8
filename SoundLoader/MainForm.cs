/*
 * Loads WAV tracks into a sound device over a serial port and plays them there. The window reads
 * WAV headers into Track objects for Reporter, which holds the track list, the device memory
 * layout and the command queue. A timer tick does all the talking: it reads answer bytes, cuts
 * them into frames, matches each one to the last sent command, then sends the repeated or next
 * queued command, or gets one from QueueNextStep. The first info answer gives the memory geometry;
 * after it the header pages are written, and Load makes later ticks erase blocks and write pages
 * of each track in turn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Serial;

/// <summary>
/// The program's window, built in code: the track list handed to Reporter, the log, the buttons and
/// the status line with the device, the link state and the memory. While the port is open, the timer
/// exchanges commands and answers with the device (see ProcessSoundsReceiveEvent).
/// </summary>
public class MainForm : Form
{
    internal DataGridView grid = new DataGridView();
    internal TextBox log = new TextBox();
    internal Label status = new Label();
    internal ComboBox portBox = new ComboBox();
    internal NumericUpDown addressBox = new NumericUpDown();
    internal Button connectButton, addButton, deleteButton, loadButton, stopButton, playButton;
    internal Reporter reporter;
    internal Timer timer = new Timer();
    private Settings settings = new Settings();
    internal SerialGate serialGate = new SerialGate();
    /// <summary>
    /// True only between a successful Open and Disconnect; the timer tick talks to the port only
    /// while it is set.
    /// </summary>
    internal bool connected;
    private List<byte> received = new List<byte>();   // answer bytes not yet making a whole frame
    private byte sentCode;                            // code of the command waiting for its answer

    public MainForm()
    {
        Text = "Загрузка треков";
        Width = 820;
        Height = 480;

        FlowLayoutPanel panel = new FlowLayoutPanel();
        panel.Dock = DockStyle.Top;
        panel.AutoSize = true;
        // With no ports found nothing is selected and portBox.Text stays empty.
        portBox.Items.AddRange(serialGate.GetPortNames());
        if (portBox.Items.Count != 0)
            portBox.SelectedIndex = 0;
        panel.Controls.Add(new Label() { Text = "Порт:", AutoSize = true, Anchor = AnchorStyles.Left });
        panel.Controls.Add(portBox);
        panel.Controls.Add(new Label() { Text = "Адрес:", AutoSize = true, Anchor = AnchorStyles.Left });
        addressBox.Minimum = 1;
        // The range 1..255 keeps every (byte)addressBox.Value cast below from wrapping.
        addressBox.Maximum = 255;
        addressBox.Width = 50;
        panel.Controls.Add(addressBox);
        connectButton = NewButton(panel, "Подключить", delegate { ConnectButtonClick(); });
        addButton = NewButton(panel, "Добавить", delegate { AddButtonClick(); });
        deleteButton = NewButton(panel, "Удалить", delegate { reporter.RemoveSelectedTracks(grid); });
        loadButton = NewButton(panel, "Загрузить", delegate { LoadButtonClick(); });
        stopButton = NewButton(panel, "Стоп", delegate { StopButtonClick(); });
        playButton = NewButton(panel, "Воспроизвести", delegate { PlayButtonClick(); });

        grid.Dock = DockStyle.Fill;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        log.Dock = DockStyle.Bottom;
        log.Multiline = true;
        log.ReadOnly = true;
        log.ScrollBars = ScrollBars.Vertical;
        log.Height = 90;
        status.Dock = DockStyle.Bottom;
        status.Height = 22;
        // The Fill grid is added first, so it gets only the space the top panel and the bottom log
        // and status line leave over.
        Controls.Add(grid);
        Controls.Add(log);
        Controls.Add(status);
        Controls.Add(panel);

        reporter = new Reporter(grid);
        reporter.textBox = log;
        UpdateStatus();

        // The timer talks to the device while the port is open and refreshes the status line, so
        // the link state follows Reporter's watch.
        timer.Interval = settings.oneCyclePeriod * 10;
        timer.Tick += new EventHandler(ProcessSoundsReceiveEvent);
        timer.Start();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer goes first so no tick can use the port after it closes.
            timer.Dispose();
            serialGate.Close();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Returns the button so the caller can keep it and enable or disable it later.
    /// </summary>
    private Button NewButton(Control parent, string text, EventHandler click)
    {
        Button button = new Button();
        button.Text = text;
        button.AutoSize = true;
        button.Click += click;
        parent.Controls.Add(button);
        return button;
    }

    private void AddButtonClick()
    {
        OpenFileDialog dialog = new OpenFileDialog();
        dialog.Filter = "Файлы WAV (*.wav)|*.wav";
        dialog.Multiselect = true;
        if (dialog.ShowDialog() == DialogResult.OK)
            AddFiles(dialog.FileNames);
    }

    internal void AddFiles(string[] paths)
    {
        foreach (string path in paths)
        {
            Track track = ReadTrack(path);
            if (track == null)
                MessageBox.Show("Файл \"" + path + "\" не является файлом WAV", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            else
                reporter.AddTrack(track);
        }
        // Geometry is known only after the first info answer; tracks added before that are updated
        // when HandleAnswer receives it.
        if (reporter.numBlocksNAND != 0)
            reporter.UpdateTracks();
        UpdateStatus();
    }

    /// <summary>
    /// Reads a track from the 44-byte PCM header of a WAV file, or returns null when the file is not
    /// RIFF/WAVE. The device memory holds mono, so trackSize is the data size per channel.
    /// </summary>
    internal Track ReadTrack(string path)
    {
        byte[] header = new byte[settings.headerSyze];
        // The file is closed before parsing, and a file shorter than the header gives null.
        using (FileStream file = File.OpenRead(path))
        {
            if (file.Read(header, 0, header.Length) < header.Length)
                return null;
        }
        if (Encoding.ASCII.GetString(header, 0, 4) != "RIFF" || Encoding.ASCII.GetString(header, 8, 4) != "WAVE")
            return null;

        Track track = new Track();
        // Offsets follow the canonical WAV layout: channels at 22, sample rate at 24, bits per
        // sample at 34, data size at 40. For example, stereo data of 400000 bytes gives a
        // trackSize of 200000.
        track.numChannels = BitConverter.ToInt16(header, 22);
        track.sampleRate = BitConverter.ToInt32(header, 24);
        track.resolution = BitConverter.ToInt16(header, 34);
        track.trackSize = BitConverter.ToInt32(header, 40) / track.numChannels;
        track.trackName = Path.GetFileNameWithoutExtension(path);
        track.trackPath = path;
        return track;
    }

    internal void UpdateStatus()
    {
        // The flag is cleared every time the line is redrawn, which happens on every tick.
        reporter.updateReporterInfo = false;
        status.Text = settings.deviceName + addressBox.Value + "    " +
                      (reporter.GetIsExist() ? "Связь есть" : "Нет связи") + "    " +
                      "Память: " + reporter.GetReporterUsedMemorySize() + " из " + reporter.GetReporterTotalMemorySize() + " Б    " +
                      "Загружено треков: " + reporter.GetNumLoadedTracks();
    }

    private void ConnectButtonClick()
    {
        if (connected)
        {
            Disconnect();
            return;
        }
        // A click while connected disconnects; otherwise it opens the port, and only success sets
        // connected.
        if (!serialGate.Open(portBox.Text, settings.baudRate))
        {
            MessageBox.Show("Не удалось открыть порт " + portBox.Text, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        connected = true;
        connectButton.Text = "Отключить";
    }

    internal void Disconnect()
    {
        serialGate.Close();
        connected = false;
        connectButton.Text = "Подключить";
        // Dropping partial bytes and the awaited code keeps stale answers from joining frames of
        // the next session.
        received.Clear();
        sentCode = 0;
        reporter.ResetCommandsArray();
        reporter.SetIsExist(false);
        // A load cannot go on without the link, so the tracks being loaded are released now.
        if (reporter.isBuzy)
            EndLoading();
        UpdateStatus();
    }

    private void LoadButtonClick()
    {
        reporter.ResetLoadingPointers();
        reporter.interruptLoading = false;
        // Only sets the state: later ticks do the loading through QueueNextStep and LoadStep, once
        // numBlocksNAND is known.
        reporter.isBuzy = true;
        grid.ReadOnly = true;
        SetButtons();
    }

    private void StopButtonClick()
    {
        // While connected, the next LoadStep sees the flag and ends the load; without a link no
        // tick loads anything, so the load ends here.
        reporter.interruptLoading = true;
        if (!connected && reporter.isBuzy)
            EndLoading();
    }

    private void PlayButtonClick()
    {
        int number = reporter.GetReferenceSelectedTrack();
        // Zero means there is nothing to play. The reference number goes as high byte then low
        // byte after code 4, so 300 is sent as 1, 44.
        if (number != 0)
            reporter.AddCmd(new byte[] { (byte)addressBox.Value, 4, (byte)(number >> 8), (byte)number });
    }

    private void SetButtons()
    {
        // Stop, Play and Connect stay enabled during a load.
        addButton.Enabled = !reporter.isBuzy;
        deleteButton.Enabled = !reporter.isBuzy;
        loadButton.Enabled = !reporter.isBuzy;
    }

    private void Log(string text)
    {
        reporter.textBox.AppendText(text + Environment.NewLine);
    }

    /// <summary>
    /// One cycle of the link: takes the device's answers, then sends the unanswered command again,
    /// else the next queued one, else queues and sends the next step of the work.
    /// </summary>
    internal void ProcessSoundsReceiveEvent(object sender, EventArgs e)
    {
        if (connected)
        {
            // The bytes of one answer may come in over several ticks, so they gather in received.
            byte[] answer = serialGate.Recv();
            if (answer != null && answer.Length != 0)
            {
                // Any incoming byte counts as a sign of life for Reporter's watch.
                reporter.ResetWatchTimer();
                received.AddRange(answer);
                // An answer is address, length, code and payload; a partial one waits for the next cycle.
                while (received.Count >= 2 && received.Count >= received[1] + 2)
                {
                    byte[] frame = received.GetRange(0, received[1] + 2).ToArray();
                    received.RemoveRange(0, frame.Length);
                    HandleAnswer(frame);
                }
            }

            byte[] cmd = reporter.GetCmd();
            if (cmd.Length == 1)                       //Нет команд - ставим следующий шаг
            {
                QueueNextStep();
                cmd = reporter.GetCmd();
            }
            // sentCode keeps byte 2 of the command as GetCmd returns it, which HandleAnswer
            // compares with byte 2 of each answer.
            if (cmd.Length > 1 && serialGate.Send(cmd))
                sentCode = cmd[2];
        }
        UpdateStatus();
    }

    private void HandleAnswer(byte[] frame)
    {
        // An answer to some other command, or one arriving after a match has reset sentCode to 0,
        // is ignored.
        if (frame.Length < 3 || frame[2] != sentCode)
            return;
        sentCode = 0;
        reporter.ResetPreviewCmd();
        // The geometry is taken only once, from an info answer with at least 12 payload bytes,
        // each value big-endian: bytes 0x08, 0x40 give 2112.
        if (frame[2] == 1 && reporter.numBlocksNAND == 0 && frame.Length >= 15)
        {
            reporter.pageTotalSizeNAND = frame[3] << 8 | frame[4];
            reporter.pageDataSizeNAND = frame[5] << 8 | frame[6];
            reporter.blockSizeNAND = frame[7] << 8 | frame[8];
            reporter.numBlocksNAND = frame[9] << 8 | frame[10];
            reporter.headerSegSizeNAND = frame[11] << 8 | frame[12];
            reporter.headerTrackSizeNAND = frame[13] << 8 | frame[14];
            reporter.blocks = new bool[reporter.numBlocksNAND];
            reporter.blocks[0] = true;                 //Блок заголовков
            reporter.pageContent = new byte[reporter.pageTotalSizeNAND];
            reporter.UpdateTracks();
        }
        else if (frame[2] == 2)
            reporter.BlockErased = true;
        else if (frame[2] == 3 && reporter.headerIsSended)
            NextPage();
    }

    /// <summary>
    /// Queues what comes next: header pages while they are not sent, else the next piece of loading,
    /// else the info poll that keeps the link alive.
    /// </summary>
    private void QueueNextStep()
    {
        // Header pages go out before any track, and Erase runs first when the block is not yet
        // erased.
        if (reporter.numBlocksNAND != 0 && !reporter.headerIsSended)
        {
            if (!reporter.BlockErased)
                Erase(reporter.currNumBlock);
            else if (reporter.GeneratePageContent())
                WritePage();
            else
                reporter.headerIsSended = true;
        }
        else if (reporter.numBlocksNAND != 0 && reporter.isBuzy)
            LoadStep();
        else
            reporter.AddCmd(new byte[] { (byte)addressBox.Value, 1 });
    }

    private void LoadStep()
    {
        if (reporter.interruptLoading)
        {
            EndLoading();
            return;
        }
        // A track is prepared once, and later steps go on writing it.
        if (!reporter.TrackIsPrepared)
        {
            if (!reporter.PrepareLoadingTrack())
            {
                // Nothing more to prepare, so the load is over.
                EndLoading();
                return;
            }
            Track track = (Track)reporter.tracks[reporter.currOperatedTrack];
            if (!reporter.ValidateTrack(track))
            {
                Log(settings.message + track.referenceNumber + " \"" + track.trackName + "\" не может быть загружен");
                DropTrack();
                // The track's blocks are freed and the index moves on, so the next tick prepares
                // the following track.
                ++reporter.currOperatedTrack;
                return;
            }
        }
        // A block must be erased before its pages are written; the erase answer sets BlockErased.
        if (!reporter.BlockErased)
        {
            Erase(reporter.currNumBlock);
            return;
        }
        // A page past the end of the data has nothing to write: the pointers move on at once.
        while (reporter.headerIsSended && reporter.BlockErased && !reporter.GeneratePageContent())
            NextPage();
        if (reporter.headerIsSended && reporter.BlockErased)
            WritePage();
    }

    private void NextPage()
    {
        // After the pointers move on, a cleared headerIsSended means the track is complete and the
        // header pages must be written again; the finished track's reference number is logged.
        reporter.IncLoadingPointers();
        if (!reporter.headerIsSended)                 //Трек загружен - пошли заголовки
        {
            reporter.UpdateDataGreedView();
            Log(settings.message + ((Track)reporter.tracks[reporter.currOperatedTrack]).referenceNumber + " загружен");
        }
    }

    /// <summary>
    /// Frees the blocks of the track being loaded and forgets them, so a later load prepares it afresh.
    /// </summary>
    private void DropTrack()
    {
        reporter.FreeTrackBlocks(reporter.currOperatedTrack);
        ((Track)reporter.tracks[reporter.currOperatedTrack]).trackBlocks.Clear();
        reporter.TrackIsPrepared = false;
    }

    private void EndLoading()
    {
        // A track that was only partly written is dropped so its blocks are not left reserved.
        if (reporter.TrackIsPrepared)
            DropTrack();
        reporter.isBuzy = false;
        reporter.interruptLoading = false;
        grid.ReadOnly = false;
        SetButtons();
    }

    private void Erase(int block)
    {
        // The block number goes high byte first, so block 300 is sent as 1, 44.
        reporter.AddCmd(new byte[] { (byte)addressBox.Value, 2, (byte)(block >> 8), (byte)block });
    }

    private void WritePage()
    {
        // The whole page, pageTotalSizeNAND bytes, follows the six leading bytes: a 2112-byte page
        // makes a 2118-byte command.
        byte[] cmd = new byte[6 + reporter.pageTotalSizeNAND];
        cmd[0] = (byte)addressBox.Value;
        cmd[1] = 3;
        cmd[2] = (byte)(reporter.currNumBlock >> 8);
        cmd[3] = (byte)reporter.currNumBlock;
        cmd[4] = (byte)(reporter.currNumPage >> 8);
        cmd[5] = (byte)reporter.currNumPage;
        Array.Copy(reporter.pageContent, 0, cmd, 6, reporter.pageTotalSizeNAND);
        // The command goes through SaveToPreviewCmd rather than the AddCmd queue.
        reporter.SaveToPreviewCmd(cmd);
    }
}

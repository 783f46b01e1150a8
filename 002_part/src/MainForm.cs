using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// The program's window, built in code: the track list handed to Reporter, the log, the buttons and
/// the status line with the device, the link state and the memory.
/// </summary>
public class MainForm : Form
{
    internal DataGridView grid = new DataGridView();
    internal TextBox log = new TextBox();
    internal Label status = new Label();
    internal NumericUpDown addressBox = new NumericUpDown();
    internal Button addButton, deleteButton;
    internal Reporter reporter;
    internal Timer timer = new Timer();
    private Settings settings = new Settings();

    public MainForm()
    {
        Text = "Загрузка треков";
        Width = 720;
        Height = 480;

        FlowLayoutPanel panel = new FlowLayoutPanel();
        panel.Dock = DockStyle.Top;
        panel.AutoSize = true;
        panel.Controls.Add(new Label() { Text = "Адрес:", AutoSize = true, Anchor = AnchorStyles.Left });
        addressBox.Minimum = 1;
        addressBox.Maximum = 255;
        addressBox.Width = 50;
        panel.Controls.Add(addressBox);
        addButton = NewButton(panel, "Добавить", delegate { AddButtonClick(); });
        deleteButton = NewButton(panel, "Удалить", delegate { reporter.RemoveSelectedTracks(grid); });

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
        Controls.Add(grid);
        Controls.Add(log);
        Controls.Add(status);
        Controls.Add(panel);

        reporter = new Reporter(grid);
        reporter.textBox = log;
        UpdateStatus();

        // The same timer refreshes the status line, so the link state follows Reporter's watch.
        timer.Interval = settings.oneCyclePeriod * 10;
        timer.Tick += new EventHandler(ProcessSoundsReceiveEvent);
        timer.Start();
    }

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
        using (FileStream file = File.OpenRead(path))
        {
            if (file.Read(header, 0, header.Length) < header.Length)
                return null;
        }
        if (Encoding.ASCII.GetString(header, 0, 4) != "RIFF" || Encoding.ASCII.GetString(header, 8, 4) != "WAVE")
            return null;

        Track track = new Track();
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
        reporter.updateReporterInfo = false;
        status.Text = settings.deviceName + addressBox.Value + "    " +
                      (reporter.GetIsExist() ? "Связь есть" : "Нет связи") + "    " +
                      "Память: " + reporter.GetReporterUsedMemorySize() + " из " + reporter.GetReporterTotalMemorySize() + " Б    " +
                      "Загружено треков: " + reporter.GetNumLoadedTracks();
    }

    internal void ProcessSoundsReceiveEvent(object sender, EventArgs e)
    {
        UpdateStatus();
    }
}

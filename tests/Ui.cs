/*
 * Stands in for the user in the tests: it answers message boxes, presses keys and writes WAV
 * files. Until waits for a condition while pumping the form's message loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

// What the tests do in place of a user: answer message boxes, press keys in a control, write WAV files.
public class MessageBoxes : IDisposable
{
    public List<string> Captions = new List<string>();
    private Queue<DialogResult> answers;
    private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

    /// <summary>
    /// Each 50 ms tick records the caption of the first modal form and closes it with the next
    /// queued answer. Ticks run only while some message loop runs, such as a box's own, and
    /// answering stops once as many boxes have been seen as answers were given.
    /// </summary>
    public MessageBoxes(params DialogResult[] answers)
    {
        this.answers = new Queue<DialogResult>(answers);
        timer.Interval = 50;
        timer.Tick += delegate
        {
            foreach (Form form in Application.OpenForms)
            {
                if (form.Modal && answers.Length > Captions.Count)
                {
                    Captions.Add(form.Text);
                    form.DialogResult = this.answers.Dequeue();
                    return;
                }
            }
        };
        timer.Start();
    }

    public void Dispose()
    {
        timer.Stop();
    }
}

public static class Ui
{
    // Runs the window's message loop, and so its timers, until done() or the time is out.
    public static bool Until(Func<bool> done, int seconds = 20)
    {
        // Returns false once the given seconds pass without done() holding; DoEvents runs the
        // timers and handlers the tests wait on.
        Stopwatch watch = Stopwatch.StartNew();
        while (!done())
        {
            if (watch.Elapsed.TotalSeconds > seconds)
                return false;
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return true;
    }

    public static void Press(Control control, Keys key)
    {
        // OnKeyDown and OnKeyUp are protected, so they are called through reflection to run the
        // control's key handling without a real key press.
        foreach (string name in new[] { "OnKeyDown", "OnKeyUp" })
            typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(control, new object[] { new KeyEventArgs(key) });
    }

    /// <summary>
    /// Writes a 44-byte PCM header plus dataSize bytes to the temp folder, overwriting any file of
    /// that name. For 8000 Hz, one channel and 8 bits, the byte rate is 8000 × 1 × 8 / 8 = 8000 and
    /// the block size is 1. The RIFF size of 36 + dataSize counts everything after its own first
    /// eight bytes.
    /// </summary>
    public static string Wav(string name, short channels, int sampleRate, short bits, int dataSize)
    {
        string path = Path.Combine(Path.GetTempPath(), name + ".wav");
        using (BinaryWriter w = new BinaryWriter(File.Create(path)))
        {
            w.Write("RIFF".ToCharArray());
            w.Write(36 + dataSize);
            w.Write("WAVEfmt ".ToCharArray());
            w.Write(16);
            w.Write((short)1);
            w.Write(channels);
            w.Write(sampleRate);
            w.Write(sampleRate * channels * bits / 8);
            w.Write((short)(channels * bits / 8));
            w.Write(bits);
            w.Write("data".ToCharArray());
            w.Write(dataSize);
            for (int i = 0; i < dataSize; ++i)
                w.Write((byte)(i * 7));
        }
        return path;
    }
}

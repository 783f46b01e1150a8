/*
 * Exercises the MainForm track grid with no device attached: adding WAV files, refusing other
 * files, keeping reference numbers unique, and deleting either whole rows or only their numbers.
 * NewForm adds each 800-byte 8 kHz file on its own, named track0, track1 and so on. Type edits the
 * Referense cell through the grid's editing control, so the grid's edit events fire as they would
 * for a user. Tests that raise message boxes answer them through MessageBoxes, in the order
 * listed.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

public class TrackListTests
{
    private static MainForm NewForm(int numTracks)
    {
        MainForm form = new MainForm();
        form.Show();
        for (int i = 0; i < numTracks; ++i)
            form.AddFiles(new[] { Ui.Wav("track" + i, 1, 8000, 8, 800) });
        return form;
    }

    private static void Type(MainForm form, int row, string text)
    {
        form.grid.CurrentCell = form.grid.Rows[row].Cells["Referense"];
        form.grid.BeginEdit(true);
        form.grid.EditingControl.Text = text;
        form.grid.EndEdit();
    }

    [Fact]
    public void AddShowsTheTrackRow()
    {
        using (MainForm form = NewForm(0))
        {
            form.AddFiles(new[] { Ui.Wav("ten seconds", 1, 44100, 16, 882000) });
            DataGridViewRow row = form.grid.Rows[0];
            Assert.Equal("ten seconds", row.Cells["TrackName"].Value);
            // At 44,100 Hz, one channel and 2 bytes a sample, 882,000 bytes play at 88,200 bytes a
            // second, so 10 s; 882,000 / 1024 ≈ 861.3, which shows as 861 КБ.
            Assert.Equal(" 0:00:10", row.Cells["Lenght"].Value);
            Assert.Equal("861 КБ", row.Cells["Size"].Value);
            Assert.Equal("44100 Гц 16 бит", row.Cells["Format"].Value);
        }
    }

    [Fact]
    public void NonWavFileIsRefused()
    {
        string path = Path.Combine(Path.GetTempPath(), "notes.wav");
        File.WriteAllText(path, "not a sound file, just some text in it");
        using (MainForm form = NewForm(0))
        using (MessageBoxes boxes = new MessageBoxes(DialogResult.OK))
        {
            form.AddFiles(new[] { path });
            // Text under a .wav name gives one error box and adds no track.
            Assert.Equal(new[] { "Ошибка" }, boxes.Captions);
            Assert.Empty(form.reporter.tracks);
        }
    }

    [Fact]
    public void TypedNumbersStayUnique()
    {
        using (MainForm form = NewForm(2))
        using (MessageBoxes boxes = new MessageBoxes(DialogResult.Yes, DialogResult.No, DialogResult.OK))
        {
            // Typing 5 on row 1 while row 0 holds it raises a warning; Yes moves the number there
            // and leaves row 0 empty.
            Type(form, 0, "5");
            Type(form, 1, "5");
            Assert.Equal("", form.grid.Rows[0].Cells["Referense"].Value);
            Assert.Equal(0, form.reporter.GetTrackReferenceNumber(0));
            Assert.Equal(5, form.reporter.GetTrackReferenceNumber(1));

            // Typing 5 on row 0 again warns again; No keeps the number on row 1, and row 0 stays
            // empty.
            Type(form, 0, "5");
            Assert.Equal("", form.grid.Rows[0].Cells["Referense"].Value);
            Assert.Equal(5, form.reporter.GetTrackReferenceNumber(1));

            // Text that is not a number gives an error and sets row 1's number back to 0.
            Type(form, 1, "five");
            Assert.Equal(new[] { "Внимание", "Внимание", "Ошибка" }, boxes.Captions);
            Assert.Equal(0, form.reporter.GetTrackReferenceNumber(1));
        }
    }

    [Fact]
    public void DeleteRemovesWholeRowsAndShiftsPointers()
    {
        using (MainForm form = NewForm(4))
        using (MessageBoxes boxes = new MessageBoxes(DialogResult.Yes, DialogResult.Yes))
        {
            // Row 1 is removed with the delete button and then row 0 with the Delete key, each
            // confirmed with Yes, which leaves track2 and track3.
            form.grid.ClearSelection();
            form.grid.Rows[1].Selected = true;
            form.deleteButton.PerformClick();
            form.grid.ClearSelection();
            form.grid.Rows[0].Selected = true;
            Ui.Press(form.grid, Keys.Delete);

            Assert.Equal(2, boxes.Captions.Count);
            Assert.Equal(2, form.reporter.tracks.Count);
            for (int i = 0; i < 2; ++i)
            {
                DataGridViewRow row = form.grid.Rows[i];
                // ArrayPointer is renumbered to match each row's index in reporter.tracks.
                Assert.Equal(i, row.Cells["ArrayPointer"].Value);
                Assert.Equal(row.Cells["TrackName"].Value, ((Track)form.reporter.tracks[i]).trackName);
            }
            Assert.Equal("track2", form.grid.Rows[0].Cells["TrackName"].Value);
        }
    }

    [Fact]
    public void DeleteOnNumberCellsClearsThem()
    {
        using (MainForm form = NewForm(2))
        {
            Type(form, 0, "3");
            Type(form, 1, "4");
            form.grid.ClearSelection();
            // With only number cells selected, Delete clears those numbers and removes no rows.
            form.grid.Rows[0].Cells["Referense"].Selected = true;
            form.grid.Rows[1].Cells["Referense"].Selected = true;
            Ui.Press(form.grid, Keys.Delete);

            Assert.Equal(2, form.reporter.tracks.Count);
            Assert.Equal(0, form.reporter.GetTrackReferenceNumber(0));
            Assert.Equal(0, form.reporter.GetTrackReferenceNumber(1));
            Assert.Equal("", form.grid.Rows[1].Cells["Referense"].Value);
        }
    }
}

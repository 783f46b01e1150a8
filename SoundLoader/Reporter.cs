/*
 * Keeps a list of audio tracks shown in a grid, assigns each track blocks of NAND memory, builds
 * page buffers to write, and queues outgoing commands. PrepareLoadingTrack claims free blocks in
 * the shared blocks array for the next unloaded track. GeneratePageContent then fills pageContent
 * with that track's audio for the current block and page. IncLoadingPointers advances until the
 * track ends, and ResetHeaderPointers then switches page building to track headers. Commands pass
 * through a ring buffer via AddCmd and GetCmd, with previewCmd returning the last one again. A
 * timer counts down a link-alive counter that ResetWatchTimer refills.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.IO;

public class Reporter
{
   public DataGridView dataGridViewTracks;        //Линк к коллекции отображения данных
   public Track tmpTrack;
   public System.Collections.ArrayList tracks;    //Массив загруженных треков
   /// <summary>
   /// Indexed by physical block number, where true means taken. This class never allocates it, so
   /// it must be assigned before RemoveTrack, FreeTrackBlocks or PrepareLoadingTrack run.
   /// </summary>
   public bool[] blocks;                          //Битовый массив для хранения признаков занятости блока памяти
   /// <summary>
   /// InitReporter zeroes these and nothing here sets them again. GetReporterTotalMemorySize
   /// multiplies three of them, so until they are filled in, total memory is 0 and every track with
   /// a nonzero size is marked as not fitting.
   /// </summary>
   public int pageTotalSizeNAND, pageDataSizeNAND, blockSizeNAND, numBlocksNAND;
   /// <summary>
   /// GeneratePageContent divides by this and by headerTrackSizeNAND when building header pages, so
   /// both must be nonzero by then.
   /// </summary>
   public int headerSegSizeNAND;                  //Размер сегмента в котором хранится заголовок - заголовок вместе с пустыми резервными байтами
   public int headerTrackSizeNAND;                //Полный размер заголовка трэка в памяти - заголовок вместе с резервными байтами и байтом подтверждения
   private bool isExist;                          //Признак наличия записей
   public bool isBuzy;
   public bool interruptLoading;
   public bool isGotTracksInfo;
   public bool strobMode;                         //Флаг режима строб
   /// <summary>
   /// A stored command holds at most this many bytes, counting the address and length bytes in
   /// front of the data; that is why maxDataLeng subtracts 2.
   /// </summary>
   private static int maxCmdLenght = 2128;
   private static int maxCmdNum = 128;            //Количество команд в кольцевом буфере команд
   private static int maxDataLeng = maxCmdLenght - 2;    //Максимальная размер полезных данных
   private byte[,] externCmd;                    //Массив хранения внешних команд
   private int[] externCmdLenght;                //Полные длины команд: в байте длины только младшие 8 бит
   private byte[] previewCmd;                    //Массив хранения один раз посланной команды
   /// <summary>
   /// P_ExternCmd is the next slot to write and P_LastExternCmd the next slot to read, and equal
   /// values mean the buffer is empty. When a write catches up with the reader, the oldest command
   /// is dropped, so at most maxCmdNum - 1 = 127 commands are held.
   /// </summary>
   private int P_ExternCmd;                      //Указатели кольцевого буфера команд
   private int P_LastExternCmd;
   private int watchTimerCount;
   /// <summary>
   /// Static, so every Reporter instance adds its own WatchConnect handler to the same timer, and
   /// each constructor call sets its Interval again and starts it.
   /// </summary>
   private static Timer watchTimer = new Timer();
   public bool updateReporterInfo;               //Флаг для обновления информации на экране при изменении очень замного параметров
   /// <summary>
   /// Counts the headers placed during the current header pass. GeneratePageContent turns it into
   /// the block and page where that pass continues, and ResetHeaderPointers zeroes it.
   /// </summary>
   private int numLoadedHeaders;

   public bool headerIsSended;
   public bool TrackIsPrepared;
   public int currOperatedTrack = 0;              //Указатели на исходные данные

   public bool BlockErased = false;
   /// <summary>
   /// currIndBlock is a position in the current track's trackBlocks list, while currNumBlock is the
   /// physical block number found at that position.
   /// </summary>
   public int currIndBlock = 0;
   public int currNumBlock = 0;                  //и на текущее состояние заливки трека
   public int NearestFreeReporterBlock = 0;

   public bool pageSended = false;
   public int currNumPage = 0;

   /// <summary>
   /// Not allocated in this class. GeneratePageContent writes up to pageDataSizeNAND + 4 ×
   /// attributeReserveNAND bytes into it, so it needs at least that length.
   /// </summary>
   public byte[] pageContent;
   public TextBox textBox;
   /// <summary>
   /// Index into tracks of the next track whose header GeneratePageContent will consider; it also
   /// moves past unloaded tracks.
   /// </summary>
   private int currentSendingHeader;

   private DataGridViewFormating dataGridViewFormating = new DataGridViewFormating();
   /// <summary>
   /// Each Reporter gets its own Settings, so limits, column layout and periods all come from that
   /// class's field defaults.
   /// </summary>
   private Settings settings = new Settings();

   /// <summary>
   /// Interval is oneCyclePeriod × 10 ms, which is 310 ms with the default of 31. With
   /// watchConnectPeriodSet at 70, a link with no activity is reported lost after 70 ticks, about
   /// 21.7 s.
   /// </summary>
   public Reporter(DataGridView dataGridView)
    {
        InitReporter(dataGridView);
        watchTimer.Tick += new EventHandler(WatchConnect);
        watchTimer.Interval = settings.oneCyclePeriod * 10;
        watchTimer.Start();                        //Таймер для обслуживания входящего потока команд
    }

   /// <summary>
   /// Returns every list, flag, pointer and command buffer to its starting state and rebuilds the
   /// grid; blocks and pageContent are left as they are. A second call subscribes the grid handlers
   /// again through InitDataGreedView, so each handler would then run twice per event.
   /// </summary>
   public void InitReporter(DataGridView dataGridView)
    {
        InitDataGreedView(dataGridView);
        watchTimerCount = settings.watchConnectPeriodSet;
        //Массив треков
        tracks = new System.Collections.ArrayList();
        //Константы
        pageTotalSizeNAND = 0;
        pageDataSizeNAND = 0;
        blockSizeNAND = 0;
        numBlocksNAND = 0;
        headerSegSizeNAND = 0;
        headerTrackSizeNAND = 0;
        //Переменные состояния
        isExist = false;
        isBuzy = false;
        interruptLoading = false;
        isGotTracksInfo = false;
        strobMode = false;
        //Интерфейс и массив комманд
        externCmd = new byte[maxCmdNum, maxCmdLenght];
        externCmdLenght = new int[maxCmdNum];
        previewCmd = new byte[maxCmdLenght];
        P_ExternCmd = 0;
        P_LastExternCmd = 0;
        //Messages flags settings
        updateReporterInfo = false;
        //Временные переменные для алгоритма обновления информации
        headerIsSended = true;
        TrackIsPrepared = false;
        currOperatedTrack = 0;
        BlockErased = false;
        currIndBlock = 0;     //и на текущее состояние заливки трека
        currNumBlock = 0;
        NearestFreeReporterBlock = 0;
        pageSended = false;
        currNumPage = 0;
        numLoadedHeaders = 0;
    }


   private void InitDataGreedView(DataGridView dataGridView)
   {
       // Columns and rows are removed before the layout from Settings is applied, so a used grid
       // starts over. The first column, ArrayPointer, has width 0 and stays hidden.
       dataGridViewTracks = dataGridView;
       dataGridViewTracks.Columns.Clear();
       dataGridViewTracks.Rows.Clear();
       dataGridViewFormating.DataGridViewFormatting(dataGridViewTracks,
                                                    settings.columnName,
                                                    settings.columnHeader,
                                                    settings.columnFormat,
                                                    settings.columnWidthEdit,
                                                    settings.columnAccessMode);

       //Регитсрация обработчика для исправления для обрабатки произошедших событий
       dataGridViewTracks.CellEndEdit += new DataGridViewCellEventHandler(dataGridView_CellEndEdit);
       dataGridViewTracks.KeyDown += new KeyEventHandler(dataGridView_KeyDown);
       dataGridViewTracks.KeyUp += new KeyEventHandler(dataGridView_KeyUp);
    }

   /// <summary>
   /// Rebuilds the rows from tracks while keeping the user's sort. The sorted column and direction
   /// are captured first and reapplied once the new rows exist; when no column is sorted, rows
   /// follow list order.
   /// </summary>
   public void UpdateDataGreedView()    //Обновление всех строк у списка
   {
       DataGridViewColumn tmpDataGridViewSortedColumn = dataGridViewTracks.SortedColumn;
       ListSortDirection tmpDataGridViewSortOrder = ListSortDirection.Ascending;
       if (dataGridViewTracks.SortOrder == SortOrder.Descending)
           tmpDataGridViewSortOrder = ListSortDirection.Descending;
      
       dataGridViewTracks.Rows.Clear();              
       
       for (int i=dataGridViewTracks.RowCount; i<tracks.Count; ++i)
       {
           AddRowForTrack(i);
       }
       if (tmpDataGridViewSortedColumn != null)
       {
           dataGridViewTracks.Sort(tmpDataGridViewSortedColumn, tmpDataGridViewSortOrder);
       }
   }

   /// <summary>
   /// Appends one row and fills its cells by column name. ArrayPointer holds the index into tracks,
   /// which is how the key, edit and remove handlers find the Track behind a row after sorting. An
   /// index past the end of the list adds nothing.
   /// </summary>
   private void AddRowForTrack(int i)        //Добавление строки для трека
   {
       if (i >= tracks.Count)
           return;

       Track tmpTrack = (Track)tracks[i];
       dataGridViewTracks.Rows.Add();
       dataGridViewTracks.Rows[dataGridViewTracks.RowCount - 1].Cells["ArrayPointer"].Value = i;

       if (tmpTrack.referenceNumber != 0)
           dataGridViewTracks.Rows[dataGridViewTracks.RowCount - 1].Cells["Referense"].Value = tmpTrack.referenceNumber.ToString();
       else dataGridViewTracks.Rows[dataGridViewTracks.RowCount - 1].Cells["Referense"].Value = "";
       
       dataGridViewTracks.Rows[dataGridViewTracks.RowCount - 1].Cells["TrackName"].Value = tmpTrack.trackName;
       
       dataGridViewTracks.Rows[dataGridViewTracks.RowCount - 1].Cells["IsLoaded"].Value = tmpTrack.isLoaded;
       
        int currTrackSize = tmpTrack.trackSize;
        string strLenght = "";
        // Seconds = bytes / (sampleRate × bytes per sample). For example, 1,764,000 bytes at 44100
        // Hz and 16 bits gives 1,764,000 / 88,200 = 20 s. numChannels is not part of the divisor,
        // and a sampleRate of 0 or a resolution below 8 throws DivideByZeroException.
        int tmpTrackTime = currTrackSize / (tmpTrack.sampleRate * (tmpTrack.resolution >> 3));
        int tmpTrackHour = tmpTrackTime / 3600;
        tmpTrackTime -= tmpTrackHour * 3600;
        // Hours below 10 get a leading space, and minutes and seconds get a leading zero, so 3725
        // s is shown as " 1:02:05".
        if (tmpTrackHour <= 9)
        {
            strLenght += " " + tmpTrackHour.ToString() + ":";
        }
        else
        {
            strLenght += tmpTrackHour.ToString() + ":";
        }

        int tmpTrackMinutes = tmpTrackTime / 60;
        tmpTrackTime -= tmpTrackMinutes * 60;
        if (tmpTrackMinutes <= 9)
        {
            strLenght += "0" + tmpTrackMinutes.ToString();
        }
        else
        {
            strLenght += tmpTrackMinutes.ToString();
        }

        strLenght += ":";

        if (tmpTrackTime <= 9)
        {
            strLenght += "0" + tmpTrackTime.ToString();
        }
        else
        {
            strLenght += tmpTrackTime.ToString();
        }
       
       dataGridViewTracks.Rows[dataGridViewTracks.RowCount - 1].Cells["Lenght"].Value = strLenght;
        // Sizes up to 1024 are shown in bytes and sizes up to 1 MiB in whole kilobytes by a 10-bit
        // shift, which truncates (1536 gives 1). Anything larger is shown in whole megabytes by a
        // 20-bit shift.
        if (currTrackSize <= 1024)
        {
            dataGridViewTracks.Rows[dataGridViewTracks.RowCount - 1].Cells["Size"].Value = currTrackSize.ToString() + " Б";
        }
        else if (currTrackSize <= 1048576)
        {
            dataGridViewTracks.Rows[dataGridViewTracks.RowCount - 1].Cells["Size"].Value = (currTrackSize >> 10).ToString() + " КБ";
        }
        else
        {
            dataGridViewTracks.Rows[dataGridViewTracks.RowCount - 1].Cells["Size"].Value = (currTrackSize >> 20).ToString() + " МБ";
        }

        dataGridViewTracks.Rows[dataGridViewTracks.RowCount - 1].Cells["Format"].Value = tmpTrack.sampleRate.ToString() + " Гц " + tmpTrack.resolution.ToString() + " бит";

        // Yellow marks a track that UpdateTracks or OnlyAddTrack found would not fit in memory.
        if (!tmpTrack.ableToLoadToReporter)
            dataGridViewTracks.Rows[dataGridViewTracks.RowCount - 1].DefaultCellStyle.BackColor = Color.Yellow;
        else dataGridViewTracks.Rows[dataGridViewTracks.RowCount - 1].DefaultCellStyle.BackColor = Control.DefaultBackColor;
        
    }

    /// <summary>
    /// While the grid is read-only, any key press shows an error and does nothing else.
    /// </summary>
    private void dataGridView_KeyDown(object sender, KeyEventArgs e)     //Обработчик клавиш в списке
    {
        DataGridView dataGridView = (DataGridView)sender;
        if (dataGridView.ReadOnly)
        {
            MessageBox.Show("В данный момент редактирование невозможно", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Delete with cells selected but no whole row selected only clears reference numbers, in
        // both the Track and the cell; deleting whole rows is handled in dataGridView_KeyUp.
        if (e.KeyData == Keys.Delete && dataGridView.SelectedRows.Count == 0)    //обработка кнопки Delete
        {
            foreach (DataGridViewCell cell in dataGridView.SelectedCells)
            {
                if (cell.ColumnIndex == dataGridView.Columns["Referense"].Index)
                {
                    int indexOfArrayTracks = Convert.ToInt32(dataGridView.Rows[cell.RowIndex].Cells["ArrayPointer"].Value);
                    (tracks[indexOfArrayTracks] as Track).referenceNumber = 0;
                    cell.Value = "";
                }
            }
        }
        
    }

    private void dataGridView_KeyUp(object sender, KeyEventArgs e)     //Обработчик клавиш в списке
    {
        DataGridView dataGridView = (DataGridView)sender;
        // Enter passes this read-only check, unlike in dataGridView_KeyDown.
        if (e.KeyData != Keys.Enter && dataGridView.ReadOnly)
        {
            MessageBox.Show("В данный момент редактирование невозможно", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        if (e.KeyData == Keys.Delete && dataGridView.SelectedRows.Count != 0)    //обработка кнопки Delete
        {
            RemoveSelectedTracks(dataGridView);
        }
    }
    
    /// <summary>
    /// Asks once for confirmation, then removes each selected row together with its track and its
    /// reserved blocks.
    /// </summary>
    public void RemoveSelectedTracks(DataGridView dataGridView)              //Удаление выбранных треков
    {
        if (MessageBox.Show("Действительно удалить выбранные треки?", "Внимание", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)          //Если пользователь подтвердил 
        {
            foreach (DataGridViewRow row in dataGridView.SelectedRows)
            {
                // Direct unboxing works because AddRowForTrack and the loop below store plain ints
                // in this cell.
                int i = (int)row.Cells["ArrayPointer"].Value;
                RemoveTrack(i);
                // Rows pointing past the removed index are shifted down to match the shortened
                // list; removing index 2 of 5 turns pointers 3 and 4 into 2 and 3.
                foreach (DataGridViewRow rowInList in dataGridView.Rows)
                {
                    int tmpArrayPointer = (int)rowInList.Cells["ArrayPointer"].Value;
                    if (tmpArrayPointer > i)
                    {
                        rowInList.Cells["ArrayPointer"].Value = tmpArrayPointer - 1;
                    }
                }
                dataGridView.Rows.Remove(row);

                // After each removal the header pass restarts from the first track, so the next
                // header pages are built from the shortened list.
                ResetHeaderPointers();                              //Перезагружаем заголовки, так как удаление трека приводит к перестраиванию всего движка
            }
        }
    }

    /// <summary>
    /// Returns the reference number of the single selected row, and only if its track is loaded.
    /// Every other case shows a message and returns 0, so 0 means nothing usable was selected.
    /// </summary>
    public int GetReferenceSelectedTrack()
    {
        int referenceNumber = 0;
        DataGridView dataGridView = dataGridViewTracks;
        if (dataGridView.SelectedRows.Count == 1)
        {
            string str = "0";

            foreach (DataGridViewRow row in dataGridView.SelectedRows)
            {
                try
                {
                    int arrayIndex = Convert.ToInt32(row.Cells["ArrayPointer"].Value);
                    if ((tracks[arrayIndex] as Track).isLoaded)
                    {
                        // An empty cell keeps the default "0", which yields 0 and the no-number
                        // message. The text is parsed as a decimal and cast to int, which drops
                        // any fraction.
                        if (row.Cells["Referense"].Value != null && row.Cells["Referense"].Value.ToString() != "")
                            str = row.Cells["Referense"].Value.ToString();
                        referenceNumber = (int)Convert.ToDecimal(str);
                        if (referenceNumber == 0)
                            MessageBox.Show("У выбранного трека отсутствует номер", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        MessageBox.Show("Данный трек еще не загружен", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                catch (Exception e)
                {
                    ShowExeption(e.Message);
                }
            }
        }
        else
            if (dataGridView.SelectedRows.Count == 0)
                MessageBox.Show("Сделайте выбор трека." + Environment.NewLine +
                                "Для выбора трека необходимо выбрать всю строку трека", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            else
                MessageBox.Show("Необходимо выбрать только один трек", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);


        return referenceNumber;
    }

    /// <summary>
    /// Applies an edited reference number to its track. Before a nonzero number is applied, the
    /// user decides whether another track already using that number gives it up.
    /// </summary>
    void dataGridView_CellEndEdit(object sender, DataGridViewCellEventArgs e)
    {
        DataGridView dataGridView = (DataGridView)sender;
        if (dataGridView.ReadOnly)
        {
            MessageBox.Show("В данный момент редактирование невозможно", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        if (e.ColumnIndex == dataGridView.Columns["Referense"].Index)          //Если это выделенная друг от друга ячейка, то заходим в этот if
        {
            int referenceNumber = 0;
            try
            {
                string tmpStr = "";
                try
                {
                    tmpStr = dataGridView.Rows[e.RowIndex].Cells[e.ColumnIndex].Value.ToString();
                }
                catch { }
                // An empty or unreadable cell gives 0. Text that does not parse shows an error and
                // also leaves 0, so typing letters then clears the track's number in the branch
                // below.
                if (tmpStr != "" && tmpStr != null)
                {
                    referenceNumber = (int)Convert.ToDecimal(tmpStr);
                }
            }
            catch
            {
                MessageBox.Show("Введите десятичное число", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            try
            {
                int indexOfArrayTracks = Convert.ToInt32(dataGridView.Rows[e.RowIndex].Cells["ArrayPointer"].Value);
                Track track = (tracks[indexOfArrayTracks] as Track);
                // Nothing happens when the number is unchanged and nonzero. Because the edited
                // track's own number differs in that branch, the duplicate search below can only
                // match other tracks.
                if (track.referenceNumber != referenceNumber || referenceNumber==0)
                {
                    if (referenceNumber != 0)
                    {
                        bool trackWithThisNumberExist = false;
                        int counter = 0;
                        // Only the first track holding the same number is handled, because both
                        // answers end the loop. counter runs in step with the list and gives that
                        // track's index.
                        foreach (Track tmpTrack in tracks)
                        {
                            if (tmpTrack.referenceNumber == referenceNumber)
                            {
                                //проверка на уникальность номера
                                trackWithThisNumberExist = true;
                                DialogResult result = MessageBox.Show("Трек с названием:" + Environment.NewLine +
                                                        "\"" + tmpTrack.trackName + "\"" + " уже имеет такой номер." + Environment.NewLine +
                                                        "Стереть номер у трека \"" + tmpTrack.trackName + "\"?", "Внимание",
                                                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                                if (result == DialogResult.Yes)
                                {
                                    //удаление номера у существующего трека
                                    tmpTrack.referenceNumber = 0;
                                    foreach (DataGridViewRow row in dataGridViewTracks.Rows)
                                    {
                                        // Finds the other track's row through its ArrayPointer,
                                        // since the grid may be sorted differently from the list.
                                        if ((int)(row.Cells["ArrayPointer"].Value) == counter)
                                        {
                                            row.Cells["Referense"].Value = "";
                                        }
                                    }
                                    //установка нового номера                          
                                    track.referenceNumber = referenceNumber;
                                    break;
                                }
                                else
                                {
                                    // When the user refuses, the cell goes back to the track's
                                    // previous number, or blank for 0.
                                    if (track.referenceNumber == 0)
                                        dataGridView.Rows[e.RowIndex].Cells["Referense"].Value = "";
                                    else
                                        dataGridView.Rows[e.RowIndex].Cells["Referense"].Value = track.referenceNumber;
                                    break;
                                }
                            }
                            ++counter;
                        }
                        if (!trackWithThisNumberExist)
                        {
                            track.referenceNumber = referenceNumber;
                        }
                    }
                    else
                    {
                        track.referenceNumber = referenceNumber;
                        dataGridView.Rows[e.RowIndex].Cells["Referense"].Value = "";
                    }

                    // Header pages carry reference numbers, so any change restarts the header
                    // pass. Exceptions from the row or track lookup are caught and ignored.
                    ResetHeaderPointers();                          //Чтобы заголовки перегенирировались в соответствии с новыми данными
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Accepts only the seven listed sample rates, 1 or 2 channels, and 8- or 16-bit resolution.
    /// The track must also hold at least one block, and only then is its first block checked
    /// against the loaded tracks.
    /// </summary>
    public bool ValidateTrack(Track track)     //Проверка на корректность параметров трека
    {
        bool result = true;
        switch (track.sampleRate)
        {
            case 44100:
                break;
            case 32000:
                break;
            case 22050:
                break;
            case 16000:
                break;
            case 11025:
                break;
            case 8000:
                break;
            case 6000:
                break;
            default:
                result = false;
                break;
        }

        if (track.numChannels == 0 || track.numChannels > 2)
            result = false;

        switch (track.resolution)
        {
            case 8:
                break;
            case 16:
                break;
            default:
                result = false;
                break;
        }

        if ((track.trackBlocks.Count == 0) || (track.trackBlocks == null))            //Чекаем есть ли свободное место в памяти, и не 0 ли резмер трека
            result = false;

        if (result)
        {
            result = ValidateTrackBlocks(track);
        }
        return result;
    }

    /// <summary>
    /// Fails when any loaded track in the list starts at the same physical block. It reads
    /// trackBlocks[0], so the track needs at least one block, which ValidateTrack checks first.
    /// </summary>
    public bool ValidateTrackBlocks(Track track)             //Проверка на уже существующие блоки
    {
        bool result = true;
        int firstBlock = (int)track.trackBlocks[0];
        foreach (Track tmpTrack in tracks)
        {
            if (tmpTrack.isLoaded)
            {
                if (((int)tmpTrack.trackBlocks[0] == firstBlock))
                    result = false;                  //Таких блоков не должно быть
            }
        }
        return result;
    }

    /// <summary>
    /// Empties the ring buffer and the repeat buffer. externCmdLenght keeps its old values, and
    /// AddCmd rewrites a slot's length before that slot can be read.
    /// </summary>
    public void ResetCommandsArray()                          //Очищение массивов хранения команд
    {
        externCmd = new byte[maxCmdNum, maxCmdLenght];
        previewCmd = new byte[maxCmdLenght];
        P_ExternCmd = 0;
        P_LastExternCmd = 0;
    }

    public int GetReporterTotalMemorySize()                   //Получение информации о размере памяти
    {
        // Bytes per page × pages per block × blocks, computed in int. For example, 2048 × 64 ×
        // 1024 = 134,217,728.
        return pageDataSizeNAND * blockSizeNAND * numBlocksNAND;
    }

    public int GetReporterUsedMemorySize()                    //Получение информации о занятой памяти
    {
        // Counts every track in the list, loaded or not.
        int tmpSum = 0;
        foreach (Track tmpTrack in tracks)
        {
            tmpSum += tmpTrack.trackSize;
        }
        return tmpSum;
    }
    public bool ReporterMemoryIsOverflow()                    //Проверка на переполнение памяти
    {
        // Used memory equal to total memory still counts as fitting.
        if (GetReporterTotalMemorySize() >= GetReporterUsedMemorySize())
            return false;
        return true;
    }

    /// <summary>
    /// Marks tracks as fitting by a running sum in list order, so a track fits only if it and all
    /// tracks before it fit. With 100 bytes of memory and sizes 60, 50 and 10, the sums are 60, 110
    /// and 120, giving true, false, false.
    /// </summary>
    public void UpdateTracks()
    {
        int tmpReporterMemorySize = GetReporterTotalMemorySize();
        int tmpUsedMemorySize = 0;
        foreach (Track tmpTrack in tracks)
        {
            tmpUsedMemorySize += tmpTrack.trackSize;
            if (tmpUsedMemorySize > tmpReporterMemorySize)
                tmpTrack.ableToLoadToReporter = false;
            else
                tmpTrack.ableToLoadToReporter = true;
        }
        UpdateDataGreedView();
    }

    public void AddTrack(Track tmpTrack)
    {
        OnlyAddTrack(tmpTrack);
    }

    /// <summary>
    /// Adds the track and its row. The track is marked loadable only if the whole list still fits;
    /// otherwise ableToLoadToReporter keeps whatever value the Track already had.
    /// </summary>
    public void OnlyAddTrack(Track tmpTrack)
    {
        tracks.Add(tmpTrack);
        if (!ReporterMemoryIsOverflow())
            tmpTrack.ableToLoadToReporter = true;
        AddRowForTrack(tracks.Count - 1);
    }

    /// <summary>
    /// Frees the track's blocks and removes it from the list, so later tracks shift down one index.
    /// Grid rows are not touched here; RemoveSelectedTracks renumbers them.
    /// </summary>
    public void RemoveTrack(int ind)        //Удаление трека из списка с очисткой зарезервированных блоков в памяти
    {
        if (ind < tracks.Count && tracks.Count != 0)      //Аккуратнее при удалении
        {
            foreach (int tmpBlocks in (tracks[ind] as Track).trackBlocks)        //и заодно уж освободить занятые блоки в памяти
            {
                blocks[tmpBlocks] = false;
            }
            tracks.RemoveAt(ind);                         //Сам трек
        }
    }

    /// <summary>
    /// The track stays in the list, and its trackBlocks list keeps the block numbers that are now
    /// marked free.
    /// </summary>
    public void FreeTrackBlocks(int ind)        //Функция освобождения блоков в памяти без удаления трека из списка
    {
        if (ind < tracks.Count && tracks.Count != 0)      //Аккуратнее при удалении
        {
            foreach (int tmpBlocks in (tracks[ind] as Track).trackBlocks)        //и заодно уж освободить занятые блоки в памяти
            {
                blocks[tmpBlocks] = false;
            }
        }
    }

    /// <summary>
    /// Restarts loading at the first track with the block search at block 0; header state is left
    /// as it is.
    /// </summary>
    public void ResetLoadingPointers()     //Функция сброса переменных состояния (обычно перед заливкой)
    {
        TrackIsPrepared = false;
        currOperatedTrack = 0;
        BlockErased = false;
        currIndBlock = 0;
        currNumBlock = 0;
        NearestFreeReporterBlock = 0;
        pageSended = false;
        currNumPage = 0;
    }

    /// <summary>
    /// Finds the first track from currOperatedTrack onward that fits and is not loaded, and claims
    /// one free block for each full or partial block of its size. Returns false when no such track
    /// remains.
    /// </summary>
    public bool PrepareLoadingTrack()      //Функция проверяющая необходимость начать процесс заливки трека
    {
        TrackIsPrepared = false;
        BlockErased = false;
        currIndBlock = 0;
        currNumBlock = 0;
        currNumPage = 0;
        while (currOperatedTrack<tracks.Count && !TrackIsPrepared)
        {
            Track tmpTrack = (Track)tracks[currOperatedTrack];
            if (tmpTrack.ableToLoadToReporter && !tmpTrack.isLoaded)
            {
                TrackIsPrepared = true;
                int currTrackMemorySize = tmpTrack.trackSize;
                int sizeMemoryForTrack = blockSizeNAND * pageDataSizeNAND;
                while (currTrackMemorySize != 0)
                {
                    if (currTrackMemorySize >= sizeMemoryForTrack || (currTrackMemorySize < sizeMemoryForTrack && currTrackMemorySize != 0))
                    {
                        // Each pass claims one block, subtracting a full block's bytes or zeroing
                        // the final partial amount. For example, 10,000 bytes with 4096-byte
                        // blocks takes three passes: 5904, 1808, 0.
                        if (currTrackMemorySize >= sizeMemoryForTrack)
                            currTrackMemorySize -= sizeMemoryForTrack;
                        else
                            currTrackMemorySize = 0;

                        bool tmpBoolUsingBlock = false;
                        // The search starts at NearestFreeReporterBlock, so blocks are handed out
                        // in rising order and lower free blocks are reused only after
                        // ResetLoadingPointers. If no free block is found, the size still counts
                        // down and the track gets fewer blocks.
                        for (int i = NearestFreeReporterBlock; i < blocks.Length && !tmpBoolUsingBlock; ++i)
                        {
                            if (!(blocks[i]))
                            {
                                blocks[i] = true;    //Цепочка нумерующихся блоков для данного трека
                                tmpBoolUsingBlock = true;
                                NearestFreeReporterBlock = i + 1;
                                tmpTrack.trackBlocks.Add(i); 
                            }
                        }
                    }
                }

                
                // A track of size 0 claims no blocks, so this index throws.
                currNumBlock = (int)tmpTrack.trackBlocks[0];
                TrackIsPrepared = true;
            }
            else
            {
                ++currOperatedTrack;
            }
        }
        return TrackIsPrepared;
    }

    /// <summary>
    /// In audio mode (headerIsSended true), fills pageContent with one page of the current track
    /// plus its block attributes. Otherwise it fills pageContent with as many track headers as fit
    /// and works out where that header pass continues.
    /// </summary>
    public bool GeneratePageContent()      //Генерирование содержимого страницы памяти для заливки
    {
        bool res = false;
        if (headerIsSended)
        {
            Track tmpTrack = (Track)tracks[currOperatedTrack];
            // The file is opened on each call and closed at the end. The open is outside the try,
            // so a missing file throws to the caller.
            FileStream audioFile = new FileStream(tmpTrack.trackPath, FileMode.Open, FileAccess.Read);
            BinaryReader audioReader = new BinaryReader(audioFile);
            // The file offset scales the memory position by the channel count and skips the file
            // header. With 2048-byte pages, 64 pages per block, block index 1, page 3 and stereo:
            // (131072 + 6144) × 2 + 44 = 274,476.
            long startPointerForAudio = (currIndBlock * blockSizeNAND * pageDataSizeNAND + currNumPage * pageDataSizeNAND) * tmpTrack.numChannels + settings.headerSyze;
            long audioLenght = audioFile.Length;
            if (startPointerForAudio < audioLenght)
            {
                long realSamplesToLoad = audioLenght - startPointerForAudio;
                if (realSamplesToLoad > pageDataSizeNAND * tmpTrack.numChannels)
                    realSamplesToLoad = pageDataSizeNAND * tmpTrack.numChannels;
                try
                {
                    audioFile.Seek(startPointerForAudio, System.IO.SeekOrigin.Begin);
                    if (tmpTrack.numChannels == 1)
                        audioReader.Read(pageContent, 0, (int)realSamplesToLoad);
                    else
                    {
                        // Stereo data is read as pairs of 16-bit samples, and each pair is
                        // averaged into one little-endian mono sample, so 1000 and 3000 give 2000.
                        // A stereo page reads twice pageDataSizeNAND bytes and stores half of
                        // them.
                        for (int k = 0; k < realSamplesToLoad >> 2; k++)
                        {
                            int sample = audioReader.ReadInt16();
                            sample += audioReader.ReadInt16();
                            sample = sample >> 1;
                            pageContent[k * 2] = (byte)(sample & (0xFF));
                            pageContent[k * 2 + 1] = (byte)(sample >> 8);
                        }
                    }
                    // Shifting by numChannels - 1 turns file bytes into stored bytes: unchanged
                    // for mono, halved for stereo (4096 becomes 2048).
                    realSamplesToLoad = realSamplesToLoad >> (tmpTrack.numChannels - 1);
                    int pointerBlockAttribute = pageDataSizeNAND;
                    // After the data area come attributeReserveNAND identical copies of four
                    // bytes: the stored byte count and the next physical block number, both
                    // big-endian. The last block of a track names itself.
                    for (int k = 0; k < settings.attributeReserveNAND; k++)
                    {
                        pageContent[pointerBlockAttribute++] = (byte)(realSamplesToLoad >> 8);
                        pageContent[pointerBlockAttribute++] = (byte)(realSamplesToLoad & (0xFF));

                        int nextBlockValidationNumber = currNumBlock;
                        if (currIndBlock < (tmpTrack.trackBlocks.Count - 1))
                        {
                            nextBlockValidationNumber = (int)tmpTrack.trackBlocks[currIndBlock + 1];
                        }
                        else
                            nextBlockValidationNumber = currNumBlock;
                        pageContent[pointerBlockAttribute++] = (byte)(nextBlockValidationNumber >> 8);
                        pageContent[pointerBlockAttribute++] = (byte)(nextBlockValidationNumber & (0xFF));
                    }
                    res = true;
                }
                catch (Exception exc)
                {
                    string strExeption = exc.Message;
                    if (strExeption == "Input string was not in a correct format.")
                        MessageBox.Show("Неверный формат ввода", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    else if (strExeption == "Value was either too large or too small for an unsigned byte.")
                        MessageBox.Show("Превышено максимальное значение", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    else
                        ShowExeption(exc.Message);
                }
            }
            audioReader.Close();
            audioFile.Close();
        }
        else
        {
            // Header mode: unused bytes stay 0xFF.
            for (int i = 0; i < pageContent.Length; ++i)
            {
                pageContent[i] = 0xFF;
            }
            int i_page = 0;
            int j = 0;
            // A page holds pageDataSizeNAND / headerTrackSizeNAND slots, and slot j starts at j ×
            // settings.headerSizeNAND. Unloaded tracks move currentSendingHeader on without taking
            // a slot.
            while (currentSendingHeader < tracks.Count && j < pageDataSizeNAND / headerTrackSizeNAND)
        {
                Track tmpTrack = (Track)tracks[currentSendingHeader];
                if (tmpTrack.isLoaded)
                {
                    i_page = j * settings.headerSizeNAND;
                    if (i_page < pageDataSizeNAND)
                    {
                        res = true;
                        ++numLoadedHeaders;
                        ++j;
                        // Each of the attributeReserveNAND copies is 7 bytes: start block,
                        // reference number and sample rate as big-endian 16-bit values, then one
                        // resolution byte. 44100 Hz is stored as 0xAC, 0x44.
                        for (int k = 0; k < settings.attributeReserveNAND; ++k)
                        {
                            int tmpStartBlockAddrDecremented = numBlocksNAND - 1;
                            if (tmpTrack.trackBlocks != null)
                                tmpStartBlockAddrDecremented = (int)tmpTrack.trackBlocks[0];                         //Адрес начал трека
                            pageContent[i_page++] = (byte)(tmpStartBlockAddrDecremented >> 8);
                            pageContent[i_page++] = (byte)(tmpStartBlockAddrDecremented);

                            int tmpReferenceNumber = 0;
                            try
                            {
                                tmpReferenceNumber = tmpTrack.referenceNumber;
                            }
                            catch (Exception exc)
                            {
                                ShowExeption(exc.ToString());
                            }
                            pageContent[i_page++] = (byte)(tmpReferenceNumber >> 8);
                            pageContent[i_page++] = (byte)(tmpReferenceNumber);
                            pageContent[i_page++] = (byte)(tmpTrack.sampleRate >> 8);
                            pageContent[i_page++] = (byte)(tmpTrack.sampleRate);
                            pageContent[i_page++] = (byte)(tmpTrack.resolution);
                        }
                        string tmpString = tmpTrack.trackName;
                        if (tmpString == "" || tmpString == null)
                            tmpString = "NoName";
                        // Encoding.Default follows the runtime and system settings, so the bytes
                        // stored for non-ASCII names can differ between machines.
                        byte[] tmpArrayByte = System.Text.Encoding.Default.GetBytes(tmpString);

                        // The name is cut to nameTrackSizeNAND - 1 = 31 bytes and followed by a
                        // zero byte, so one header uses at most 28 + 32 = 60 bytes.
                        for (int k = 0; k < tmpArrayByte.Length && k < settings.nameTrackSizeNAND - 1; ++k)
                            pageContent[i_page++] = tmpArrayByte[k];
                        pageContent[i_page++] = 0;    //Все трэки должны бить с концевиком
                    }
                }
                ++currentSendingHeader;
            }
            if (res)             //Если был выполнен цикал формировани заголовков
            {
                //Вычисляем указатели на место прерывания предыдщей заливки
                int tmpNumLoadedHeaders = numLoadedHeaders;
                // Each block takes numBlocksNAND / headerSegSizeNAND headers and each page takes
                // pageDataSizeNAND / headerTrackSizeNAND. Because the tests use >, an exact
                // multiple stays on the earlier page: with 16 per page, 16 headers leave page 0
                // and 17 give page 1.
                currIndBlock = 0;
                currNumPage = 0;
                while (tmpNumLoadedHeaders > numBlocksNAND / headerSegSizeNAND)
                {
                    tmpNumLoadedHeaders -= numBlocksNAND / headerSegSizeNAND;
                        ++currIndBlock;
                }
                while (tmpNumLoadedHeaders > pageDataSizeNAND / headerTrackSizeNAND)     
                {
                    tmpNumLoadedHeaders -= pageDataSizeNAND / headerTrackSizeNAND;
                    ++currNumPage;
                }
                // In header mode the block index is also the physical block, so headers occupy
                // blocks counted from 0.
                currNumBlock = currIndBlock;
            }
        }
        // False when the audio offset is past the end of the file, when reading threw, or when no
        // loaded track was left to give a header.
        return res;
    }

    /// <summary>
    /// Advances one page. After blockSizeNAND pages it moves to the next block in the track's list
    /// and clears BlockErased; past the last block, the track is finished and the header pass
    /// begins.
    /// </summary>
    public void IncLoadingPointers()    //Функция перенаправления указателей для дальнейшей загрузки данных трека
    {
        ++currNumPage;
        if (currNumPage >= blockSizeNAND)
        {
            currNumPage = 0;
            BlockErased = false;
            ++currIndBlock;
            currNumBlock = 0;
            
            Track tmpTrack = ((Track) tracks[currOperatedTrack]);
            if (currIndBlock >= tmpTrack.trackBlocks.Count)
            {
                PrepareForHeaderSending();
            }
            else
                currNumBlock = (int)tmpTrack.trackBlocks[currIndBlock];
        }
    }

    /// <summary>
    /// Every completed track restarts the header pass from the first track, so all header pages are
    /// rebuilt with the new track included.
    /// </summary>
    public void PrepareForHeaderSending()   //Переход к заливке заголовков
    {
        ((Track) tracks[currOperatedTrack]).isLoaded = true;
        TrackIsPrepared = false;
        ResetHeaderPointers();
    }

    /// <summary>
    /// headerIsSended false switches GeneratePageContent to header mode. currOperatedTrack is kept,
    /// so audio loading can resume with the same track index.
    /// </summary>
    public void ResetHeaderPointers()      //Переход это сброса переменных состояния заливки всех заголовков
    {
        currentSendingHeader = 0;
        headerIsSended = false;
        BlockErased = false;
        numLoadedHeaders = 0;
        currIndBlock = 0;
        currNumBlock = 0;
        currNumPage = 0;
    }

    public int GetNumLoadedTracks()         //Просто получить количество загруженных треков
    {
        int numLoadedTracks = 0;
        foreach (Track tmpTrack in tracks)
        {
            if (tmpTrack.isLoaded)
                ++numLoadedTracks;
        }
        return numLoadedTracks;
    }

    /// <summary>
    /// Only a real change raises updateReporterInfo; repeated calls with the same value do nothing.
    /// </summary>
    public void SetIsExist(bool val)        //Установка признака наличия связи с устройством
    {
        if (isExist != val)
        {
            isExist = val;
            updateReporterInfo = true;
        }
    }

    public bool GetIsExist()              //Получить признак наличия связи с устройством
    {
        return isExist;
    }

    private void WatchConnect(Object myObject, EventArgs myEventArgs) //Обработчик таймера для опроса наличия связи с устройством
    {
        // In strobe mode every tick counts as link activity.
        if (strobMode)
        {
            ResetWatchTimer();
            return;
        }
        if (watchTimerCount != 0)
        {
            watchTimerCount--;
            // When the count reaches 0, ResetWatchTimer refills it and sets isExist to true. The
            // following lines then set it to false and raise updateReporterInfo, so each expired
            // period ends with the link marked lost and a new countdown.
            if (watchTimerCount == 0)
            {
                ResetWatchTimer();
                if (isExist)
                {
                    isExist = false;
                    updateReporterInfo = true;
                }
            }
        }
    }

    /// <summary>
    /// Stores the command as address, length and data. The length byte holds only the low 8 bits,
    /// so the full length is kept in externCmdLenght for GetCmd.
    /// </summary>
    public void AddCmd(byte[] cmd)                 //Добавление команды для дальнейшей отправки
    {
        int tmpCmdLenght = cmd.Length - 1;
        // Empty commands and commands of maxCmdLenght or more bytes are dropped without notice.
        // Data therefore never exceeds 2126 bytes, and a 300-byte command stores length byte 43
        // (299 & 0xFF).
        if (cmd.Length >= maxCmdLenght || tmpCmdLenght<0)
            return;
        externCmd[P_ExternCmd, 0] = cmd[0];
        externCmd[P_ExternCmd, 1] = (byte)tmpCmdLenght;
        externCmdLenght[P_ExternCmd] = tmpCmdLenght;
        for (int i = 0; i < maxCmdLenght && i < tmpCmdLenght; ++i)
            externCmd[P_ExternCmd, i + 2] = cmd[i + 1];

        // When the buffer is full, the read pointer is pushed ahead, which discards the oldest
        // command.
        IncPointer(ref P_ExternCmd, maxCmdNum);
        if (P_ExternCmd == P_LastExternCmd)
        {
            IncPointer(ref P_LastExternCmd, maxCmdNum);
        }
    }

    /// <summary>
    /// Uses the same address, length and data layout as AddCmd. Bytes beyond the new data keep
    /// whatever previewCmd held before.
    /// </summary>
    public void SaveToPreviewCmd(byte[] cmd)     //Переписать кроме адреса прибора
    {
        int tmpCmdLenght = cmd.Length - 1;
        if (cmd.Length >= maxCmdLenght || tmpCmdLenght < 0)
            return;
        previewCmd[0] = cmd[0];
        previewCmd[1] = (byte)tmpCmdLenght;
        for (int i = 0; i < maxCmdLenght && i < tmpCmdLenght; ++i)
            previewCmd[i + 2] = cmd[i + 1];
    }

    /// <summary>
    /// A previewCmd with any nonzero byte is returned as the whole maxCmdLenght-byte array itself,
    /// not a trimmed copy, so the receiver must rely on the length byte.
    /// </summary>
    public byte[] GetCmd()                       //Получить последнюю команду
    {
        bool previewCmdIsSet = false;
        for (int i = 0; i < previewCmd.Length && !previewCmdIsSet; ++i)           //Если имеем хоть один ненулевой элемент, то используем именно его
        {
            if (previewCmd[i] != 0)
                previewCmdIsSet = true;
        }
        if (previewCmdIsSet)
            return previewCmd;

        // Returns a single zero byte when the buffer is empty or a stored length is too long.
        byte[] returnByte = new byte[1];
        if (P_ExternCmd == P_LastExternCmd)            //Буфер команд пуст - тогда посылаем ничем
            return returnByte;
        int tmpcmdLenght = externCmdLenght[P_LastExternCmd];
        if (tmpcmdLenght > maxDataLeng)                //Если длина данный превышает крайнд опустимую длину, то не посылаем
        {
            IncPointer(ref P_LastExternCmd, maxCmdNum);
            return returnByte;
        }
        // The command is also copied into previewCmd, so later calls return it again until
        // ResetPreviewCmd zeroes it. A command with address 0 and no data is all zeros and does
        // not repeat.
        byte[] tmparray = new byte[tmpcmdLenght + 2];
        for (int i = 0; i < tmpcmdLenght + 2; ++i)
        {
            tmparray[i] = externCmd[P_LastExternCmd, i];
            previewCmd[i] = tmparray[i];
        }
        IncPointer(ref P_LastExternCmd, maxCmdNum);
        return tmparray;
    }

    public void ResetPreviewCmd()
    {
        for (int i=0; i<previewCmd.Length; ++i)
             previewCmd[i]=0;
    }

    /// <summary>
    /// Wraps to 0 at arrSize, so 127 becomes 0 when arrSize is 128.
    /// </summary>
    private void IncPointer(ref int pointer, int arrSize)     //Контроллируемое перемещение указателей
    {
        pointer = pointer + 1;
        if (pointer >= arrSize)
        {
            pointer = 0;
        }
    }

    /// <summary>
    /// Raises updateReporterInfo only when the link was marked lost, then marks it present and
    /// restarts the countdown at watchConnectPeriodSet ticks.
    /// </summary>
    public void ResetWatchTimer() //Перезаписать таймер - назначить продолжительность времени "наличия соединения"
    {
        if (!isExist)
        {
            updateReporterInfo = true;
        }
        isExist = true;
        watchTimerCount = settings.watchConnectPeriodSet;
    }

    /// <summary>
    /// Changes only the Track; the grid cell and the header pages are not updated.
    /// </summary>
    public void SetTrackReferenceNumber(int ind, int referenceNumber)
    {
        if (ind < tracks.Count && tracks.Count != 0) 
            (tracks[ind] as Track).referenceNumber = referenceNumber;
    }

    /// <summary>
    /// An index past the list returns 0, the same value as a track without a number.
    /// </summary>
    public int GetTrackReferenceNumber(int ind)
    {
        if (ind < tracks.Count && tracks.Count != 0)
            return (tracks[ind] as Track).referenceNumber;
        return 0;
    }
    
    /// <summary>
    /// Compares the exception text with two English runtime messages; any other text, including a
    /// localized one, is shown unchanged.
    /// </summary>
    private void ShowExeption(string exept)
    {
        if (exept == "Input string was not in a correct format.")
            MessageBox.Show("Неверный формат ввода", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
        else if (exept == "Value was either too large or too small for an unsigned byte.")
            MessageBox.Show("Превышено максимальное значение", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
        else
            MessageBox.Show(exept, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

}

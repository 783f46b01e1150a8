public class Settings
{
    //Communication constants
    public int baudRate = 250000;
    /// <summary>
    /// The timer interval is this value times 10 ms.
    /// </summary>
    public int oneCyclePeriod = 31;       //Период выполнения 1 цикла вызова функции ProcessSoundsReceiveEvent в месекундах x 10
    public int fullCyclePeriod = 90;      //Период выполнения всех циклов вызова функции ProcessSoundsReceiveEvent в месекундах x 10
    public int watchConnectPeriodFail = 100;
    /// <summary>
    /// Number of watch timer ticks without a response before the link counts as lost; 70 * 310 ms
    /// is about 21.7 s.
    /// </summary>
    public int watchConnectPeriodSet = 70;
    //Header constants
    public int headerSyze = 44;        //Размер заголовка аудиофайла в формате РСМ
    public int attributeReserveNAND = 4;            //Число параметров трэка в заголовке
    /// <summary>
    /// This fixed header step must be at least the packed header size, 60 bytes.
    /// </summary>
    public int headerSizeNAND = 128;                //Размер заголовка трэка в памяти include reserve area for atribute and acknowledgement
    public int totalHeaderTrackSizeNAND;            //Полный размер заголовка трэка в памяти - заголовок вместе с резервными байтами и байтом подтверждения

    public int startBlockAddrSizeNAND = 2;                     //Размер адреса трека в памяти
    public int numRefTrackSizeNAND = 2;                //Размер описателя трека как числа в памяти
    public int sampleRateTrackSizeNAND = 2;                //Размер параметра трека частота дискретизации в памяти
    public int resolutionTrackSizeNAND = 1;                //Размер параметра трека длины кода дискретизации в памяти
    public int nameTrackSizeNAND = 32;               //Размер описателя трека как строки в памяти

    public string deviceName = "Оповеститель №";
    public string message = "Трек №";

    //Datagtidview constants  
    public int[] columnWidthEdit = {0, 60, 200, 60, 70, 60, 90 };
    public string[] columnName = { "ArrayPointer", "Referense", "TrackName", "IsLoaded", "Lenght", "Size", "Format" };
    public string[] columnHeader = { "", "№ Трека", "Название трека", "Загружен", "Длина", "Объем", "Формат" };
    public string[] columnFormat = { "", "", "", "check", "t", "", "" };
    public string[] columnAccessMode = { "r", "", "r", "r", "r", "r", "r" };

    public Settings()
    {
        // (2 + 2 + 2 + 1) * 4 + 32 gives 60 bytes for one packed header.
        totalHeaderTrackSizeNAND = (startBlockAddrSizeNAND + numRefTrackSizeNAND + sampleRateTrackSizeNAND + resolutionTrackSizeNAND) * attributeReserveNAND + nameTrackSizeNAND;
    }
}

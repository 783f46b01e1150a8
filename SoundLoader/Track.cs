/// <summary>
/// Holds one audio track's format, size, file path, reference number, load flags and assigned
/// memory block numbers.
/// </summary>
public class Track
{
    public int trackSize;
    public int sampleRate;
    public int resolution;
    public int numChannels;
    public int referenceNumber;
    public bool ableToLoadToReporter;
    public bool isLoaded;
    public string trackName = "";
    public string trackPath = "";
    public System.Collections.ArrayList trackBlocks = new System.Collections.ArrayList();
}

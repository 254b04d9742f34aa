namespace ic4
{
    /// <summary>
    /// Counters of a display; IDisplay hands it out.
    /// </summary>
    public class DisplayStatistics
    {
    }
}

namespace RankedPeak.Models
{
    /// <summary>
    /// Ein Split: Segmentname und die Laufzeit seit dem Start in ms. Die Namen stehen so in
    /// runs.json, im Renn-Ergebnis und in den Ghost-Antworten des Servers.
    /// </summary>
    public class SplitRecord
    {
        public string SegmentName { get; set; } = string.Empty;
        public long ElapsedMs { get; set; }
    }
}

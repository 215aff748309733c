namespace RankedPeak.Timer
{
    /// <summary>
    /// Armed: bereit, wartet auf den Lauf. WaitingForInput: Lauf geladen, die Uhr startet mit der
    /// ersten Eingabe. Running: die Uhr laeuft. Finished: Endzeit eingefroren, RunRecord liegt vor.
    /// </summary>
    public enum TimerState
    {
        Armed,
        WaitingForInput,
        Running,
        Finished
    }
}

namespace Syromex.AntiPiracy
{
    public enum AntiPiracyResult
    {
        Success,
        Failure,
        Piracy
    }
}

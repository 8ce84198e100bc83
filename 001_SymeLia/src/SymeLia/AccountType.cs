namespace Syromex.AntiPiracy
{
    public enum AccountType
    {
        RegCode,
        WID,
        WAF
    }
}

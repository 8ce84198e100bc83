namespace Syromex.AntiPiracy
{
    public enum AntiPiracyErrorCode
    {
        Ok = 0,
        DllNotFound = 80000001,
        HashVerify,
        SignatureError,
        Piracy,
        ArgumentError,
        VerifyFailed
    }
}

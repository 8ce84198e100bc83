namespace Syromex.AntiPiracy
{
    public delegate void AntiPiracyCallback(object sender, AntiPiracyEventArgs e);
}

internal static class AssemblyInfo
{
    public const string AssemblyVersion = "1.0.0.23";
    public const int VersionCode = 23;

}

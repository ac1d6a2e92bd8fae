/// <summary>
/// Supplies the server address, version, team and extra fields that Arayuz writes into the page
/// script.
/// </summary>
internal static class Ayar
{
    public const string Sunucu = "https://destek.ornek.example";
    public const string Surum = "1.0.0";

    public static string Ek() { return ""; }

    public static readonly string Kilit = "DALVERIA-Uzaktan-Destek";
    public static readonly string Ekip = "";
}

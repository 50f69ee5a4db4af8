namespace RestoranPOS.Services;

public static partial class LicencaService
{
    // ID procesora (naziv + identifikator iz registra) koji se šalje serveru.
    private static string CpuId()
    {
        // Any registry failure gives "". If both values are empty the result is "" and not "|".
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            var naziv = k?.GetValue("ProcessorNameString")?.ToString()?.Trim() ?? "";
            var oznaka = k?.GetValue("Identifier")?.ToString()?.Trim() ?? "";
            return naziv.Length == 0 && oznaka.Length == 0 ? "" : $"{naziv}|{oznaka}";
        }
        catch { return ""; }
    }

    // ID sistemskog diska (putanja uređaja prvog diska iz registra) koji se šalje serveru.
    private static string DiskId()
    {
        try
        {
            // Value "0" is the device path of the first disk. A missing key or value gives "".
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\disk\Enum");
            return k?.GetValue("0")?.ToString() ?? "";
        }
        catch { return ""; }
    }
}

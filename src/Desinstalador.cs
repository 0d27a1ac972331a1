/*
 * Adds and removes the app's entry in the system's installed-programs list and tears down the
 * installation. RegistrarNoWindows runs after an install or update. The UninstallString it writes
 * runs this same launcher with /uninstall, which leads to Desinstalar. Registration is skipped
 * when a test config file sits beside the executable. Each step swallows its own errors so one
 * failure does not stop the rest.
 */
using System.IO;
using System.Linq;
using System.Diagnostics;
using Microsoft.Win32;

namespace ZalraLia;

public static class Desinstalador
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\SolvetorII";
    /// <summary>
    /// Re-evaluated on every access, so adding or removing the file takes effect without a restart.
    /// </summary>
    private static bool ModoTeste => File.Exists(Path.Combine(AppContext.BaseDirectory, "config_teste.json"));

    public static void RegistrarNoWindows(string gameDir, int versao)
    {
        if (ModoTeste) return;
        try
        {
            var exeAtual = Environment.ProcessPath!;
            var exeNaPasta = Path.Combine(gameDir, Instalador.LauncherNaPasta);
            // If the copy fails, the uninstall entry points at the running executable instead of
            // the copy in the game folder.
            try
            {
                if (!string.Equals(exeAtual, exeNaPasta, StringComparison.OrdinalIgnoreCase))
                    File.Copy(exeAtual, exeNaPasta, overwrite: true);
            }
            catch { exeNaPasta = exeAtual; }
            using var key = Registry.LocalMachine.CreateSubKey(UninstallKey);
            key!.SetValue("DisplayName", "Solvetor II");
            key.SetValue("DisplayVersion", $"1.0.{versao}");
            key.SetValue("Publisher", "Solvetor");
            key.SetValue("DisplayIcon", Path.Combine(gameDir, "Diablo II.exe") + ",0");
            key.SetValue("InstallLocation", gameDir);
            key.SetValue("UninstallString", $"\"{exeNaPasta}\" /uninstall");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            try
            {
                var bytes = new DirectoryInfo(gameDir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
                // Stored in kilobytes, e.g. 5,242,880 bytes becomes 5120.
                key.SetValue("EstimatedSize", (int)(bytes / 1024), RegistryValueKind.DWord);
            }
            catch { }
        }
        catch { }
    }

    public static void Desinstalar(string gameDir)
    {
        try
        {
            var lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Solvetor II.lnk");
            if (File.Exists(lnk)) File.Delete(lnk);
        }
        catch { }
        try
        {
            // Removes the per-user game and network settings keys and the compatibility-mode
            // values for the two game executables; missing keys or values are ignored.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Blizzard Entertainment\Diablo II", throwOnMissingSubKey: false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Battle.net\Configuration", throwOnMissingSubKey: false);
            using var ac = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", true);
            ac?.DeleteValue(@"C:\Diablo II\Game.exe", throwOnMissingValue: false);
            ac?.DeleteValue(@"C:\Diablo II\Diablo II.exe", throwOnMissingValue: false);
        }
        catch { }
        try { Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false); } catch { }
        // This process may be running from inside the game folder, so it cannot delete the folder
        // itself. A temporary batch script checks every two seconds whether this process ID is
        // still listed, then deletes the folder and finally itself.
        try
        {
            var bat = Path.Combine(Path.GetTempPath(), "solvetor_remover.bat");
            var pid = Environment.ProcessId;
            var script = "@echo off\r\n" +
                         ":espera\r\n" +
                         "timeout /t 2 /nobreak >nul\r\n" +
                         "tasklist /nh /fi \"PID eq " + pid + "\" | find \"" + pid + "\" >nul && goto espera\r\n" +
                         "rmdir /s /q \"" + gameDir + "\"\r\n" +
                         "del \"%~f0\"\r\n";
            File.WriteAllText(bat, script);
            Process.Start(new ProcessStartInfo { FileName = bat, UseShellExecute = true, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
        }
        catch { }
    }
}

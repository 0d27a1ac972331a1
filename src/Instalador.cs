/*
 * Performs the setup steps that follow a download and starts the game. CopiarLauncherParaPasta,
 * ImportarReg and CriarAtalho run in sequence once files are in place, and JogarAgora starts the
 * game executable with fixed parameters. A test config file beside the executable turns most of
 * these into no-ops or limits the shortcut to the game folder.
 */
using System.Diagnostics;
using System.IO;

namespace ZalraLia;

public static class Instalador
{
    public const string ParametrosJogo = "-direct -w";
    public const string LauncherNaPasta = "Solvetor II Launcher.exe";
    private static bool ModoTeste => File.Exists(Path.Combine(AppContext.BaseDirectory, "config_teste.json"));
    public static void ImportarReg(string gameDir)
    {
        if (ModoTeste) return;
        // The file inside the game folder is tried first. Only the first file found is imported,
        // silently, and the call blocks until the import ends.
        var candidatos = new[] { Path.Combine(gameDir, "solvetor.reg"), @"C:\solvetor.reg" };
        foreach (var reg in candidatos)
        {
            if (File.Exists(reg))
            {
                var psi = new ProcessStartInfo { FileName = "regedit.exe", Arguments = "/s \"" + reg + "\"", UseShellExecute = true, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
                Process.Start(psi)?.WaitForExit();
                return;
            }
        }
    }

    public static void CriarAtalho(string gameDir)
    {
        var launcher = Path.Combine(gameDir, LauncherNaPasta);
        var diabloExe = Path.Combine(gameDir, "Diablo II.exe");
        if (ModoTeste)
        {
            // In test mode only the game-folder shortcut is made, and the desktop is left
            // untouched.
            CriarUmAtalho(Path.Combine(gameDir, "Solvetor II.lnk"), launcher, gameDir, diabloExe);
            return;
        }
        var lnkDesktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Solvetor II.lnk");
        var lnkGame = Path.Combine(gameDir, "Solvetor II.lnk");
        CriarUmAtalho(lnkDesktop, launcher, gameDir, diabloExe);
        CriarUmAtalho(lnkGame, launcher, gameDir, diabloExe);
    }

    private static void CriarUmAtalho(string lnkPath, string alvoExe, string gameDir, string iconeExe)
    {
        // Builds a PowerShell command that creates the shortcut through the WScript.Shell COM
        // object. The shortcut passes -jogar, so a launch from it updates and then starts the game
        // on its own.
        var ps = "$s=(New-Object -ComObject WScript.Shell).CreateShortcut('" + EscaparAspas(lnkPath) + "');" +
                 "$s.TargetPath='" + EscaparAspas(alvoExe) + "';" +
                 "$s.Arguments='-jogar';" +
                 "$s.WorkingDirectory='" + EscaparAspas(gameDir) + "';" +
                 "$s.IconLocation='" + EscaparAspas(iconeExe) + ",0';" +
                 "$s.Description='Solvetor II';" +
                 "$s.Save()";
        var psi = new ProcessStartInfo { FileName = "powershell.exe", Arguments = "-NoProfile -ExecutionPolicy Bypass -Command \"" + ps + "\"", UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
        Process.Start(psi)?.WaitForExit();
    }

    /// <summary>
    /// Doubles single quotes, which is how a literal quote is written inside a PowerShell
    /// single-quoted string, e.g. O'Neil becomes O''Neil.
    /// </summary>
    private static string EscaparAspas(string valor) => valor.Replace("'", "''");

    public static void CopiarLauncherParaPasta(string gameDir)
    {
        if (ModoTeste) return;
        try
        {
            var exeAtual = Environment.ProcessPath!;
            var destino = Path.Combine(gameDir, LauncherNaPasta);
            // Skipped when already running from the destination, since a file cannot be copied
            // over itself.
            if (!string.Equals(exeAtual, destino, StringComparison.OrdinalIgnoreCase))
                File.Copy(exeAtual, destino, overwrite: true);
        }
        catch { }
    }
    public static void JogarAgora(string gameDir)
    {
        if (ModoTeste)
        {
            System.Windows.MessageBox.Show("MODO TESTE: 'Jogar' funcionaria aqui.", "Solvetor II");
            return;
        }
        var exe = Path.Combine(gameDir, "Diablo II.exe");
        Process.Start(new ProcessStartInfo { FileName = exe, Arguments = ParametrosJogo, WorkingDirectory = gameDir, UseShellExecute = true });
    }
}

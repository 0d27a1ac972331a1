/*
 * Reads the command line at startup. A case-insensitive -jogar flag is recorded so the main window
 * starts the game once updating finishes. An /uninstall flag instead asks for confirmation,
 * removes the install only on Yes, and shuts the app down without ever opening the main window.
 */
using System.Windows;

namespace ZalraLia;

public partial class App : Application
{
    public static bool AutoJogar { get; private set; }
    protected override void OnStartup(StartupEventArgs e)
    {
        AutoJogar = e.Args.Any(a => a.Equals("-jogar", StringComparison.OrdinalIgnoreCase));
        if (e.Args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            var gameDir = @"C:\Diablo II";
            var r = MessageBox.Show(
                "Deseja remover o Solvetor II?\n\nIsso apagará a pasta do jogo (C:\\Diablo II), o atalho e as configurações. Seus personagens ficam salvos no servidor.",
                "Remover Solvetor II", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (r == MessageBoxResult.Yes)
            {
                Desinstalador.Desinstalar(gameDir);
                MessageBox.Show("Solvetor II removido.", "Solvetor II", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            Shutdown();
            return;
        }
        base.OnStartup(e);
    }
}

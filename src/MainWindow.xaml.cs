/*
 * Runs the launcher window. On load it fetches the manifest, checks local files, downloads
 * whatever differs, applies setup and records the new version, while news loads alongside. The
 * game folder and manifest address come from fixed defaults unless a test config file overrides
 * them, and the config is read once for the whole process. Status and progress reach the UI
 * through the dispatcher. When everything is current the Play button is enabled, or the game
 * starts at once if the app was launched with -jogar.
 */
using System.Windows;
using System.Windows.Input;
using System.Linq;
using System.Text.Json;
using System.IO;

namespace ZalraLia;

public partial class MainWindow : Window
{
    private static readonly (string GameDir, string ManifestUrl) _cfg = CarregarConfig();
    private static string GameDir => _cfg.GameDir;
    private static string ManifestUrl => _cfg.ManifestUrl;

    /// <summary>
    /// Either key may be absent, which keeps its default; a malformed file is ignored and both
    /// defaults are kept.
    /// </summary>
    private static (string, string) CarregarConfig()
    {
        string gameDir = @"C:\Diablo II";
        string manifestUrl = "http://203.0.113.10/launcher/versao.json";
        try
        {
            var testePath = Path.Combine(AppContext.BaseDirectory, "config_teste.json");
            if (File.Exists(testePath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(testePath));
                var r = doc.RootElement;
                if (r.TryGetProperty("gameDir", out var g)) gameDir = g.GetString()!;
                if (r.TryGetProperty("manifestUrl", out var u)) manifestUrl = u.GetString()!;
            }
        }
        catch { }
        return (gameDir, manifestUrl);
    }

    private readonly Updater _updater;
    private Manifesto? _manifesto;

    public MainWindow()
    {
        InitializeComponent();
        _updater = new Updater(GameDir, ManifestUrl);
        // IniciarFluxoAsync catches its own exceptions, so none escape this async handler.
        Loaded += async (_, _) => await IniciarFluxoAsync();
    }

    private void BarraTitulo_Drag(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }
    private void Minimizar_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

    private void SetStatus(string status, string detalhe = "")
    {
        Dispatcher.Invoke(() =>
        {
            TxtStatus.Text = status;
            TxtDetalhe.Text = detalhe;
        });
    }

    private void SetProgresso(double pct)
    {
        Dispatcher.Invoke(() =>
        {
            // The fill width is a fraction of the bar's container and falls back to 400 when the
            // parent is not a FrameworkElement. The fraction is clamped, e.g. 150 fills the whole
            // bar and -5 empties it.
            var larguraTotal = (BarraFill.Parent as FrameworkElement)?.ActualWidth ?? 400;
            BarraFill.Width = Math.Max(0, Math.Min(1, pct / 100.0)) * larguraTotal;
            // At 0 the label is blank rather than showing 0%.
            TxtPct.Text = pct > 0 ? $"{pct:0}%" : "";
        });
    }

    private async Task IniciarFluxoAsync()
    {
        // News is not awaited, so a slow news fetch cannot hold up the update.
        _ = CarregarNewsAsync();
        try
        {
            SetStatus("Verificando atualizações...", "Conectando ao servidor Solvetor II");
            _manifesto = await _updater.BaixarManifestoAsync();

            // Created on the UI thread, so reports made from other threads run this callback back
            // on that thread.
            var progress = new Progress<ProgressoUpdate>(p =>
            {
                SetStatus(RotuloFase(p.Fase), p.Detalhe);
                SetProgresso(p.Percentual);
            });

            var pendentes = await _updater.VerificarAsync(_manifesto, progress);

            if (pendentes.Count == 0)
            {
                Finalizar("Pronto para jogar!", $"Versão {_manifesto.versao} — tudo atualizado.");
                return;
            }

            // Integer division rounds down, e.g. 1,572,864 bytes shows as 1 MB.
            long mb = pendentes.Sum(a => a.tamanho) / (1024 * 1024);
            // A missing or unreadable version file reads as 0 and is treated as a fresh install;
            // this only changes the label.
            bool instalacaoNova = _updater.VersaoLocal() == 0;
            SetStatus(instalacaoNova ? "Instalando o Solvetor II..." : "Atualizando...", $"{pendentes.Count} arquivo(s), ~{mb} MB");

            await _updater.BaixarArquivosAsync(_manifesto, pendentes, progress);

            SetStatus("Aplicando configuração...", "Registro e atalho da área de trabalho");
            await Task.Run(() =>
            {
                Instalador.CopiarLauncherParaPasta(GameDir);
                Instalador.ImportarReg(GameDir);
                Instalador.CriarAtalho(GameDir);
                Desinstalador.RegistrarNoWindows(GameDir, _manifesto.versao);
            });

            // Written only after every download and setup step has succeeded, so a failure leaves
            // the previous version number in place.
            _updater.GravarVersaoLocal(_manifesto.versao);
            Finalizar("Pronto para jogar!", $"Versão {_manifesto.versao} instalada com sucesso.");
        }
        catch (Exception ex)
        {
            SetStatus("Erro ao atualizar", ex.Message);
            SetProgresso(0);
            LogErro(ex);
        }
    }

    private async Task CarregarNewsAsync()
    {
        try
        {
            var news = await _updater.BuscarUltimaNewsAsync();
            Dispatcher.Invoke(() =>
            {
                if (news is null)
                {
                    TxtNewsCorpo.Text = "Não foi possível carregar as novidades agora.";
                    return;
                }
                TxtNewsData.Text = news.Value.Data ?? "";
                TxtNewsCorpo.Text = string.IsNullOrWhiteSpace(news.Value.Corpo) ? "Sem novidades no momento." : news.Value.Corpo;
            });
        }
        catch
        {
            Dispatcher.Invoke(() => TxtNewsCorpo.Text = "Não foi possível carregar as novidades.");
        }
    }

    /// <summary>
    /// Appends a timestamped entry with the exception type, message and stack trace to a text file
    /// beside the executable; a failure to write it is ignored.
    /// </summary>
    private static void LogErro(Exception ex)
    {
        try
        {
            var log = Path.Combine(AppContext.BaseDirectory, "launcher_erro.txt");
            File.AppendAllText(log, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}\n\n");
        }
        catch { }
    }

    /// <summary>
    /// Unknown phases are shown under their raw name.
    /// </summary>
    private static string RotuloFase(string fase) => fase switch
    {
        "Verificando" => "Verificando arquivos...",
        "Baixando" => "Baixando atualização...",
        "Aplicando" => "Aplicando...",
        _ => fase
    };

    private void Finalizar(string status, string detalhe)
    {
        SetStatus(status, detalhe);
        SetProgresso(100);
        Dispatcher.Invoke(() => BtnJogar.IsEnabled = true);
        // With -jogar the game starts and the app exits straight away, without waiting for the
        // button.
        if (App.AutoJogar)
        {
            Dispatcher.Invoke(() =>
            {
                SetStatus("Iniciando o jogo...", "Bons caçadas em Santuário!");
                Instalador.JogarAgora(GameDir);
                System.Windows.Application.Current.Shutdown();
            });
        }
    }

    private void BtnJogar_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Instalador.JogarAgora(GameDir);
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            SetStatus("Não foi possível iniciar o jogo", ex.Message);
        }
    }
}

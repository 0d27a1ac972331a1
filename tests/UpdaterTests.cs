/*
 * Runs Updater end to end against the folder server from stubs/, with one temporary folder and
 * port per test. Publicar puts a file under the served arquivos/ folder and returns its manifest
 * entry, and NovoManifesto points base_url at that folder. The tests then call Updater in a
 * launcher's order: fetch the manifest, compare local files, download the pending ones, and record
 * the version.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace ZalraLia.Tests;

// Cada teste serve a sua própria pasta temporária pelo servidor de stubs/, numa porta livre.
public class UpdaterTests : IDisposable
{
    private readonly string _pasta = Directory.CreateTempSubdirectory("zalralia_").FullName;
    private readonly string _servida;
    private readonly string _jogo;
    private readonly string _url;
    private readonly HttpListener _servidor;

    public UpdaterTests()
    {
        _servida = Directory.CreateDirectory(Path.Combine(_pasta, "servidor")).FullName;
        _jogo = Directory.CreateDirectory(Path.Combine(_pasta, "jogo")).FullName;
        // Binding to port 0 lets the OS pick a free port, and stopping the listener right away
        // frees that port for the HTTP server.
        var livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        _url = $"http://127.0.0.1:{porta}/";
        _servidor = Servidor.Iniciar(_servida, porta);
    }

    public void Dispose()
    {
        _servidor.Close();
        Directory.Delete(_pasta, true);
    }

    private Updater NovoUpdater() => new(_jogo, _url + "versao.json");

    private Manifesto NovoManifesto(params ArquivoManifesto[] arquivos) =>
        new() { versao = 5, nome = "teste", base_url = _url + "arquivos/", arquivos = arquivos.ToList() };

    private ArquivoManifesto Publicar(string path, string conteudo)
    {
        var bytes = Encoding.UTF8.GetBytes(conteudo);
        var arquivo = Path.Combine(_servida, "arquivos", path);
        Directory.CreateDirectory(Path.GetDirectoryName(arquivo)!);
        File.WriteAllBytes(arquivo, bytes);
        // Lowercase hex SHA-256 of the exact bytes written, with tamanho as their byte count;
        // "igual" gives 5.
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        return new ArquivoManifesto { path = path, hash = hash, tamanho = bytes.Length };
    }

    [Fact]
    public async Task Atualizacao_baixa_o_velho_e_o_que_falta_e_grava_a_versao()
    {
        // ok.txt matches byte for byte; velho.txt keeps the same 5-byte size with other content,
        // so only the hash catches it; curto.txt differs in size (7 vs 12 bytes); the last file is
        // absent and sits in a subfolder whose name has a space.
        var ok = Publicar("ok.txt", "igual");
        var velho = Publicar("velho.txt", "novo!");
        var curto = Publicar("curto.txt", "tamanho novo");
        var falta = Publicar("sub pasta/arquivo novo.txt", "conteúdo");
        File.WriteAllText(Path.Combine(_jogo, "ok.txt"), "igual");
        File.WriteAllText(Path.Combine(_jogo, "velho.txt"), "velho");
        File.WriteAllText(Path.Combine(_jogo, "curto.txt"), "tamanho");
        File.WriteAllText(Path.Combine(_servida, "versao.json"),
            System.Text.Json.JsonSerializer.Serialize(NovoManifesto(ok, velho, curto, falta)));
        var updater = NovoUpdater();

        var m = await updater.BaixarManifestoAsync();
        var pendentes = await updater.VerificarAsync(m);
        Assert.Equal(new[] { "velho.txt", "curto.txt", "sub pasta/arquivo novo.txt" }, pendentes.Select(a => a.path));
        // No version has been recorded yet, so the local version reads 0.
        Assert.Equal(0, updater.VersaoLocal());

        await updater.BaixarArquivosAsync(m, pendentes);
        foreach (var arq in pendentes)
            Assert.Equal(File.ReadAllBytes(Path.Combine(_servida, "arquivos", arq.path)),
                File.ReadAllBytes(Path.Combine(_jogo, arq.path)));
        // A second check after downloading must find nothing pending.
        Assert.Empty(await updater.VerificarAsync(m));

        updater.GravarVersaoLocal(m.versao);
        Assert.Equal(5, updater.VersaoLocal());
    }

    [Fact]
    public async Task Download_com_hash_errado_falha_sem_deixar_arquivo()
    {
        var arq = Publicar("a.txt", "conteúdo");
        // Overwriting the hash makes the served bytes fail verification.
        arq.hash = new string('0', 64);

        // xUnit's Assert.ThrowsAsync<Exception> requires exactly Exception, not a subclass.
        var ex = await Assert.ThrowsAsync<Exception>(() => NovoUpdater().BaixarArquivosAsync(NovoManifesto(arq), [arq]));
        Assert.Contains("Hash inválido", ex.Message);
        Assert.Empty(Directory.GetFiles(_jogo));
    }

    [Fact]
    public async Task Download_de_arquivo_que_o_servidor_nao_tem_falha_apos_as_tentativas()
    {
        var arq = new ArquivoManifesto { path = "ausente.txt", hash = new string('0', 64), tamanho = 1 };
        var relogio = Stopwatch.StartNew();

        await Assert.ThrowsAsync<HttpRequestException>(() => NovoUpdater().BaixarArquivosAsync(NovoManifesto(arq), [arq]));
        // Requiring at least 5 s shows the attempts pause between tries instead of failing at
        // once.
        Assert.True(relogio.Elapsed >= TimeSpan.FromSeconds(5), "as esperas entre as três tentativas somam 6 s");
        Assert.Empty(Directory.GetFiles(_jogo));
    }

    [Fact]
    public async Task Manifesto_sem_base_url_e_recusado()
    {
        File.WriteAllText(Path.Combine(_servida, "versao.json"), """{"versao":1,"arquivos":[]}""");

        var ex = await Assert.ThrowsAsync<Exception>(() => NovoUpdater().BaixarManifestoAsync());
        Assert.Equal("Manifesto sem base_url.", ex.Message);
    }

    [Fact]
    public async Task Caminho_que_sai_da_pasta_do_jogo_e_recusado()
    {
        var arq = new ArquivoManifesto { path = "../fora.txt", hash = new string('0', 64), tamanho = 1 };

        // Verification alone already rejects a path that leads out of the game folder.
        var ex = await Assert.ThrowsAsync<Exception>(() => NovoUpdater().VerificarAsync(NovoManifesto(arq)));
        Assert.Contains("Caminho inválido", ex.Message);
    }

    /// <summary>
    /// A braced tag opens an entry. The result is the first tag's text and the lines up to the next
    /// tag, and untagged text comes back trimmed with a null tag.
    /// </summary>
    [Theory]
    [InlineData("{12/12} Primeira\nlinha\n{01/12} Segunda", "12/12", "Primeira\nlinha")]
    [InlineData("  Só texto\n", null, "Só texto")]
    [InlineData(null, null, null)]
    public async Task News_traz_a_primeira_entrada(string? conteudo, string? data, string? corpo)
    {
        // With null content no news.txt exists, so the server answers 404 and the expected result
        // is null.
        if (conteudo is not null) File.WriteAllText(Path.Combine(_servida, "news.txt"), conteudo);

        var news = await NovoUpdater().BuscarUltimaNewsAsync();
        Assert.Equal(corpo is null ? null : (data, corpo), news);
    }
}

/*
 * Synchronises the game folder with a JSON manifest fetched over HTTP. The manifest lists each
 * file's relative path, SHA-256 hash and size, plus a base URL. VerificarAsync compares the folder
 * against it and returns the files to fetch. BaixarArquivosAsync then downloads those files,
 * checks them and moves them into place. A hidden version file in the game folder records the last
 * version fully applied.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalraLia;

public class Manifesto
{
    /// <summary>
    /// Lower-case property names match the manifest's JSON keys, since the serializer compares
    /// names case-sensitively by default.
    /// </summary>
    public int versao { get; set; }
    public string nome { get; set; }
    public string base_url { get; set; }
    public List<ArquivoManifesto> arquivos { get; set; } = new();
}

public class ArquivoManifesto
{
    public string path { get; set; } = "";
    public string hash { get; set; } = "";
    public long tamanho { get; set; }
}

public class ProgressoUpdate
{
    public string Fase { get; set; } = "";
    public string Detalhe { get; set; } = "";
    public double Percentual { get; set; }
}

public class Updater
{
    private readonly HttpClient _http;
    private readonly string _gameDir;
    private readonly string _manifestUrl;
    private readonly string _versaoLocalPath;

    public Updater(string gameDir, string manifestUrl)
    {
        _gameDir = gameDir;
        _manifestUrl = manifestUrl;
        _versaoLocalPath = Path.Combine(gameDir, ".solvetor_versao");
        _http = new HttpClient();
        // Applies per request; downloads also cancel on their own after five minutes with no data.
        _http.Timeout = TimeSpan.FromMinutes(30);
        _http.DefaultRequestHeaders.Add("User-Agent", "ZalraLia/1.0");
    }

    public async Task<Manifesto> BaixarManifestoAsync()
    {
        var json = await _http.GetStringAsync(_manifestUrl);
        var m = JsonSerializer.Deserialize<Manifesto>(json)
                ?? throw new Exception("Manifesto inválido.");
        // Download URLs are built from base_url, so a manifest without it is refused before any
        // checks run.
        if (string.IsNullOrWhiteSpace(m.base_url))
            throw new Exception("Manifesto sem base_url.");
        return m;
    }

    public int VersaoLocal()
    {
        try
        {
            if (File.Exists(_versaoLocalPath))
                return int.Parse(File.ReadAllText(_versaoLocalPath).Trim());
        }
        catch { }
        return 0;
    }

    public async Task<List<ArquivoManifesto>> VerificarAsync(Manifesto m, IProgress<ProgressoUpdate>? prog = null)
    {
        var pendentes = new List<ArquivoManifesto>();
        int total = m.arquivos.Count;
        int i = 0;
        foreach (var arq in m.arquivos)
        {
            i++;
            // Progress counts files, not bytes, e.g. the 2nd of 3 files reports 66.7%.
            prog?.Report(new ProgressoUpdate
            {
                Fase = "Verificando",
                Detalhe = $"{arq.path} ({i} de {total})",
                Percentual = total > 0 ? i * 100d / total : 0
            });

            var localPath = ResolverCaminhoLocal(arq.path);
            // Cheaper checks come first. A missing file or a size mismatch marks the file pending
            // without hashing, and only files of the right size are hashed.
            if (!File.Exists(localPath)) { pendentes.Add(arq); continue; }
            var fi = new FileInfo(localPath);
            if (fi.Length != arq.tamanho) { pendentes.Add(arq); continue; }
            var hash = await CalcularHashAsync(localPath);
            if (!hash.Equals(arq.hash, StringComparison.OrdinalIgnoreCase))
                pendentes.Add(arq);
        }
        return pendentes;
    }

    public async Task BaixarArquivosAsync(Manifesto m, List<ArquivoManifesto> pendentes,
        IProgress<ProgressoUpdate>? prog = null, CancellationToken ct = default)
    {
        long totalBytes = pendentes.Sum(a => a.tamanho);
        long feitos = 0;
        int n = 0;
        int total = pendentes.Count;

        const int MAX_TENTATIVAS = 3;
        // Trailing slashes are normalised to exactly one, so base URLs with or without a slash
        // join the same way.
        string baseUrl = m.base_url.TrimEnd('/') + "/";

        foreach (var arq in pendentes)
        {
            ct.ThrowIfCancellationRequested();
            n++;

            string destino = ResolverCaminhoLocal(arq.path);
            var dir = Path.GetDirectoryName(destino)!;
            Directory.CreateDirectory(dir);

            // Each path segment is escaped separately so the separators survive, e.g. data\My
            // File.bin becomes data/My%20File.bin.
            string caminhoCodificado = string.Join("/",
                arq.path.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));
            string url = baseUrl + caminhoCodificado;

            string tmp = destino + ".baixando";
            // Holds the byte count at the start of this file. Each retry resets to it so a partial
            // attempt is not counted twice.
            long baseFeitos = feitos;

            // Only the first two failures are retried, after 2 and then 4 seconds. The third
            // failure, or any failure after cancellation, propagates to the caller.
            for (int tentativa = 1; ; tentativa++)
            {
                try
                {
                    feitos = baseFeitos;
                    using var ctsArquivo = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Re-armed after every chunk, so this acts as a five-minute no-data timeout
                    // rather than a limit on the whole file.
                    ctsArquivo.CancelAfter(TimeSpan.FromMinutes(5));
                    var tk = ctsArquivo.Token;

                    using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, tk);
                    resp.EnsureSuccessStatusCode();
                    using var src = await resp.Content.ReadAsStreamAsync(tk);
                    using var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true);
                    var buffer = new byte[65536];
                    int lidos;
                    while ((lidos = await src.ReadAsync(buffer, tk)) > 0)
                    {
                        await dst.WriteAsync(buffer.AsMemory(0, lidos), tk);
                        feitos += lidos;
                        ctsArquivo.CancelAfter(TimeSpan.FromMinutes(5));
                        prog?.Report(new ProgressoUpdate
                        {
                            Fase = "Baixando",
                            Detalhe = $"{arq.path} ({n} de {total})",
                            Percentual = totalBytes > 0 ? feitos * 100d / totalBytes : 0
                        });
                    }
                    break;
                }
                catch (Exception) when (tentativa < MAX_TENTATIVAS && !ct.IsCancellationRequested)
                {
                    if (File.Exists(tmp))
                    {
                        try { File.Delete(tmp); } catch { }
                    }
                    await Task.Delay(TimeSpan.FromSeconds(2 * tentativa), ct);
                }
            }

            // The download goes to a .baixando file and replaces the real file only once its hash
            // matches. On a mismatch the temp file is deleted and the existing file is left as it
            // was.
            var hashBaixado = await CalcularHashAsync(tmp);
            if (!hashBaixado.Equals(arq.hash, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(tmp); } catch { }
                throw new Exception($"Hash inválido para {arq.path}.");
            }

            if (File.Exists(destino))
            {
                // Clearing attributes first lets a read-only existing file be deleted.
                try { File.SetAttributes(destino, FileAttributes.Normal); } catch { }
                File.Delete(destino);
            }
            File.Move(tmp, destino);
        }
    }

    private string ResolverCaminhoLocal(string relativo)
    {
        // An empty game folder falls back to the current directory.
        var baseDir = Path.GetFullPath(string.IsNullOrEmpty(_gameDir) ? "." : _gameDir);
        // The trailing separator stops a sibling folder whose name merely starts with the game
        // folder's name from passing the prefix check. Paths such as ..\x that resolve outside the
        // folder are rejected.
        var raiz = Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + Path.DirectorySeparatorChar;
        var completo = Path.GetFullPath(Path.Combine(baseDir, relativo));
        if (!completo.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
            throw new Exception($"Caminho inválido no manifesto: {relativo}");
        return completo;
    }

    public void GravarVersaoLocal(int versao)
    {
        // The hidden attribute is cleared before writing, because overwriting a hidden file this
        // way fails, and it is set again afterwards.
        if (File.Exists(_versaoLocalPath))
        {
            try { File.SetAttributes(_versaoLocalPath, FileAttributes.Normal); } catch { }
        }
        File.WriteAllText(_versaoLocalPath, versao.ToString());
        try { File.SetAttributes(_versaoLocalPath, FileAttributes.Hidden); } catch { }
    }

    public async Task<(string? Data, string Corpo)?> BuscarUltimaNewsAsync()
    {
        try
        {
            // The news file's URL is the manifest URL with versao.json replaced by news.txt.
            var newsUrl = _manifestUrl.Replace("versao.json", "news.txt");
            var txt = await _http.GetStringAsync(newsUrl);
            if (string.IsNullOrWhiteSpace(txt)) return null;
            // Takes the first {header} and the text up to the next {header} or the end of the
            // file, e.g. {abc} Texto {def} resto gives (abc, Texto). Text with no header is
            // returned whole as the body, and any failure gives null.
            var match = System.Text.RegularExpressions.Regex.Match(
                txt, @"\{([^}]+)\}\s*(.*?)(?=\{[^}]+\}|$)",
                System.Text.RegularExpressions.RegexOptions.Singleline);
            if (!match.Success) return (null, txt.Trim());
            var data = match.Groups[1].Value.Trim();
            var corpo = match.Groups[2].Value.Trim();
            return (data, corpo);
        }
        catch { return null; }
    }

    public static async Task<string> CalcularHashAsync(string caminho)
    {
        using var sha = SHA256.Create();
        using var fs = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
        var bytes = await sha.ComputeHashAsync(fs);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}

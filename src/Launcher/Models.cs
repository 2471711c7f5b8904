namespace BravoFen;

// manifest.json do servidor de atualizacao (System.Text.Json, nomes como no codigo)
public class Manifest
{
    public string? Version { get; set; }
    public bool Maintenance { get; set; }
    public string? MaintenanceMessage { get; set; }
    public string? LauncherHash { get; set; }
    public ManifestBase? Base { get; set; }
    public List<ManifestFile>? Files { get; set; }
    public List<ManifestExtra>? Extras { get; set; }
}

// pacote base (zip) da instalacao
public class ManifestBase
{
    public string? Url { get; set; }
    public string? Hash { get; set; }
    public long Size { get; set; }
    public List<string>? Skip { get; set; }
}

// bin de Data/
public class ManifestFile
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string Hash { get; set; } = "";
    public long Size { get; set; }
}

// avulso: caminho relativo a pasta do jogo
public class ManifestExtra
{
    public string? Path { get; set; }
    public string Hash { get; set; } = "";
    public long Size { get; set; }
}

// resposta do feed.php
public class Feed
{
    public List<FeedItem>? News { get; set; }
    public List<FeedItem>? Events { get; set; }
    public List<FeedItem>? Changelog { get; set; }
    public List<FeedSocial>? Social { get; set; }
}

public class FeedItem
{
    public string? Title { get; set; }
    public string? Text { get; set; }
    public string? Image { get; set; }
    public string? Type { get; set; }
    public string? Date { get; set; }
    public string? Url { get; set; }
}

public class FeedSocial
{
    public string? Icon { get; set; }
    public string? Name { get; set; }
    public string? Url { get; set; }
}

// status.json: Updated em segundos unix
public class ServerStatus
{
    public string? Status { get; set; }
    public long Updated { get; set; }
}

// indice do pacote base lido pelo diretorio central (ranges)
public class BaseIndex
{
    public string Url { get; set; } = "";
    public long ZipSize { get; set; }
    public List<BaseEntry> Entries { get; } = new();
}

// entrada do zip: Offset = cabecalho local, End = ultimo byte antes da proxima
public record BaseEntry(string Name, int Method, uint Crc, long CSize, long USize, long Offset, long End);

// falha que vale outra tentativa (hash diferente)
public class DownloadRetryException(string message) : Exception(message);

// CDN parada: tenta de novo como DownloadRetryException
public class CdnStallException(string message) : DownloadRetryException(message);

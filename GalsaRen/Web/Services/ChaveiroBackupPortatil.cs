/*
 * Key store of the automatic portable backups, kept in its own private folder. Configurar makes a
 * random 32-byte key, keeps it protected for the Windows user (DPAPI) and seals a copy in an
 * 84-byte envelope under the holder's recovery secret; the envelope travels in every package
 * header. Validar proves the secret opens the envelope before the store is ready, and Recuperar
 * opens an envelope with the secret on any platform.
 */
using System.Buffers.Binary;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalsaRen.Web.Services;

public sealed class ChaveiroBackupPortatil(string pasta)
{
    private const int Iteracoes = 600_000;
    private static readonly byte[] Marca = "GRK1"u8.ToArray();
    private string ArquivoChave => Path.Combine(pasta, "chave.dpapi");
    private string ArquivoEnvelope => Path.Combine(pasta, "envelope.bin");
    private string ArquivoEstado => Path.Combine(pasta, "estado.json");
    private sealed record EstadoChaveiro(string TitularHash, DateTime ValidadoEmUtc);

    /// <summary>
    /// NaoConfigurado without key files, AguardandoValidacao until the secret is proved, then Pronto.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public string Situacao
    {
        get
        {
            ArquivosBackupPortatil.Conferir(pasta);
            if (!File.Exists(ArquivoChave) || !File.Exists(ArquivoEnvelope)) return "NaoConfigurado";
            if (!File.Exists(ArquivoEstado)) return "AguardandoValidacao";
            var (chave, _) = Abrir();
            CryptographicOperations.ZeroMemory(chave);
            return "Pronto";
        }
    }

    [SupportedOSPlatform("windows")]
    public void Configurar(string titular, string segredo, string confirmacao)
    {
        if (string.IsNullOrWhiteSpace(titular)) throw new InvalidOperationException("Informe o titular do backup.");
        if (segredo != confirmacao) throw new InvalidOperationException("A confirmação do segredo não confere.");
        var chave = RandomNumberGenerator.GetBytes(32);
        try
        {
            ArquivosBackupPortatil.PastaPrivada(pasta);
            var envelope = Selar(chave, segredo);
            ArquivosBackupPortatil.Publicar(ArquivoChave, ProtectedData.Protect(chave, envelope, DataProtectionScope.CurrentUser), sobrescrever: true);
            ArquivosBackupPortatil.Publicar(ArquivoEnvelope, envelope, sobrescrever: true);
            if (File.Exists(ArquivoEstado)) File.Delete(ArquivoEstado);
            ArquivosBackupPortatil.Publicar(Path.Combine(pasta, "titular.txt"), Encoding.UTF8.GetBytes(HashTitular(titular)), sobrescrever: true);
        }
        finally { CryptographicOperations.ZeroMemory(chave); }
    }

    /// <summary>
    /// The holder must be the one configured, the secret must open the envelope into the stored
    /// key, and the user must confirm the secret is kept outside this computer.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public void Validar(string titular, string segredo, bool guardadoFora)
    {
        if (!guardadoFora) throw new InvalidOperationException("Guarde o segredo de recuperação fora deste computador antes de validar.");
        var titularHash = File.ReadAllText(Path.Combine(pasta, "titular.txt"));
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(titularHash), Encoding.UTF8.GetBytes(HashTitular(titular))))
            throw new BackupTitularDivergenteException();
        var (chave, envelope) = Abrir();
        var recuperada = Recuperar(envelope, segredo);
        try
        {
            if (!CryptographicOperations.FixedTimeEquals(chave, recuperada)) throw new CryptographicException();
            ArquivosBackupPortatil.Publicar(ArquivoEstado, JsonSerializer.SerializeToUtf8Bytes(new EstadoChaveiro(titularHash, DateTime.UtcNow)), sobrescrever: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(chave);
            CryptographicOperations.ZeroMemory(recuperada);
        }
    }

    [SupportedOSPlatform("windows")]
    public (byte[] chave, byte[] envelope) Abrir()
    {
        ArquivosBackupPortatil.Conferir(ArquivoChave);
        var envelope = File.ReadAllBytes(ArquivoEnvelope);
        var chave = ProtectedData.Unprotect(File.ReadAllBytes(ArquivoChave), envelope, DataProtectionScope.CurrentUser);
        if (chave.Length != 32 || envelope.Length != 84) throw new CryptographicException();
        return (chave, envelope);
    }

    /// <summary>
    /// Envelope layout: marker (4), iterations (4, little-endian), salt (16), nonce (12), sealed
    /// key (32), tag (16). A wrong secret fails the tag with CryptographicException.
    /// </summary>
    public static byte[] Recuperar(byte[] envelope, string segredo)
    {
        if (envelope.Length != 84 || !envelope.AsSpan(0, 4).SequenceEqual(Marca)) throw new CryptographicException();
        var iteracoes = BinaryPrimitives.ReadInt32LittleEndian(envelope.AsSpan(4, 4));
        var derivada = Derivar(segredo, envelope.AsSpan(8, 16), iteracoes);
        var chave = new byte[32];
        try
        {
            using var aes = new AesGcm(derivada, 16);
            aes.Decrypt(envelope.AsSpan(24, 12), envelope.AsSpan(36, 32), envelope.AsSpan(68, 16), chave, envelope.AsSpan(0, 8));
            return chave;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(chave);
            throw;
        }
        finally { CryptographicOperations.ZeroMemory(derivada); }
    }

    private static byte[] Selar(byte[] chave, string segredo)
    {
        var envelope = new byte[84];
        Marca.CopyTo(envelope, 0);
        BinaryPrimitives.WriteInt32LittleEndian(envelope.AsSpan(4, 4), Iteracoes);
        RandomNumberGenerator.Fill(envelope.AsSpan(8, 28));
        var derivada = Derivar(segredo, envelope.AsSpan(8, 16), Iteracoes);
        try
        {
            using var aes = new AesGcm(derivada, 16);
            aes.Encrypt(envelope.AsSpan(24, 12), chave, envelope.AsSpan(36, 32), envelope.AsSpan(68, 16), envelope.AsSpan(0, 8));
            return envelope;
        }
        finally { CryptographicOperations.ZeroMemory(derivada); }
    }

    private static byte[] Derivar(string segredo, ReadOnlySpan<byte> sal, int iteracoes) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(segredo ?? string.Empty), sal, iteracoes, HashAlgorithmName.SHA256, 32);

    private static string HashTitular(string titular) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(new string((titular ?? string.Empty).Where(char.IsAsciiDigit).ToArray()))));
}

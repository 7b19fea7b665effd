/*
 * Computes a SHA-256 fingerprint of an SQLite backup snapshot's content, and declares the records
 * and interface used for portable backup packages. OrigemBackupPortatil checks the source paths
 * and opens connections. ImpressaoBackupPortatil.Calcular opens the snapshot read-only through it
 * and runs the structure or integrity check. It then hashes the schema rows, followed by each
 * table's column names and row digests. Every piece enters the hash with a length prefix, and
 * tables and row digests are sorted, so the result depends on content rather than storage order.
 */
using Microsoft.Data.Sqlite;
using System.Text;

namespace GalsaRen.Web.Services;

internal sealed record DescritorPortatil(
    int Versao, string Tipo, Guid Origem, Guid Copia, long OrdemUtc,
    string Impressao, string HashSnapshot,
    string Categoria = "Automatico");

internal sealed record CatalogoPortatil(int Versao, Guid Origem, Guid Ultima, string Impressao);

internal sealed record ResultadoMotorPortatil(
    string Estado, bool PodeFechar, string Mensagem, int Copias);

/// <summary>
/// Tipo and Extensao are default interface members, so implementers inherit these values unless
/// they override them.
/// </summary>
internal interface IProtecaoPortatil
{
    string Tipo => "SOMENTE-FIXTURE-SEM-CRIPTOGRAFIA";
    string Extensao => ".simulado";
    bool Disponivel { get; }
    void Gravar(string snapshot, string destino, DescritorPortatil descritor);
    DescritorPortatil Verificar(string pacote, string staging);
}

internal sealed class OrigemBackupPortatil(string banco, string pasta, Guid origem)
{
    internal string Banco { get; } = banco;
    internal string Automaticos => Path.Combine(pasta, "Automaticos");
    internal Guid Origem { get; } = origem;

    /// <summary>
    /// Both paths pass the shared path check before the database file must exist, and only then is
    /// the Automaticos folder handed to PastaPrivada.
    /// </summary>
    internal void Conferir()
    {
        Seguro(Banco); Seguro(Automaticos);
        if (!File.Exists(Banco)) throw new FileNotFoundException();
        ArquivosBackupPortatil.PastaPrivada(Automaticos);
    }

    internal static void Seguro(string caminho) => ArquivosBackupPortatil.Conferir(caminho);

    /// <summary>
    /// With pooling off, disposing the connection closes the file rather than keeping it open in a
    /// pool, and command waits are limited to two seconds.
    /// </summary>
    internal static SqliteConnection Abrir(string caminho, SqliteOpenMode modo)
    {
        SqliteConnection ligacao = new(new SqliteConnectionStringBuilder
        {
            DataSource = caminho,
            Mode = modo,
            Pooling = false,
            ForeignKeys = true,
            DefaultTimeout = 2
        }.ToString());
        ligacao.Open(); return ligacao;
    }
}

internal static class ImpressaoBackupPortatil
{
    /// <summary>
    /// Quotes a table name as an SQL identifier by doubling any inner quotes, so a"b becomes
    /// "a""b".
    /// </summary>
    static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
    internal static string Calcular(string snapshot, bool validarEstrutura = true)
    {
        using SqliteConnection ligacao = OrigemBackupPortatil.Abrir(snapshot, SqliteOpenMode.ReadOnly);
        if (validarEstrutura) ValidacaoBackupSqlite.Validar(ligacao, true, null);
        else ValidacaoBackupSqlite.Integridade(ligacao, null);
        using System.Security.Cryptography.IncrementalHash digest = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        // Writes a 4-byte little-endian length before the UTF-8 bytes so adjacent parts cannot run
        // together. For example, "ab" adds 02 00 00 00 61 62, which differs from "a" followed by
        // "b".
        void Parte(string valor)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(valor);
            Span<byte> comprimento = stackalloc byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(comprimento, bytes.Length);
            digest.AppendData(comprimento); digest.AppendData(bytes);
        }
        List<string> tabelas = [];
        using (SqliteCommand comando = ligacao.CreateCommand())
        {
            // All four schema columns are hashed in type-then-name order, so a changed index or
            // trigger definition changes the fingerprint. Entries with no sql count as empty text.
            comando.CommandText = "SELECT type,name,tbl_name,COALESCE(sql,'') FROM sqlite_master ORDER BY type,name";
            using SqliteDataReader leitor = comando.ExecuteReader();
            while (leitor.Read())
            {
                for (int i = 0; i < 4; i++) Parte(leitor.GetString(i));
                if (leitor.GetString(0) == "table") tabelas.Add(leitor.GetString(1));
            }
        }
        // Ordinal sorting gives the same table order regardless of culture settings.
        foreach (string tabela in tabelas.Order(StringComparer.Ordinal))
        {
            Parte(tabela);
            using SqliteCommand comando = ligacao.CreateCommand();
            comando.CommandText = "SELECT * FROM " + Q(tabela);
            using SqliteDataReader leitor = comando.ExecuteReader();
            List<string> digestos = [];
            // Column names are hashed before the rows, so renaming or reordering columns changes
            // the result.
            for (int i = 0; i < leitor.FieldCount; i++) Parte(leitor.GetName(i));
            while (leitor.Read())
            {
                // Throws once 250000 row digests are held, before the next row is encoded.
                if (digestos.Count >= 250000) throw new InvalidOperationException("Limite de memória do protótipo atingido.");
                using MemoryStream fluxo = new();
                using (BinaryWriter escritor = new(fluxo, Encoding.UTF8, true))
                    for (int i = 0; i < leitor.FieldCount; i++)
                    {
                        object valor = leitor.GetValue(i);
                        // A type tag byte precedes each value, so integer 1 and text "1" hash
                        // differently. Doubles contribute their raw bits, blobs carry an explicit
                        // length, and strings use BinaryWriter's own length prefix.
                        switch (valor)
                        {
                            case DBNull: escritor.Write((byte)0); break;
                            case long n: escritor.Write((byte)1); escritor.Write(n); break;
                            case double n: escritor.Write((byte)2); escritor.Write(BitConverter.DoubleToInt64Bits(n)); break;
                            case string n: escritor.Write((byte)3); escritor.Write(n); break;
                            case byte[] n: escritor.Write((byte)4); escritor.Write(n.Length); escritor.Write(n); break;
                            default: throw new InvalidOperationException("Tipo SQLite não suportado.");
                        }
                    }
                // GetBuffer can be longer than the data written, so only the first Length bytes
                // are hashed.
                digestos.Add(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fluxo.GetBuffer().AsSpan(0, (int)fluxo.Length))));
            }
            // The row count and the sorted digests make row order irrelevant, while duplicate rows
            // still count.
            Parte(digestos.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            foreach (string digesto in digestos.Order(StringComparer.Ordinal)) Parte(digesto);
        }
        return Convert.ToHexString(digest.GetHashAndReset());
    }
}

/*
 * Creates and checks, in one SQLite transaction, the tables for recovery challenges, limits, a
 * single clock row and credential revisions, and runs only where the F14_AmbienteFicticio marker
 * row matches. Aplicar creates the version-1 tables, checks their column types and primary keys,
 * and records version 1. It then adds three challenge columns and the indexes, records version 2
 * and commits. Any exception before the commit, including one thrown from the falha callback after
 * either version row, rolls everything back when the transaction is disposed. ValidarPreparado
 * checks the finished state without changing it, and both methods rely on Colunas and Conferir.
 */
using Microsoft.Data.Sqlite;

namespace GalsaRen.Experimental.F14;

/// <summary>
/// Migração pequena do criador descartável. É chamada apenas pelo fixture;
/// não há caminho de inicialização nem registro utilizado pelo GalsaRen.
/// </summary>
internal static class SchemaF14
{
    /// <summary>
    /// ValidarPreparado accepts only a highest stored version equal to Versao. ReferenciaSql spells
    /// out the final schema in one string, but nothing in this class executes it.
    /// </summary>
    internal const int Versao = 2; internal const string ReferenciaSql="CREATE TABLE IF NOT EXISTS F14_Schema(Versao INTEGER PRIMARY KEY,AplicadaUtc TEXT NOT NULL);\n"+
"CREATE TABLE IF NOT EXISTS F14_Desafios(Id TEXT PRIMARY KEY,Finalidade TEXT NOT NULL,Usuario INTEGER NOT NULL,"+
"EmailHash TEXT NOT NULL,Vinculo TEXT NOT NULL,Salt TEXT NOT NULL,Hash TEXT NULL,Estado TEXT NOT NULL,"+
"Expira INTEGER NOT NULL,Tentativas INTEGER NOT NULL DEFAULT 0,PreparadoEm INTEGER NULL,Envios INTEGER NOT NULL DEFAULT 0,AtualizadoEm INTEGER NULL);\n"+
"CREATE TABLE IF NOT EXISTS F14_Limites(Chave TEXT PRIMARY KEY,Inicio INTEGER NOT NULL,Ultimo INTEGER NOT NULL,Total INTEGER NOT NULL);\n"+
"CREATE TABLE IF NOT EXISTS F14_Relogio(Id INTEGER PRIMARY KEY CHECK(Id=1),Ultimo INTEGER NOT NULL);\n"+
"CREATE TABLE IF NOT EXISTS F14_Credenciais(Usuario INTEGER PRIMARY KEY,Revisao INTEGER NOT NULL);\nCREATE INDEX IF NOT EXISTS IX_F14_Desafios_Estado ON F14_Desafios(Estado);\nCREATE INDEX IF NOT EXISTS IX_F14_Desafios_Usuario ON F14_Desafios(Usuario);";
    internal static void Aplicar(BancoRecuperacao banco, Action<int> falha = null)
    {
        // Passing false asks for a non-deferred transaction, so the write lock is taken at the
        // start rather than at the first write.
        using var c = banco.Abrir(); using var tx = c.BeginTransaction(false);
        // If the marker table has no rows, ExecuteScalar gives null, which also fails the
        // comparison and throws.
        using(var id=BancoRecuperacao.Comando(c,tx,"SELECT Identidade FROM F14_AmbienteFicticio"))
            if((string)id.ExecuteScalar()!="F14-TESTE-SEM-DADOS-REAIS") throw new InvalidOperationException("Migração restrita a fixture.");
        // F14_Schema is created first so that its version can be read even on an empty database.
        BancoRecuperacao.Sql(c,tx,"CREATE TABLE IF NOT EXISTS F14_Schema(Versao INTEGER PRIMARY KEY,AplicadaUtc TEXT NOT NULL)");
        // COALESCE turns an empty table into 0. Stored versions 0, 1 or 2 go on, while 3 aborts
        // before anything else is created.
        using (var max=BancoRecuperacao.Comando(c,tx,"SELECT COALESCE(MAX(Versao),0) FROM F14_Schema")) { var v = Convert.ToInt64(max.ExecuteScalar()); if (v > Versao) throw new InvalidOperationException("Schema F14 futuro."); }
        // IF NOT EXISTS leaves an existing table as it is, so a table with wrong columns is caught
        // by Conferir below rather than altered.
        BancoRecuperacao.Sql(c,tx,"CREATE TABLE IF NOT EXISTS F14_Desafios(Id TEXT PRIMARY KEY,Finalidade TEXT NOT NULL,Usuario INTEGER NOT NULL,EmailHash TEXT NOT NULL,Vinculo TEXT NOT NULL,Salt TEXT NOT NULL,Hash TEXT NULL,Estado TEXT NOT NULL,Expira INTEGER NOT NULL,Tentativas INTEGER NOT NULL DEFAULT 0);\n"+
"CREATE TABLE IF NOT EXISTS F14_Limites(Chave TEXT PRIMARY KEY,Inicio INTEGER NOT NULL,Ultimo INTEGER NOT NULL,Total INTEGER NOT NULL);\n"+
"CREATE TABLE IF NOT EXISTS F14_Relogio(Id INTEGER PRIMARY KEY CHECK(Id=1),Ultimo INTEGER NOT NULL);\n"+
"CREATE TABLE IF NOT EXISTS F14_Credenciais(Usuario INTEGER PRIMARY KEY,Revisao INTEGER NOT NULL);");
            Conferir(c,tx,"F14_Desafios",[ ("Id","TEXT"),("Finalidade","TEXT"),("Usuario","INTEGER"),("EmailHash","TEXT"),
("Vinculo","TEXT"),("Salt","TEXT"),("Hash","TEXT"),("Estado","TEXT"),("Expira","INTEGER"),("Tentativas","INTEGER") ]);
Conferir(c,tx,"F14_Limites",[ ("Chave","TEXT"),("Inicio","INTEGER"),("Ultimo","INTEGER"),("Total","INTEGER") ]);
Conferir(c,tx,"F14_Relogio",[ ("Id","INTEGER"),("Ultimo","INTEGER") ]);
Conferir(c,tx,"F14_Credenciais",[ ("Usuario","INTEGER"),("Revisao","INTEGER") ]);
// Column 5 of table_info is the column's position in the primary key and column 1 is its name. A
// table with no key, a composite key or another key column throws.
foreach(var t in new[]{ ("F14_Schema","Versao"),("F14_Desafios","Id"),("F14_Limites","Chave"),("F14_Relogio","Id"),("F14_Credenciais","Usuario") })
{
    var tabela=t.Item1; var esperado=t.Item2;
    using(var q=BancoRecuperacao.Comando(c,tx,$"PRAGMA table_info({tabela})"))
    using(var r=q.ExecuteReader())
    {var pk=new List<string>(); while(r.Read()) if(r.GetInt64(5)>0) pk.Add(r.GetString(1));
    if(pk.Count!=1 || pk[0]!=esperado) throw new InvalidOperationException("Chave de schema F14 incompatível.");}
}
        // INSERT OR IGNORE keeps the first timestamp when the migration runs again.
        BancoRecuperacao.Sql(c,tx,"INSERT OR IGNORE INTO F14_Schema VALUES(1,strftime('%Y-%m-%dT%H:%M:%fZ','now'))");
        falha?.Invoke(1);
        var colunas = Colunas(c, tx, "F14_Desafios");
        // SQLite rejects ADD COLUMN for a name that already exists, so only missing names are
        // added, compared without regard to case. Envios needs its default so that existing rows
        // get 0 under NOT NULL.
        foreach (var (Nome, Tipo) in new[] { ("PreparadoEm", "INTEGER"), ("Envios", "INTEGER NOT NULL DEFAULT 0"), ("AtualizadoEm", "INTEGER") })
            if (!colunas.ContainsKey(Nome)) BancoRecuperacao.Sql(c, tx, $"ALTER TABLE F14_Desafios ADD COLUMN {Nome} {Tipo}");
        // Conferir compares only the declared type text, so "INTEGER" matches and the NOT NULL and
        // DEFAULT parts are not checked.
        Conferir(c,tx,"F14_Desafios",[ ("PreparadoEm","INTEGER"),("Envios","INTEGER"),("AtualizadoEm","INTEGER") ]);
        BancoRecuperacao.Sql(c,tx,"CREATE INDEX IF NOT EXISTS IX_F14_Desafios_Estado ON F14_Desafios(Estado); CREATE INDEX IF NOT EXISTS IX_F14_Desafios_Usuario ON F14_Desafios(Usuario)");
        BancoRecuperacao.Sql(c,tx,"INSERT OR IGNORE INTO F14_Schema VALUES(2,strftime('%Y-%m-%dT%H:%M:%fZ','now'))");
        falha?.Invoke(2);
        tx.Commit();
    }
    /// <summary>
    /// Runs on the caller's open connection and only reads. The transaction is disposed without a
    /// commit.
    /// </summary>
    internal static void ValidarPreparado(SqliteConnection c)
    {
        using var tx=c.BeginTransaction();
        // The version must equal Versao exactly, so a database stopped at version 1 is rejected.
        using(var max=BancoRecuperacao.Comando(c,tx,"SELECT COALESCE(MAX(Versao),0) FROM F14_Schema"))
            if(Convert.ToInt64(max.ExecuteScalar())!=Versao) throw new InvalidOperationException("Schema F14 não preparado.");
        Conferir(c,tx,"F14_Desafios",[("Id","TEXT"),("Finalidade","TEXT"),("Usuario","INTEGER"),("EmailHash","TEXT"),("Vinculo","TEXT"),("Salt","TEXT"),("Hash","TEXT"),("Estado","TEXT"),("Expira","INTEGER"),("Tentativas","INTEGER"),("PreparadoEm","INTEGER"),("Envios","INTEGER"),("AtualizadoEm","INTEGER")]);
        Conferir(c,tx,"F14_Limites",[("Chave","TEXT"),("Inicio","INTEGER"),("Ultimo","INTEGER"),("Total","INTEGER")]);
        Conferir(c,tx,"F14_Relogio",[("Id","INTEGER"),("Ultimo","INTEGER")]);
        Conferir(c,tx,"F14_Credenciais",[("Usuario","INTEGER"),("Revisao","INTEGER")]);
        foreach(var t in new[]{("F14_Schema","Versao"),("F14_Desafios","Id"),("F14_Limites","Chave"),("F14_Relogio","Id"),("F14_Credenciais","Usuario")})
        {
            var tabela=t.Item1;var esperado=t.Item2;
            using(var q=BancoRecuperacao.Comando(c,tx,$"PRAGMA table_info({tabela})"))
            using(var r=q.ExecuteReader())
            {var pk=new List<string>();while(r.Read())if(r.GetInt64(5)>0)pk.Add(r.GetString(1));
            if(pk.Count!=1 || pk[0]!=esperado) throw new InvalidOperationException("Schema F14 incompatível.");}
        }
    }
    private static Dictionary<string, string> Colunas(SqliteConnection c, SqliteTransaction tx, string tabela)
    {
        using var q = BancoRecuperacao.Comando(c, tx, $"PRAGMA table_info({tabela})");
        using var r = q.ExecuteReader(); var dados = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (r.Read()) dados.Add(r.GetString(1), r.GetString(2));
        return dados;
    }
    /// <summary>
    /// Extra columns are allowed. A required column that is missing, or whose type differs other
    /// than in case, throws.
    /// </summary>
    private static void Conferir(SqliteConnection c,SqliteTransaction tx,string tabela,(string,string)[] obrigatorias)
    {var dados=Colunas(c,tx,tabela);foreach(var (Nome,Tipo) in obrigatorias) if(!dados.TryGetValue(Nome,out var atual)||!string.Equals(atual,Tipo,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Schema F14 incompatível.");}
}

/*
 * Restores the live SQLite records database from a received backup file in stages. First the
 * backup is checked read-only. It is then rebuilt into a fresh file in a private temporary folder,
 * using the current model and the extra tables, with missing columns filled in, and that file is
 * checked again and loaded through Entity Framework. Next the live file is copied to a safety
 * backup and the copy's table counts are checked. Finally, inside one immediate transaction, the
 * live tables are emptied and refilled from the rebuilt file, each table is checked by count and
 * content, and pending challenges and credentials are invalidated before commit.
 */
using GalsaRen.Web.Data;
using GalsaRen.Web.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace GalsaRen.Web.Services
{
    /// <summary>
    /// Holds the injected context only to clear its tracked entities after a restore. Every
    /// database step opens its own connections.
    /// </summary>
    public class RestauracaoBackupService
    {
        private readonly AppDbContext banco;
        /// <summary>
        /// banco is never used to read or write data here; ChangeTracker.Clear at the end is its
        /// only use.
        /// </summary>
        public RestauracaoBackupService(AppDbContext contexto) { banco = contexto; }

        private static SqliteConnection Abrir(string caminho, SqliteOpenMode modo)
        {
            // Pooling is off so that disposing a connection releases the file. The temporary
            // folder is deleted at the end, so that matters. Foreign keys are enforced on every
            // connection opened here, and DefaultTimeout is 2 seconds.
            SqliteConnection c = new SqliteConnection(new SqliteConnectionStringBuilder
            { DataSource = caminho, Mode = modo, Pooling = false, ForeignKeys = true, DefaultTimeout = 2 }.ToString());
            c.Open();
            return c;
        }

        /// <summary>
        /// Called once for every table in Ordem, including tables that are preserved or skipped,
        /// with a running count that starts at 1. An exception thrown from an override leaves the
        /// restore transaction uncommitted, so the live data stays as it was.
        /// </summary>
        protected virtual void AposCopiarTabela(int numero) { }

        /// <summary>
        /// The transaction argument must be passed when the connection has an open transaction,
        /// because Microsoft.Data.Sqlite rejects commands that are not enlisted in it.
        /// </summary>
        private static long Quantidade(SqliteConnection c, string schema, string tabela, SqliteTransaction? tx = null)
        {
            using SqliteCommand s = ValidacaoBackupSqlite.Comando(c, "SELECT COUNT(*) FROM " + ValidacaoBackupSqlite.Q(schema) + "." + ValidacaoBackupSqlite.Q(tabela), tx);
            return Convert.ToInt64(s.ExecuteScalar());
        }

        private static bool ConteudoIgual(SqliteConnection c, string tabela, IEnumerable<ValidacaoBackupSqlite.Coluna> colunas, SqliteTransaction? tx)
        {
            // Psicologos.SenhaHash is left out because the restore may replace it with the current
            // password hash. Money columns are cast to REAL and printed with 17 significant
            // digits, so the same number stored as integer, real or text compares equal.
            string lista = string.Join(',', colunas.Where(x => tabela != "Psicologos" || x.Nome != "SenhaHash").Select(x => tabela == "Pacientes" && x.Nome == "ValorSessao" || tabela == "RecebimentosSessoes" && x.Nome == "Valor" ? "printf('%.17g',CAST(" + ValidacaoBackupSqlite.Q(x.Nome) + " AS REAL))" : ValidacaoBackupSqlite.Q(x.Nome)));
            using SqliteCommand s = ValidacaoBackupSqlite.Comando(c, $"SELECT NOT EXISTS(SELECT {lista} FROM main.{ValidacaoBackupSqlite.Q(tabela)} EXCEPT SELECT {lista} FROM restauracao.{ValidacaoBackupSqlite.Q(tabela)}) AND NOT EXISTS(SELECT {lista} FROM restauracao.{ValidacaoBackupSqlite.Q(tabela)} EXCEPT SELECT {lista} FROM main.{ValidacaoBackupSqlite.Q(tabela)})", tx);
            // The SQL returns 1 only when neither EXCEPT yields a row. EXCEPT compares distinct
            // rows, so this is a set test, and row counts are checked separately by the caller.
            return Convert.ToInt64(s.ExecuteScalar()) == 1;
        }

        private static void Sequencias(SqliteConnection origem, SqliteConnection destino, SqliteTransaction tx)
        {
            using SqliteCommand o = ValidacaoBackupSqlite.Comando(origem, "SELECT name,seq FROM sqlite_sequence");
            using SqliteDataReader q = o.ExecuteReader();
            while (q.Read())
            {
                string nome = q.GetString(0);
                // Rejects the backup if sqlite_sequence names a table outside Ordem, or has a null
                // or negative counter.
                if (!ValidacaoBackupSqlite.Ordem.Contains(nome) || q.IsDBNull(1) || q.GetInt64(1) < 0) throw new BackupIncompativelException();
                using SqliteCommand s = ValidacaoBackupSqlite.Comando(destino, "UPDATE sqlite_sequence SET seq=max(seq,$seq) WHERE name=$nome; INSERT INTO sqlite_sequence(name,seq) SELECT $nome,$seq WHERE NOT EXISTS (SELECT 1 FROM sqlite_sequence WHERE name=$nome);", tx);
                // max(seq,$seq) never lowers a counter. For example, a destination at 10 with a
                // source at 7 stays at 10, and a source at 12 raises it to 12. The INSERT adds the
                // row only when the table has none yet.
                s.Parameters.AddWithValue("$seq", q.GetInt64(1));
                s.Parameters.AddWithValue("$nome", nome);
                s.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds a file at caminho with the current structure and copies the received data into
        /// it. Restaurar only ever attaches this rebuilt file, never the raw backup.
        /// </summary>
        private static void Preparar(SqliteConnection recebido, string caminho)
        {
            DbContextOptionsBuilder<AppDbContext> opcoes = new DbContextOptionsBuilder<AppDbContext>();
            // A separate context bound to the new file, so EnsureCreated builds the schema from
            // the current model and does not touch the live database.
            opcoes.UseSqlite(new SqliteConnectionStringBuilder { DataSource = caminho, Pooling = false }.ToString());
            using (AppDbContext c = new AppDbContext(opcoes.Options))
            {
                // EnsureCreated creates only what the model defines. The script below adds the
                // remaining tables, and IF NOT EXISTS keeps it harmless when they already exist.
                c.Database.EnsureCreated();
                using SqliteConnection d = Abrir(caminho, SqliteOpenMode.ReadWrite);
                ValidacaoBackupSqlite.Executar(d,
                    "CREATE TABLE IF NOT EXISTS NumeracaoGeralSessoes (Numero INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,EvolucaoProntuarioId INTEGER NOT NULL UNIQUE,DataHoraOriginal TEXT NOT NULL,AtribuidoUtc TEXT NOT NULL);" +
                    "CREATE TABLE IF NOT EXISTS __EFMigrationsHistory (MigrationId TEXT NOT NULL CONSTRAINT PK___EFMigrationsHistory PRIMARY KEY,ProductVersion TEXT NOT NULL);" +
                    "CREATE TABLE IF NOT EXISTS __EFMigrationsLock (Id INTEGER NOT NULL CONSTRAINT PK___EFMigrationsLock PRIMARY KEY,Timestamp TEXT NOT NULL);" +
                    "CREATE TABLE IF NOT EXISTS AceitesDocumentosLegais (\nId TEXT NOT NULL CONSTRAINT PK_AceitesDocumentosLegais PRIMARY KEY,\nUsuarioId INTEGER NOT NULL, IdentidadeHash TEXT NOT NULL, Documento TEXT NOT NULL,\nVersao TEXT NOT NULL, VersaoMaterial TEXT NOT NULL, HashConteudo TEXT NOT NULL,\nConteudo TEXT NOT NULL, Selo TEXT NOT NULL, Evidencia TEXT NOT NULL, AceitoUtc TEXT NOT NULL, Teste INTEGER NOT NULL\n);" +
                    "CREATE TABLE IF NOT EXISTS \"RegistrosClassificacaoDiagnostica\" (\n  \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_RegistrosClassificacaoDiagnostica\" PRIMARY KEY AUTOINCREMENT,\n  \"PacienteId\" INTEGER NOT NULL, \"CatalogoVersao\" TEXT NOT NULL, \"Codigo\" TEXT NOT NULL,\n  \"TituloOficial\" TEXT NOT NULL, \"IdiomaTitulo\" TEXT NOT NULL, \"UriOficial\" TEXT NOT NULL, \"Tipo\" TEXT NOT NULL,\n  \"ReferenciaDsmLivre\" TEXT NULL, \"FundamentacaoClinica\" TEXT NULL, \"DataRegistro\" TEXT NOT NULL,\n  \"CriadoEmUtc\" TEXT NOT NULL, \"CriadoPor\" TEXT NOT NULL, \"AtualizadoEmUtc\" TEXT NOT NULL,\n  \"AtualizadoPor\" TEXT NOT NULL, \"Excluido\" INTEGER NOT NULL, \"ExcluidoEmUtc\" TEXT NULL,\n  \"VersaoConcorrencia\" INTEGER NOT NULL, \"HashHistoricoAtual\" TEXT NOT NULL,\n  CONSTRAINT \"FK_RegistrosClassificacaoDiagnostica_Pacientes_PacienteId\" FOREIGN KEY (\"PacienteId\") REFERENCES \"Pacientes\" (\"Id\") ON DELETE RESTRICT\n);\n" +
                    "CREATE INDEX IF NOT EXISTS \"IX_RegistrosClassificacaoDiagnostica_PacienteId_Excluido\" ON \"RegistrosClassificacaoDiagnostica\" (\"PacienteId\", \"Excluido\");\n" +
                    "CREATE INDEX IF NOT EXISTS \"IX_RegistrosClassificacaoDiagnostica_PacienteId_Codigo\" ON \"RegistrosClassificacaoDiagnostica\" (\"PacienteId\", \"Codigo\");\n" +
                    "CREATE TABLE IF NOT EXISTS \"HistoricoClassificacaoDiagnostica\" (\n  \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_HistoricoClassificacaoDiagnostica\" PRIMARY KEY AUTOINCREMENT,\n  \"RegistroId\" INTEGER NOT NULL, \"Revisao\" INTEGER NOT NULL, \"Operacao\" TEXT NOT NULL,\n  \"EstadoJson\" TEXT NOT NULL, \"RegistradoEmUtc\" TEXT NOT NULL, \"RegistradoPor\" TEXT NOT NULL,\n  \"HashAnterior\" TEXT NOT NULL, \"HashAtual\" TEXT NOT NULL,\n  CONSTRAINT \"FK_HistoricoClassificacaoDiagnostica_RegistrosClassificacaoDiagnostica_RegistroId\" FOREIGN KEY (\"RegistroId\") REFERENCES \"RegistrosClassificacaoDiagnostica\" (\"Id\") ON DELETE RESTRICT\n);\n" +
                    "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_HistoricoClassificacaoDiagnostica_RegistroId_Revisao\" ON \"HistoricoClassificacaoDiagnostica\" (\"RegistroId\", \"Revisao\");" +
                    "CREATE TABLE IF NOT EXISTS F14_Schema(Versao INTEGER PRIMARY KEY,AplicadaUtc TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS F14_Desafios(Id TEXT PRIMARY KEY,Finalidade TEXT NOT NULL,Usuario INTEGER NOT NULL,EmailHash TEXT NOT NULL,Vinculo TEXT NOT NULL,Salt TEXT NOT NULL,Hash TEXT NULL,Estado TEXT NOT NULL,Expira INTEGER NOT NULL,Tentativas INTEGER NOT NULL DEFAULT 0,PreparadoEm INTEGER NULL,Envios INTEGER NOT NULL DEFAULT 0,AtualizadoEm INTEGER NULL);\nCREATE TABLE IF NOT EXISTS F14_Limites(Chave TEXT PRIMARY KEY,Inicio INTEGER NOT NULL,Ultimo INTEGER NOT NULL,Total INTEGER NOT NULL);\nCREATE TABLE IF NOT EXISTS F14_Relogio(Id INTEGER PRIMARY KEY CHECK(Id=1),Ultimo INTEGER NOT NULL);\nCREATE TABLE IF NOT EXISTS F14_Credenciais(Usuario INTEGER PRIMARY KEY,Revisao INTEGER NOT NULL);\nCREATE INDEX IF NOT EXISTS IX_F14_Desafios_Estado ON F14_Desafios(Estado);\nCREATE INDEX IF NOT EXISTS IX_F14_Desafios_Usuario ON F14_Desafios(Usuario);PRAGMA trusted_schema=OFF;");
                // Only tables that exist in the backup are copied. Tables it lacks stay empty in
                // the rebuilt file.
                List<string> origens = ValidacaoBackupSqlite.Tabelas(recebido);
                using SqliteTransaction tx = d.BeginTransaction();
                // Tables are copied in Ordem sequence. Foreign keys are enforced immediately on
                // this connection, so a table that references another must come after it in Ordem,
                // or its inserts fail.
                foreach (string tabela in ValidacaoBackupSqlite.Ordem.Where(origens.Contains))
                {
                    List<ValidacaoBackupSqlite.Coluna> colunas = ValidacaoBackupSqlite.Colunas(tabela);
                    // A column the backup lacks is replaced by the SQL expression stored in
                    // Acrescimos under "Tabela.Coluna". A column with no entry there throws and
                    // aborts the preparation.
                    HashSet<string> origem = ValidacaoBackupSqlite.Estrutura(recebido, tabela).Colunas.Select(x => x.Nome).ToHashSet();
                    using SqliteCommand o = ValidacaoBackupSqlite.Comando(recebido, "SELECT " + string.Join(',', colunas.Select(c => origem.Contains(c.Nome) ? ValidacaoBackupSqlite.Q(c.Nome) : ValidacaoBackupSqlite.Acrescimos[tabela + "." + c.Nome])) + " FROM " + ValidacaoBackupSqlite.Q(tabela));
                    using SqliteDataReader q = o.ExecuteReader();
                    using SqliteCommand s = ValidacaoBackupSqlite.Comando(d, $"INSERT INTO {ValidacaoBackupSqlite.Q(tabela)} ({string.Join(',', colunas.Select(c => ValidacaoBackupSqlite.Q(c.Nome)))}) VALUES ({string.Join(',', colunas.Select((_, i) => "$p" + i))})", tx);
                    // The parameters are created once and reused for every row. Their positions
                    // match the SELECT column order, so reader column i feeds $p{i}.
                    for (int i = 0; i < colunas.Count; i++) s.Parameters.Add(new SqliteParameter("$p" + i, null));
                    while (q.Read())
                    {
                        // A null read from the backup arrives as DBNull and is inserted as NULL.
                        for (int i = 0; i < colunas.Count; i++) s.Parameters[i].Value = q.GetValue(i);
                        s.ExecuteNonQuery();
                    }
                }
                // Counters are copied in the same transaction as the rows, so an invalid sequence
                // entry also discards the copied rows.
                Sequencias(recebido, d, tx);
                tx.Commit();
                // The structure is validated only after commit, against the finished file.
                ValidacaoBackupSqlite.Validar(d);
                // Each entity set is read through Entity Framework, so a row the current model
                // cannot load fails here, before the live database is touched.
                Ler<Paciente>(c);
                Ler<EvolucaoProntuario>(c);
                Ler<RecebimentoSessao>(c);
                Ler<SupervisaoProntuario>(c);
                Ler<Agendamento>(c);
                Ler<UsuarioAcesso>(c);
                Ler<LicencaLocal>(c);
                Ler<DispositivoLocal>(c);
                Ler<Psicologo>(c);
                Ler<CadastroPendente>(c);
                Ler<OperacaoProntuario>(c);
                Ler<ImportacaoProntuario>(c);
                Ler<RegistroClassificacaoDiagnostica>(c);
                Ler<HistoricoClassificacaoDiagnostica>(c);
            }
        }
        /// <summary>
        /// Enumerates every row without tracking and discards it. The only purpose is to make
        /// materialization errors throw.
        /// </summary>
        private static void Ler<T>(AppDbContext db) where T : class { foreach (T _ in db.Set<T>().AsNoTracking()) { } }

        /// <summary>
        /// Returns the path of the safety copy taken before the live data is replaced.
        /// configuracao.DataSource is the live file and recebido is the backup path.
        /// </summary>
        public string Restaurar(SqliteConnectionStringBuilder configuracao, string recebido)
        {
            using SqliteConnection origem = Abrir(recebido, SqliteOpenMode.ReadOnly);
            // The received file is opened read-only, so checks and preparation never modify it.
            ValidacaoBackupSqlite.Validar(origem, true);
            // The temporary folder sits beside the live database, and a GUID in its name keeps
            // concurrent restores apart. It is deleted in the outer finally even when the restore
            // fails, and IO and permission errors during that cleanup are ignored.
            string temporario = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configuracao.DataSource))!, ".restauracao-" + Guid.NewGuid().ToString("N"));
            ArquivosBackupPortatil.PastaPrivada(temporario);
            try
            {
                string copia = Path.Combine(temporario, "compativel.db");
                // Everything after this point reads from the rebuilt compativel.db, not the
                // received file.
                Preparar(origem, copia);
                using SqliteConnection c = Abrir(copia, SqliteOpenMode.ReadOnly);
                ValidacaoBackupSqlite.Validar(c, false);
                using (SqliteConnection d = Abrir(configuracao.DataSource, SqliteOpenMode.ReadWrite))
                {
                    // synchronous=FULL is set on this connection before the writes below.
                    ValidacaoBackupSqlite.Executar(d, "PRAGMA synchronous=FULL;");
                    // The rebuilt file is attached as schema "restauracao", so one connection and
                    // one transaction can read it and write main.
                    using (SqliteCommand anexar = ValidacaoBackupSqlite.Comando(d, "ATTACH DATABASE $arquivo AS restauracao")) { anexar.Parameters.AddWithValue("$arquivo", copia); anexar.ExecuteNonQuery(); }
                    // deferred: false starts an immediate transaction, which takes the write lock
                    // before any check. The transaction is disposed in the finally, which rolls it
                    // back unless Commit was reached.
                    SqliteTransaction tx = d.BeginTransaction(deferred: false);
                    try
                    {
                        ValidacaoBackupSqlite.Validar(d, tx: tx);
                        // Whether the live database is empty is measured before any change, and
                        // decides whether the delete pass runs.
                        bool vazio = DestinoRestauracao.EstaVazio(d, tx);
                        // Safety copies go into a Backups folder beside the live file. The
                        // timestamp plus a GUID keeps each name unique.
                        string seguranca = Path.Combine(Path.GetDirectoryName(configuracao.DataSource)!, "Backups");
                        ArquivosBackupPortatil.PastaPrivada(seguranca);
                        string copiaSeguranca = Path.Combine(seguranca, $"antes-restauracao-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.db");
                        using (SqliteConnection origemSeguranca = Abrir(configuracao.DataSource, SqliteOpenMode.ReadOnly))
                        using (SqliteConnection destinoSeguranca = Abrir(copiaSeguranca, SqliteOpenMode.ReadWriteCreate))
                        {
                            // The safety copy is read through a separate connection, while this
                            // transaction has made no changes yet, so it captures the current
                            // committed data.
                            origemSeguranca.BackupDatabase(destinoSeguranca);
                            ValidacaoBackupSqlite.Validar(destinoSeguranca);
                            // Every table seen by the transaction must have the same row count in
                            // the copy, or the restore stops before deleting anything.
                            foreach (string tabela in ValidacaoBackupSqlite.Tabelas(d, tx))
                                if (Quantidade(d, "main", tabela, tx) != Quantidade(destinoSeguranca, "main", tabela)) throw new InvalidOperationException("Copia de seguranca nao validada.");
                        }
                        // Only the first row of the live Psicologos table is read. If the table is
                        // empty, both values stay null and the whole table is replaced from the
                        // backup.
                        string? psicologo = null, senha = null;
                        using (SqliteCommand p = ValidacaoBackupSqlite.Comando(d, "SELECT Documento,SenhaHash FROM Psicologos", tx))
                        using (SqliteDataReader q = p.ExecuteReader()) if (q.Read()) { psicologo = q.GetString(0); senha = q.GetString(1); }
                        string? documentoOrigem = null;
                        if (psicologo != null)
                        {
                            // Backup rows are matched to the current professional through
                            // DestinoRestauracao.Documento applied to both sides, not through raw
                            // equality.
                            List<string> documentos = new List<string>();
                            using SqliteCommand o = ValidacaoBackupSqlite.Comando(d, "SELECT Documento FROM restauracao.Psicologos", tx);
                            using SqliteDataReader q = o.ExecuteReader();
                            while (q.Read()) if (DestinoRestauracao.Documento(q.GetString(0)) == DestinoRestauracao.Documento(psicologo)) documentos.Add(q.GetString(0));
                            // More than one match is ambiguous and rejects the backup.
                            if (documentos.Count > 1) throw new BackupIncompativelException();
                            // With no match, a backup that holds any professional is rejected. A
                            // backup with none leaves documentoOrigem null, and the current
                            // Psicologos row is kept.
                            if (documentos.Count == 1) documentoOrigem = documentos[0];
                            else { using SqliteCommand n = ValidacaoBackupSqlite.Comando(d, "SELECT COUNT(*) FROM restauracao.Psicologos", tx); if (Convert.ToInt64(n.ExecuteScalar()) > 0) throw new BackupIncompativelException(); }
                        }
                        // This index is dropped before the rows are reloaded.
                        ValidacaoBackupSqlite.Executar(d, "DROP INDEX IF EXISTS UX_EvolucoesProntuario_Paciente_NumeroSessao", tx);
                        // The live database receives the same extra tables as the rebuilt file,
                        // plus the two prontuario operation tables, so every table in Ordem exists
                        // on both sides.
                        ValidacaoBackupSqlite.Executar(d,
                            "CREATE TABLE IF NOT EXISTS NumeracaoGeralSessoes (Numero INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,EvolucaoProntuarioId INTEGER NOT NULL UNIQUE,DataHoraOriginal TEXT NOT NULL,AtribuidoUtc TEXT NOT NULL);" +
                            "CREATE TABLE IF NOT EXISTS __EFMigrationsHistory (MigrationId TEXT NOT NULL CONSTRAINT PK___EFMigrationsHistory PRIMARY KEY,ProductVersion TEXT NOT NULL);" +
                            "CREATE TABLE IF NOT EXISTS __EFMigrationsLock (Id INTEGER NOT NULL CONSTRAINT PK___EFMigrationsLock PRIMARY KEY,Timestamp TEXT NOT NULL);" +
                            "CREATE TABLE IF NOT EXISTS OperacoesProntuario (\n  Id TEXT NOT NULL CONSTRAINT PK_OperacoesProntuario PRIMARY KEY,\n  UsuarioId TEXT NOT NULL, PacienteId INTEGER NOT NULL, HashEntrada TEXT NOT NULL,\n  EvolucaoId INTEGER NOT NULL, RecebimentoId INTEGER NOT NULL, NumeroSessao INTEGER NOT NULL,\n  Recebido INTEGER NOT NULL, ConcluidaEmUtc TEXT NOT NULL\n);" +
                            "CREATE TABLE IF NOT EXISTS ImportacoesProntuario (\n  Id TEXT NOT NULL CONSTRAINT PK_ImportacoesProntuario PRIMARY KEY,\n  UsuarioId TEXT NOT NULL, PacienteId INTEGER NOT NULL, HashDocumento TEXT NOT NULL,\n  HashEntrada TEXT NOT NULL, ResultadoJson TEXT NOT NULL, ConcluidaEmUtc TEXT NOT NULL\n);" +
                            "CREATE TABLE IF NOT EXISTS AceitesDocumentosLegais (\nId TEXT NOT NULL CONSTRAINT PK_AceitesDocumentosLegais PRIMARY KEY,\nUsuarioId INTEGER NOT NULL, IdentidadeHash TEXT NOT NULL, Documento TEXT NOT NULL,\nVersao TEXT NOT NULL, VersaoMaterial TEXT NOT NULL, HashConteudo TEXT NOT NULL,\nConteudo TEXT NOT NULL, Selo TEXT NOT NULL, Evidencia TEXT NOT NULL, AceitoUtc TEXT NOT NULL, Teste INTEGER NOT NULL\n);" +
                            "CREATE TABLE IF NOT EXISTS \"RegistrosClassificacaoDiagnostica\" (\n  \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_RegistrosClassificacaoDiagnostica\" PRIMARY KEY AUTOINCREMENT,\n  \"PacienteId\" INTEGER NOT NULL, \"CatalogoVersao\" TEXT NOT NULL, \"Codigo\" TEXT NOT NULL,\n  \"TituloOficial\" TEXT NOT NULL, \"IdiomaTitulo\" TEXT NOT NULL, \"UriOficial\" TEXT NOT NULL, \"Tipo\" TEXT NOT NULL,\n  \"ReferenciaDsmLivre\" TEXT NULL, \"FundamentacaoClinica\" TEXT NULL, \"DataRegistro\" TEXT NOT NULL,\n  \"CriadoEmUtc\" TEXT NOT NULL, \"CriadoPor\" TEXT NOT NULL, \"AtualizadoEmUtc\" TEXT NOT NULL,\n  \"AtualizadoPor\" TEXT NOT NULL, \"Excluido\" INTEGER NOT NULL, \"ExcluidoEmUtc\" TEXT NULL,\n  \"VersaoConcorrencia\" INTEGER NOT NULL, \"HashHistoricoAtual\" TEXT NOT NULL,\n  CONSTRAINT \"FK_RegistrosClassificacaoDiagnostica_Pacientes_PacienteId\" FOREIGN KEY (\"PacienteId\") REFERENCES \"Pacientes\" (\"Id\") ON DELETE RESTRICT\n);\n" +
                            "CREATE INDEX IF NOT EXISTS \"IX_RegistrosClassificacaoDiagnostica_PacienteId_Excluido\" ON \"RegistrosClassificacaoDiagnostica\" (\"PacienteId\", \"Excluido\");\n" +
                            "CREATE INDEX IF NOT EXISTS \"IX_RegistrosClassificacaoDiagnostica_PacienteId_Codigo\" ON \"RegistrosClassificacaoDiagnostica\" (\"PacienteId\", \"Codigo\");\n" +
                            "CREATE TABLE IF NOT EXISTS \"HistoricoClassificacaoDiagnostica\" (\n  \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_HistoricoClassificacaoDiagnostica\" PRIMARY KEY AUTOINCREMENT,\n  \"RegistroId\" INTEGER NOT NULL, \"Revisao\" INTEGER NOT NULL, \"Operacao\" TEXT NOT NULL,\n  \"EstadoJson\" TEXT NOT NULL, \"RegistradoEmUtc\" TEXT NOT NULL, \"RegistradoPor\" TEXT NOT NULL,\n  \"HashAnterior\" TEXT NOT NULL, \"HashAtual\" TEXT NOT NULL,\n  CONSTRAINT \"FK_HistoricoClassificacaoDiagnostica_RegistrosClassificacaoDiagnostica_RegistroId\" FOREIGN KEY (\"RegistroId\") REFERENCES \"RegistrosClassificacaoDiagnostica\" (\"Id\") ON DELETE RESTRICT\n);\n" +
                            "CREATE UNIQUE INDEX IF NOT EXISTS \"IX_HistoricoClassificacaoDiagnostica_RegistroId_Revisao\" ON \"HistoricoClassificacaoDiagnostica\" (\"RegistroId\", \"Revisao\");" +
                            "CREATE TABLE IF NOT EXISTS F14_Schema(Versao INTEGER PRIMARY KEY,AplicadaUtc TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS F14_Desafios(Id TEXT PRIMARY KEY,Finalidade TEXT NOT NULL,Usuario INTEGER NOT NULL,EmailHash TEXT NOT NULL,Vinculo TEXT NOT NULL,Salt TEXT NOT NULL,Hash TEXT NULL,Estado TEXT NOT NULL,Expira INTEGER NOT NULL,Tentativas INTEGER NOT NULL DEFAULT 0,PreparadoEm INTEGER NULL,Envios INTEGER NOT NULL DEFAULT 0,AtualizadoEm INTEGER NULL);\nCREATE TABLE IF NOT EXISTS F14_Limites(Chave TEXT PRIMARY KEY,Inicio INTEGER NOT NULL,Ultimo INTEGER NOT NULL,Total INTEGER NOT NULL);\nCREATE TABLE IF NOT EXISTS F14_Relogio(Id INTEGER PRIMARY KEY CHECK(Id=1),Ultimo INTEGER NOT NULL);\nCREATE TABLE IF NOT EXISTS F14_Credenciais(Usuario INTEGER PRIMARY KEY,Revisao INTEGER NOT NULL);\nCREATE INDEX IF NOT EXISTS IX_F14_Desafios_Estado ON F14_Desafios(Estado);\nCREATE INDEX IF NOT EXISTS IX_F14_Desafios_Usuario ON F14_Desafios(Usuario);", tx);
                        if (!vazio)
                        {
                            // Foreign-key checks are postponed to commit, so tables can be emptied
                            // and refilled in any order within the transaction.
                            ValidacaoBackupSqlite.Executar(d, "PRAGMA defer_foreign_keys=ON", tx);
                            // Tables are deleted in reverse Ordem. Preserved tables and Psicologos
                            // are not touched here; Psicologos is handled inside the copy loop.
                            foreach (string tabela in ValidacaoBackupSqlite.Ordem.Reverse().Where(t => !DestinoRestauracao.Preservar(t) && t != "Psicologos")) ValidacaoBackupSqlite.Executar(d, "DELETE FROM main." + ValidacaoBackupSqlite.Q(tabela), tx);
                        }
                        int copiadas = 0;
                        // Each table is copied, then checked for matching count, matching content
                        // and its sequence counter, before the next table starts.
                        foreach (string tabela in ValidacaoBackupSqlite.Ordem)
                        {
                            // Preserved tables still advance the counter, so the hook sees every
                            // position in Ordem.
                            if (DestinoRestauracao.Preservar(tabela)) { AposCopiarTabela(++copiadas); continue; }
                            // This branch keeps the current professional untouched when the backup
                            // had no professional at all.
                            if (tabela == "Psicologos" && psicologo != null && documentoOrigem == null) { AposCopiarTabela(++copiadas); continue; }
                            // Psicologos is emptied only now, after the preceding tables, and only
                            // when its rows will be replaced from the backup. The data-state row,
                            // which every start writes even on an empty install, is replaced too.
                            if (tabela == "Psicologos") ValidacaoBackupSqlite.Executar(d, "DELETE FROM main.Psicologos", tx);
                            if (tabela == "EstadoBackupDados") ValidacaoBackupSqlite.Executar(d, "DELETE FROM main.EstadoBackupDados", tx);
                            List<ValidacaoBackupSqlite.Coluna> colunas = ValidacaoBackupSqlite.Colunas(tabela);
                            string lista = string.Join(',', colunas.Select(c => ValidacaoBackupSqlite.Q(c.Nome)));
                            // With a matched professional, that row gets the current password hash
                            // and every other row keeps its own. For example, if the backup holds
                            // two professionals, only the one whose Documento equals $doc receives
                            // $senha.
                            string selecao = string.Join(',', colunas.Select(c => tabela == "Psicologos" && documentoOrigem != null && c.Nome == "SenhaHash" ? "CASE WHEN Documento=$doc THEN $senha ELSE SenhaHash END" : ValidacaoBackupSqlite.Q(c.Nome)));
                            using (SqliteCommand copiar = ValidacaoBackupSqlite.Comando(d, $"INSERT INTO main.{ValidacaoBackupSqlite.Q(tabela)} ({lista}) SELECT {selecao} FROM restauracao.{ValidacaoBackupSqlite.Q(tabela)}", tx))
                            { if (tabela == "Psicologos" && documentoOrigem != null) { copiar.Parameters.AddWithValue("$doc", documentoOrigem); copiar.Parameters.AddWithValue("$senha", senha); } copiar.ExecuteNonQuery(); }
                            AposCopiarTabela(++copiadas);
                            // Any count mismatch throws, and the finally then rolls the whole
                            // restore back.
                            if (Quantidade(d, "main", tabela, tx) != Quantidade(d, "restauracao", tabela, tx)) throw new InvalidOperationException("Restauracao nao validada.");
                            // The content is compared with ConteudoIgual, which ignores SenhaHash
                            // for Psicologos.
                            if (!ConteudoIgual(d, tabela, colunas, tx)) throw new InvalidOperationException("Conteudo restaurado divergente.");
                            using SqliteCommand sq = ValidacaoBackupSqlite.Comando(d, "SELECT seq FROM restauracao.sqlite_sequence WHERE name=$nome", tx);
                            sq.Parameters.AddWithValue("$nome", tabela);
                            // ExecuteScalar returns null when the backup has no counter for this
                            // table, and the live counter is then left unchanged.
                            object? valor = sq.ExecuteScalar();
                            // The same max-then-insert rule as Sequencias, so a live counter is
                            // never lowered by the restore.
                            if (valor != null) { using SqliteCommand g = ValidacaoBackupSqlite.Comando(d, "UPDATE main.sqlite_sequence SET seq=max(seq,$s) WHERE name=$nome; INSERT INTO main.sqlite_sequence(name,seq) SELECT $nome,$s WHERE NOT EXISTS(SELECT 1 FROM main.sqlite_sequence WHERE name=$nome)", tx); g.Parameters.AddWithValue("$s", valor); g.Parameters.AddWithValue("$nome", tabela); g.ExecuteNonQuery(); }
                        }
                        // Pending challenges in the Fila, Preparado and Ativo states are marked
                        // Invalidado, and every credential revision goes up by one, in the same
                        // transaction as the data.
                        ValidacaoBackupSqlite.Executar(d, "UPDATE F14_Desafios SET Estado='Invalidado' WHERE Estado IN ('Fila','Preparado','Ativo'); UPDATE F14_Credenciais SET Revisao=Revisao+1;", tx);
                        // A final validation runs inside the transaction. A failure here throws
                        // before commit, and the deferred foreign-key checks run at Commit.
                        ValidacaoBackupSqlite.Validar(d, tx: tx);
                        tx.Commit();
                        // Clears entities the injected context tracked before the restore, so
                        // later work through it does not use replaced rows.
                        banco.ChangeTracker.Clear();
                        return copiaSeguranca;
                    }
                    finally { tx.Dispose(); }
                }
            }
            finally { try { Directory.Delete(temporario, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
    }
}

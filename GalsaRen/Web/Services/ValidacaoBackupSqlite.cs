/*
 * Decides whether an SQLite backup may be accepted, throwing BackupIncompativelException at the
 * first mismatch and returning silently otherwise. The expected shape is built once, lazily:
 * AppDbContext creates a fresh in-memory database, the tables it does not create are added, and
 * every table in Ordem is read through Estrutura. Validar reads the backup through the same
 * Estrutura and rewrites a few known older column types, indexes and delete actions into their
 * current form. It then requires each table to match the model. After the shape checks it runs
 * value queries on storage classes, appointment dates and recurrences, patient links, identifier
 * and hash formats, stored JSON, and the diagnostic history hash chains.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using GalsaRen.Web.Data;
namespace GalsaRen.Web.Services;
public static class ValidacaoBackupSqlite
{
 /// <summary>
 /// Each definition uses IF NOT EXISTS, so running it against a database that already holds the
 /// table leaves that table unchanged; the model builder sends all three in one batch.
 /// </summary>
 internal const string NumeroSql="CREATE TABLE IF NOT EXISTS NumeracaoGeralSessoes (Numero INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,EvolucaoProntuarioId INTEGER NOT NULL UNIQUE,DataHoraOriginal TEXT NOT NULL,AtribuidoUtc TEXT NOT NULL);",
 HistoricoSql="CREATE TABLE IF NOT EXISTS __EFMigrationsHistory (MigrationId TEXT NOT NULL CONSTRAINT PK___EFMigrationsHistory PRIMARY KEY,ProductVersion TEXT NOT NULL);",
 TravaMigracaoSql="CREATE TABLE IF NOT EXISTS __EFMigrationsLock (Id INTEGER NOT NULL CONSTRAINT PK___EFMigrationsLock PRIMARY KEY,Timestamp TEXT NOT NULL);";
 /// <summary>
 /// Every table name the validator knows. These are the keys of Modelo, so any backup table outside
 /// this list is rejected.
 /// </summary>
 internal static readonly string[] Ordem={ "Pacientes","UsuariosAcesso","DispositivosLocais","LicencasLocais","Psicologos","CadastrosPendentes","Agendamentos","EvolucoesProntuario","RecebimentosSessoes","SupervisoesProntuario","NumeracaoGeralSessoes","OperacoesProntuario","ImportacoesProntuario","AceitesDocumentosLegais","RegistrosClassificacaoDiagnostica","HistoricoClassificacaoDiagnostica","F14_Schema","F14_Desafios","F14_Limites","F14_Relogio","F14_Credenciais","EstadoBackupDados","__EFMigrationsHistory","__EFMigrationsLock" };
 /// <summary>
 /// Tables from Ordem that a backup may lack; every other name in Ordem must be present.
 /// </summary>
 private static readonly HashSet<string> Opcionais=new(){ "DispositivosLocais","Psicologos","CadastrosPendentes","NumeracaoGeralSessoes","OperacoesProntuario","ImportacoesProntuario","AceitesDocumentosLegais","RegistrosClassificacaoDiagnostica","HistoricoClassificacaoDiagnostica","F14_Schema","F14_Desafios","F14_Limites","F14_Relogio","F14_Credenciais","EstadoBackupDados","__EFMigrationsHistory","__EFMigrationsLock" };
 /// <summary>
 /// Keyed by "Table.Column". An expected column listed here may be absent from the backup while
 /// legacy layouts are allowed. The values are SQL literal expressions; only the keys are read in
 /// this class.
 /// </summary>
 internal static readonly Dictionary<string,string> Acrescimos=new(StringComparer.Ordinal){ ["UsuariosAcesso.CpfCnpj"]="''",["UsuariosAcesso.Crp"]="''",["UsuariosAcesso.NomeRazaoSocial"]="''",["UsuariosAcesso.Celular"]="''",["UsuariosAcesso.Email"]="''",["UsuariosAcesso.EmailVerificado"]="0",["UsuariosAcesso.TermosAceitosEm"]="NULL",["UsuariosAcesso.TermosVersaoAceita"]="NULL",["UsuariosAcesso.TermosAceitosIp"]="NULL",["LicencasLocais.NomeTitular"]="''",["LicencasLocais.UltimaTentativaValidacao"]="NULL",["LicencasLocais.Assinatura"]="''",["Psicologos.Crp"]="''",["Agendamentos.VigenteAte"]="NULL",["Agendamentos.OcorrenciaUnica"]="0",["Agendamentos.RecorrenciaId"]="NULL" };
 internal static string Q(string nome)=>"\""+nome.Replace("\"","\"\"")+"\"";
 /// <summary>
 /// The transaction is attached to each command because Microsoft.Data.Sqlite refuses to run a
 /// command without it while the connection has a transaction open.
 /// </summary>
 internal static SqliteCommand Comando(SqliteConnection c,string sql,SqliteTransaction? tx=null){ var cmd=c.CreateCommand(); cmd.CommandText=sql; cmd.Transaction=tx; return cmd; }
 internal static void Executar(SqliteConnection c,string sql,SqliteTransaction? tx=null){ using var cmd=Comando(c,sql,tx); cmd.ExecuteNonQuery(); }
 private static long Escalar(SqliteConnection c,string sql,SqliteTransaction? tx=null){ using var cmd=Comando(c,sql,tx); return Convert.ToInt64(cmd.ExecuteScalar()); }
 /// <summary>
 /// Internal sqlite_ tables such as sqlite_sequence, which AUTOINCREMENT creates, are skipped so
 /// they never count as unknown tables.
 /// </summary>
 internal static List<string> Tabelas(SqliteConnection c,SqliteTransaction? tx=null){ using var cmd=Comando(c,"SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\'",tx); using var r=cmd.ExecuteReader(); var l=new List<string>(); while(r.Read())l.Add(r.GetString(0)); return l; }
 /// <summary>
 /// Reduces a table to three comparable parts. Columns come from table_xinfo as name, upper-cased
 /// type, not-null flag, primary-key position and hidden flag; default values are not compared.
 /// </summary>
 internal static Tabela Estrutura(SqliteConnection c,string tabela,SqliteTransaction? tx=null){ var colunas=new List<Coluna>(); using(var cmd=Comando(c,"PRAGMA table_xinfo("+Q(tabela)+")",tx)){using var r=cmd.ExecuteReader(); while(r.Read())colunas.Add(new Coluna(r.GetString(1),r.GetString(2).ToUpperInvariant(),r.GetInt64(3),r.GetInt64(5),r.GetInt64(6)));}
 // index_list gives each index's name, unique flag and partial flag. The name is used only to read
 // the index's columns and is left out of the key, so an index compares equal under any name.
 var indices=new HashSet<string>(StringComparer.Ordinal); var lista=new List<(string Nome,bool Unico,bool Parcial)>(); using(var cmd=Comando(c,"PRAGMA index_list("+Q(tabela)+")",tx)){using var r=cmd.ExecuteReader(); while(r.Read())lista.Add((r.GetString(1),r.GetInt64(2)!=0,r.GetInt64(4)!=0));}
 // Each index becomes "Unique:Partial:col:desc:collation,..." over its key columns only, so the
 // trailing rowid entry is dropped. A unique index on PacienteId then NumeroSessao gives
 // "True:False:PacienteId:0:BINARY,NumeroSessao:0:BINARY"; an expression column shows as
 // <expressao>.
 foreach(var i in lista){var cols=new List<string>(); using(var cmd=Comando(c,"PRAGMA index_xinfo("+Q(i.Nome)+")",tx)){using var r=cmd.ExecuteReader(); while(r.Read()){ if(r.GetInt64(5)!=0)cols.Add((r.IsDBNull(2)?"<expressao>":r.GetString(2))+":"+r.GetInt64(3)+":"+r.GetString(4));}} indices.Add(i.Unico+":"+i.Parcial+":"+string.Join(',',cols));}
 // Each foreign-key column becomes "seq:parent:from:to:onUpdate:onDelete:match", leaving out the
 // constraint id. For example, "0:Pacientes:PacienteId:Id:NO ACTION:CASCADE:NONE" is the first
 // column of a cascading reference to Pacientes.Id.
 var relacoes=new HashSet<string>(StringComparer.Ordinal); using(var cmd=Comando(c,"PRAGMA foreign_key_list("+Q(tabela)+")",tx)){using var r=cmd.ExecuteReader(); while(r.Read())relacoes.Add(r.GetInt64(1)+":"+r.GetString(2)+":"+r.GetString(3)+":"+r.GetString(4)+":"+r.GetString(5)+":"+r.GetString(6)+":"+r.GetString(7));}
 return new Tabela(colunas,indices,relacoes); }
 /// <summary>
 /// A NUMERIC declaration on these two columns is read as TEXT, so that layout compares equal to
 /// the expected column; any other column passes through unchanged.
 /// </summary>
 private static Coluna NormalizarColuna(string tabela,Coluna coluna)
  => (tabela is "Pacientes" && coluna.Nome is "ValorSessao" || tabela is "RecebimentosSessoes" && coluna.Nome is "Valor") && coluna.Tipo is "NUMERIC"
   ? coluna with { Tipo="TEXT" }
   : coluna;
 /// <summary>
 /// Edits the backup's index copy in place before it is compared with the model. Each listed key is
 /// removed when present; removing an absent key changes nothing.
 /// </summary>
 private static void NormalizarIndicesHistoricos(string tabela,HashSet<string> indices)
 {
  if(tabela is "EvolucoesProntuario")
   indices.Remove("True:False:PacienteId:0:BINARY,NumeroSessao:0:BINARY");
  if(tabela is "UsuariosAcesso")
   foreach(var indice in new[]{"True:False:Celular:0:BINARY","True:False:CpfCnpj:0:BINARY","True:False:Email:0:BINARY","True:False:NomeUsuario:0:BINARY"})
    indices.Remove(indice);
  if(tabela is "Agendamentos")
   indices.Remove("True:False:DataHora:0:BINARY");
  if(tabela is "DispositivosLocais")
   indices.Remove("True:False:IdDispositivo:0:BINARY");
  if(tabela is "CadastrosPendentes")
   indices.Remove("False:False:Documento:0:BINARY");
  if(tabela is "RecebimentosSessoes")
  {
   // A unique index on EvolucaoProntuarioId is rewritten as the non-unique key, so a backup
   // carrying either form yields the same entry.
   if(indices.Remove("True:False:EvolucaoProntuarioId:0:BINARY"))
    indices.Add("False:False:EvolucaoProntuarioId:0:BINARY");
   indices.Remove("False:False:Recebido:0:BINARY,DataSessao:0:BINARY");
  }
 }
 /// <summary>
 /// Works on a copy, leaving Estrutura's set untouched. Trocar swaps an older delete action for the
 /// current one only when the older entry exists, so backups already in the current form pass
 /// through as they are.
 /// </summary>
 private static HashSet<string> NormalizarRelacoesHistoricas(string tabela,HashSet<string> relacoes)
 {
  var resultado=new HashSet<string>(relacoes,StringComparer.Ordinal);
  void Trocar(string atual,string esperado){ if(resultado.Remove(atual))resultado.Add(esperado); }
  if(tabela is "Agendamentos")
   Trocar("0:Pacientes:PacienteId:Id:NO ACTION:SET NULL:NONE","0:Pacientes:PacienteId:Id:NO ACTION:NO ACTION:NONE");
  // A sessão de referência é vínculo funcional da sua própria supervisão.
  // A antiga cópia sem ação conhecida bloqueava exclusões de prontuário.
  if(tabela is "SupervisoesProntuario")
  {
   Trocar("0:EvolucoesProntuario:SessaoReferenciaId:Id:NO ACTION:RESTRICT:NONE",
          "0:EvolucoesProntuario:SessaoReferenciaId:Id:NO ACTION:CASCADE:NONE");
   Trocar("0:Pacientes:PacienteId:Id:NO ACTION:RESTRICT:NONE",
          "0:Pacientes:PacienteId:Id:NO ACTION:CASCADE:NONE");
  }
  if(tabela is "RecebimentosSessoes")
  {
   Trocar("0:EvolucoesProntuario:EvolucaoProntuarioId:Id:NO ACTION:RESTRICT:NONE",
          "0:EvolucoesProntuario:EvolucaoProntuarioId:Id:NO ACTION:CASCADE:NONE");
   Trocar("0:Pacientes:PacienteId:Id:NO ACTION:RESTRICT:NONE",
          "0:Pacientes:PacienteId:Id:NO ACTION:CASCADE:NONE");
  }
  return resultado;
 }
 /// <summary>
 /// integrity_check must return exactly one row reading "ok"; any other or extra row means problems
 /// were listed. foreign_key_check must return no rows at all.
 /// </summary>
 public static void Integridade(SqliteConnection c,SqliteTransaction? tx=null){ using(var cmd=Comando(c,"PRAGMA integrity_check",tx)){using var r=cmd.ExecuteReader(); if(!r.Read()||r.GetString(0)!="ok"||r.Read())throw new BackupIncompativelException();} using(var cmd=Comando(c,"PRAGMA foreign_key_check",tx)){using var r=cmd.ExecuteReader(); if(r.Read())throw new BackupIncompativelException();} }
 /// <summary>
 /// Checks run in a fixed order, and every failure throws the same exception without detail. With
 /// permitirLegado false, more tables become mandatory and no expected column may be missing.
 /// </summary>
 public static void Validar(SqliteConnection c,bool permitirLegado=true,SqliteTransaction? tx=null)
 {
  // trusted_schema is turned off before anything reads the schema, so SQL stored in the backup's
  // schema cannot call functions not marked innocuous while the checks run.
  Executar(c,"PRAGMA trusted_schema=OFF",tx); Integridade(c,tx);
  // Both header fields must be zero.
  if(Escalar(c,"PRAGMA application_id",tx)!=0 || Escalar(c,"PRAGMA user_version",tx)!=0)throw new BackupIncompativelException();
  // Triggers, views and virtual tables are refused outright; a virtual table is recognised by its
  // CREATE text.
  if(Escalar(c,"SELECT COUNT(*) FROM sqlite_master WHERE type IN ('trigger','view') OR (type='table' AND upper(sql) LIKE '%VIRTUAL TABLE%')",tx)!=0)throw new BackupIncompativelException();
  // Every backup table must be a key of Modelo, and every Ordem table outside Opcionais must
  // exist.
  var nomes=Tabelas(c,tx); if(nomes.Any(n=>!Modelo.Value.ContainsKey(n))||Ordem.Where(n=>!Opcionais.Contains(n)).Any(n=>!nomes.Contains(n)))throw new BackupIncompativelException();
  // In strict mode only the F14_ tables and the five named here stay optional, so
  // DispositivosLocais, EstadoBackupDados and __EFMigrationsLock, among others, become mandatory.
  if(!permitirLegado && Ordem.Where(n=>!n.StartsWith("F14_",StringComparison.Ordinal)&&n is not("NumeracaoGeralSessoes" or "OperacoesProntuario" or "ImportacoesProntuario" or "AceitesDocumentosLegais" or "__EFMigrationsHistory")).Any(n=>!nomes.Contains(n)))throw new BackupIncompativelException();
  foreach(var nome in nomes){ var d=Estrutura(c,nome,tx); var e=Modelo.Value[nome];
   var colunasAtuais=d.Colunas.Select(x=>NormalizarColuna(nome,x)).ToList();
   // Columns compare by record equality on all five fields. The backup may not have a column the
   // model lacks. A model column missing from the backup is tolerated only when permitirLegado is
   // true and its key, such as "Agendamentos.VigenteAte", is in Acrescimos.
   if(colunasAtuais.Any(x=>!e.Colunas.Contains(x))||e.Colunas.Any(x=>!colunasAtuais.Contains(x)&&(!permitirLegado||!Acrescimos.ContainsKey(nome+"."+x.Nome))))throw new BackupIncompativelException();
   var indicesAtuais=new HashSet<string>(d.Indices,StringComparer.Ordinal); NormalizarIndicesHistoricos(nome,indicesAtuais);
   // Índices/relações só se aceitam idênticos ao esquema corrente.
   if(!indicesAtuais.SetEquals(e.Indices)||!NormalizarRelacoesHistoricas(nome,d.Relacoes).SetEquals(e.Relacoes))throw new BackupIncompativelException();
   // Builds one condition per column on the stored storage class. INTEGER requires 'integer',
   // NUMERIC accepts integer, real or text, and every other declared type requires 'text';
   // nullable columns also accept 'null'. Raw declared types are used, so a NUMERIC ValorSessao
   // still accepts numbers.
   var cond=d.Colunas.Select(col=>"(typeof("+Q(col.Nome)+") NOT IN ("+(col.Tipo=="INTEGER"?"'integer'":col.Tipo=="NUMERIC"?"'integer','real','text'":"'text'")+(col.NaoNulo==0?",'null'":"")+"))");
   // One COUNT covers the whole table, and any row with any mismatching value rejects the backup.
   if(Escalar(c,"SELECT COUNT(*) FROM "+Q(nome)+" WHERE "+string.Join(" OR ",cond),tx)!=0)throw new BackupIncompativelException(); }
  // The appointment checks read the backup's own columns because legacy layouts may lack
  // VigenteAte, RecorrenciaId or OcorrenciaUnica; each check runs only when its column exists.
  var ds=Estrutura(c,"Agendamentos",tx).Colunas.Select(x=>x.Nome).ToHashSet();
  // julianday returns NULL for text it cannot parse as a date, so unparsable values are rejected
  // along with end dates earlier than DataHora.
  if(ds.Contains("VigenteAte")&&Escalar(c,"SELECT COUNT(*) FROM Agendamentos WHERE VigenteAte IS NOT NULL AND (julianday(VigenteAte) IS NULL OR julianday(VigenteAte)<julianday(DataHora))",tx)!=0)throw new BackupIncompativelException();
  // A recurrence must point at an existing Agendamentos row with a positive Id; the left join
  // leaves raiz.Id NULL when no such row exists.
  if(ds.Contains("RecorrenciaId")&&Escalar(c,"SELECT COUNT(*) FROM Agendamentos a LEFT JOIN Agendamentos raiz ON raiz.Id=a.RecorrenciaId WHERE a.RecorrenciaId IS NOT NULL AND (a.RecorrenciaId<=0 OR raiz.Id IS NULL)",tx)!=0)throw new BackupIncompativelException();
  if(ds.Contains("OcorrenciaUnica")) {
   if(Escalar(c,"SELECT COUNT(*) FROM Agendamentos WHERE OcorrenciaUnica NOT IN (0,1)",tx)!=0)throw new BackupIncompativelException();
   // A single occurrence needs VigenteAte strictly after DataHora and at most seven days later. A
   // julianday difference of 7.0 is accepted, while 0 or 7.5 is rejected.
   if(ds.Contains("VigenteAte")&&Escalar(c,"SELECT COUNT(*) FROM Agendamentos WHERE OcorrenciaUnica=1 AND (VigenteAte IS NULL OR julianday(VigenteAte)<=julianday(DataHora) OR julianday(VigenteAte)>julianday(DataHora)+7)",tx)!=0)throw new BackupIncompativelException();
  }
  // A receipt and a supervision must belong to the same patient as the EvolucoesProntuario row
  // they reference.
  foreach(var x in new[]{("RecebimentosSessoes","EvolucaoProntuarioId"),("SupervisoesProntuario","SessaoReferenciaId")}) if(Escalar(c,$"SELECT COUNT(*) FROM {Q(x.Item1)} x JOIN EvolucoesProntuario e ON x.{Q(x.Item2)}=e.Id WHERE x.PacienteId<>e.PacienteId",tx)!=0)throw new BackupIncompativelException();
  if(nomes.Contains("NumeracaoGeralSessoes")&&Escalar(c,"SELECT COUNT(*) FROM NumeracaoGeralSessoes WHERE Numero<=0 OR EvolucaoProntuarioId<=0",tx)!=0)throw new BackupIncompativelException();
  // Id must be 32 lowercase hex characters and HashEntrada 64 uppercase hex characters. GLOB
  // '*[^0-9a-f]*' matches any value containing a character outside the class.
  if(nomes.Contains("OperacoesProntuario")&&Escalar(c,"SELECT COUNT(*) FROM OperacoesProntuario WHERE length(Id)<>32 OR Id GLOB '*[^0-9a-f]*' OR length(HashEntrada)<>64 OR HashEntrada GLOB '*[^0-9A-F]*' OR length(UsuarioId)=0 OR PacienteId<=0 OR EvolucaoId<=0 OR RecebimentoId<=0 OR NumeroSessao<0 OR Recebido NOT IN (0,1)",tx)!=0)throw new BackupIncompativelException();
  if(nomes.Contains("ImportacoesProntuario")){
   if(Escalar(c,"SELECT COUNT(*) FROM ImportacoesProntuario WHERE length(Id)<>32 OR Id GLOB '*[^0-9a-f]*' OR PacienteId<=0 OR length(UsuarioId)=0 OR length(HashDocumento)<>64 OR HashDocumento GLOB '*[^0-9A-F]*' OR length(HashEntrada)<>64 OR HashEntrada GLOB '*[^0-9A-F]*'",tx)!=0)throw new BackupIncompativelException();
   // Each ResultadoJson must hold 1 to 501 entries, each with positive Numero and EvolucaoId and a
   // non-empty Origem, and no Numero or EvolucaoId may repeat. Malformed JSON raises
   // JsonException, which is rethrown as the incompatibility exception.
   using var importacoes=Comando(c,"SELECT ResultadoJson FROM ImportacoesProntuario",tx);using var leitura=importacoes.ExecuteReader();while(leitura.Read())try{var resultado=System.Text.Json.JsonSerializer.Deserialize<List<SessaoImportadaResultado>>(leitura.GetString(0));if(resultado==null||resultado.Count<1||resultado.Count>501||resultado.Any(x=>x.Numero<=0||x.EvolucaoId<=0||string.IsNullOrEmpty(x.Origem))||resultado.Select(x=>x.Numero).Distinct().Count()!=resultado.Count||resultado.Select(x=>x.EvolucaoId).Distinct().Count()!=resultado.Count)throw new BackupIncompativelException();}catch(System.Text.Json.JsonException){throw new BackupIncompativelException();}
  }
  bool temRegistros=nomes.Contains("RegistrosClassificacaoDiagnostica"),temHistorico=nomes.Contains("HistoricoClassificacaoDiagnostica");
  // The two diagnostic tables come as a pair, so a backup with exactly one of them is rejected.
  if(temRegistros!=temHistorico)throw new BackupIncompativelException();
  if(temRegistros){
   // UriOficial must begin with a fixed prefix, and IdiomaTitulo and Tipo are limited to two
   // values each. HashHistoricoAtual takes the same 64-uppercase-hex form as the history hashes.
   if(Escalar(c,"SELECT COUNT(*) FROM RegistrosClassificacaoDiagnostica WHERE PacienteId<=0 OR length(CatalogoVersao)=0 OR length(Codigo)=0 OR length(TituloOficial)=0 OR IdiomaTitulo NOT IN ('pt','en') OR UriOficial NOT LIKE 'http://id.who.int/icd/%' OR Tipo NOT IN ('Hipotese','Estabelecido') OR Excluido NOT IN (0,1) OR VersaoConcorrencia<=0 OR length(HashHistoricoAtual)<>64 OR HashHistoricoAtual GLOB '*[^0-9A-F]*'",tx)!=0)throw new BackupIncompativelException();
   // HashAnterior may be empty or 64 hex characters; the check two steps below keeps the empty
   // form for the first revision.
   if(Escalar(c,"SELECT COUNT(*) FROM HistoricoClassificacaoDiagnostica WHERE Revisao<=0 OR Operacao NOT IN ('Inclusao','Alteracao','Exclusao') OR length(EstadoJson)=0 OR length(RegistradoPor)=0 OR length(HashAtual)<>64 OR HashAtual GLOB '*[^0-9A-F]*' OR (length(HashAnterior) NOT IN (0,64)) OR HashAnterior GLOB '*[^0-9A-F]*'",tx)!=0)throw new BackupIncompativelException();
   // Each record's VersaoConcorrencia and HashHistoricoAtual must match a history row with that
   // revision and hash, tying the record to the head of its chain.
   if(Escalar(c,"SELECT COUNT(*) FROM RegistrosClassificacaoDiagnostica r WHERE NOT EXISTS(SELECT 1 FROM HistoricoClassificacaoDiagnostica h WHERE h.RegistroId=r.Id AND h.Revisao=r.VersaoConcorrencia AND h.HashAtual=r.HashHistoricoAtual)",tx)!=0)throw new BackupIncompativelException();
   if(Escalar(c,"SELECT COUNT(*) FROM HistoricoClassificacaoDiagnostica h WHERE h.Revisao=1 AND (h.Operacao<>'Inclusao' OR h.HashAnterior<>'')",tx)!=0)throw new BackupIncompativelException();
   // Links the chain: revision 3 of a record needs a revision 2 of the same RegistroId whose
   // HashAtual equals revision 3's HashAnterior. Only the links are compared; hashes are not
   // recomputed from EstadoJson.
   if(Escalar(c,"SELECT COUNT(*) FROM HistoricoClassificacaoDiagnostica h WHERE h.Revisao>1 AND NOT EXISTS(SELECT 1 FROM HistoricoClassificacaoDiagnostica p WHERE p.RegistroId=h.RegistroId AND p.Revisao=h.Revisao-1 AND p.HashAtual=h.HashAnterior)",tx)!=0)throw new BackupIncompativelException();
  }
  // Each MigrationId must be one of four fixed ids, and ProductVersion must parse as a Version
  // with major number 10 or lower; an empty history table passes.
  if(nomes.Contains("__EFMigrationsHistory")){var migrations=new[]{ "20260911221731_CriarPacientes","20260912131929_CriarEvolucoesProntuario","20260912140445_AdicionarNumeroSessao","20260920223023_AdicionarLicencaLocal" };using var cmd=Comando(c,"SELECT MigrationId,ProductVersion FROM __EFMigrationsHistory",tx);using var r=cmd.ExecuteReader(); while(r.Read())if(!migrations.Contains(r.GetString(0))||!Version.TryParse(r.GetString(1),out var v)||v.Major>10)throw new BackupIncompativelException();}
  // The lock table must be empty.
  if(nomes.Contains("__EFMigrationsLock")&&Escalar(c,"SELECT COUNT(*) FROM __EFMigrationsLock",tx)!=0)throw new BackupIncompativelException();
 }
 /// <summary>
 /// Returns the expected column list for a table. A name outside Ordem throws from the dictionary
 /// indexer.
 /// </summary>
 internal static List<Coluna> Colunas(string nome)=>Modelo.Value[nome].Colunas;
 /// <summary>
 /// Built on first use and shared afterwards; Lazy's default mode runs the factory once even under
 /// concurrent access. The connection is opened explicitly because each connection to :memory: gets
 /// its own database, so EnsureCreated, the extra SQL and Estrutura must share it. With IF NOT
 /// EXISTS, a table that EnsureCreated already made keeps its form.
 /// </summary>
 private static readonly Lazy<Dictionary<string,Tabela>> Modelo=new(() => { using var ctx=new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlite("Data Source=:memory:").Options); ctx.Database.OpenConnection();ctx.Database.EnsureCreated(); var c=(SqliteConnection)ctx.Database.GetDbConnection(); Executar(c,NumeroSql+HistoricoSql+TravaMigracaoSql+"CREATE TABLE IF NOT EXISTS AceitesDocumentosLegais (\nId TEXT NOT NULL CONSTRAINT PK_AceitesDocumentosLegais PRIMARY KEY,\nUsuarioId INTEGER NOT NULL, IdentidadeHash TEXT NOT NULL, Documento TEXT NOT NULL,\nVersao TEXT NOT NULL, VersaoMaterial TEXT NOT NULL, HashConteudo TEXT NOT NULL,\nConteudo TEXT NOT NULL, Selo TEXT NOT NULL, Evidencia TEXT NOT NULL, AceitoUtc TEXT NOT NULL, Teste INTEGER NOT NULL\n);"
  +"CREATE TABLE IF NOT EXISTS \"RegistrosClassificacaoDiagnostica\" (\n  \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_RegistrosClassificacaoDiagnostica\" PRIMARY KEY AUTOINCREMENT,\n  \"PacienteId\" INTEGER NOT NULL, \"CatalogoVersao\" TEXT NOT NULL, \"Codigo\" TEXT NOT NULL,\n  \"TituloOficial\" TEXT NOT NULL, \"IdiomaTitulo\" TEXT NOT NULL, \"UriOficial\" TEXT NOT NULL, \"Tipo\" TEXT NOT NULL,\n  \"ReferenciaDsmLivre\" TEXT NULL, \"FundamentacaoClinica\" TEXT NULL, \"DataRegistro\" TEXT NOT NULL,\n  \"CriadoEmUtc\" TEXT NOT NULL, \"CriadoPor\" TEXT NOT NULL, \"AtualizadoEmUtc\" TEXT NOT NULL,\n  \"AtualizadoPor\" TEXT NOT NULL, \"Excluido\" INTEGER NOT NULL, \"ExcluidoEmUtc\" TEXT NULL,\n  \"VersaoConcorrencia\" INTEGER NOT NULL, \"HashHistoricoAtual\" TEXT NOT NULL,\n  CONSTRAINT \"FK_RegistrosClassificacaoDiagnostica_Pacientes_PacienteId\" FOREIGN KEY (\"PacienteId\") REFERENCES \"Pacientes\" (\"Id\") ON DELETE RESTRICT\n);\n"
  +"CREATE INDEX IF NOT EXISTS \"IX_RegistrosClassificacaoDiagnostica_PacienteId_Excluido\" ON \"RegistrosClassificacaoDiagnostica\" (\"PacienteId\", \"Excluido\");\n"
  +"CREATE INDEX IF NOT EXISTS \"IX_RegistrosClassificacaoDiagnostica_PacienteId_Codigo\" ON \"RegistrosClassificacaoDiagnostica\" (\"PacienteId\", \"Codigo\");\n"
  +"CREATE TABLE IF NOT EXISTS \"HistoricoClassificacaoDiagnostica\" (\n  \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_HistoricoClassificacaoDiagnostica\" PRIMARY KEY AUTOINCREMENT,\n  \"RegistroId\" INTEGER NOT NULL, \"Revisao\" INTEGER NOT NULL, \"Operacao\" TEXT NOT NULL,\n  \"EstadoJson\" TEXT NOT NULL, \"RegistradoEmUtc\" TEXT NOT NULL, \"RegistradoPor\" TEXT NOT NULL,\n  \"HashAnterior\" TEXT NOT NULL, \"HashAtual\" TEXT NOT NULL,\n  CONSTRAINT \"FK_HistoricoClassificacaoDiagnostica_RegistrosClassificacaoDiagnostica_RegistroId\" FOREIGN KEY (\"RegistroId\") REFERENCES \"RegistrosClassificacaoDiagnostica\" (\"Id\") ON DELETE RESTRICT\n);\n"
  +"CREATE UNIQUE INDEX IF NOT EXISTS \"IX_HistoricoClassificacaoDiagnostica_RegistroId_Revisao\" ON \"HistoricoClassificacaoDiagnostica\" (\"RegistroId\", \"Revisao\");"
  +"CREATE TABLE IF NOT EXISTS F14_Schema(Versao INTEGER PRIMARY KEY,AplicadaUtc TEXT NOT NULL);\n"
  +"CREATE TABLE IF NOT EXISTS F14_Desafios(Id TEXT PRIMARY KEY,Finalidade TEXT NOT NULL,Usuario INTEGER NOT NULL,EmailHash TEXT NOT NULL,Vinculo TEXT NOT NULL,Salt TEXT NOT NULL,Hash TEXT NULL,Estado TEXT NOT NULL,Expira INTEGER NOT NULL,Tentativas INTEGER NOT NULL DEFAULT 0,PreparadoEm INTEGER NULL,Envios INTEGER NOT NULL DEFAULT 0,AtualizadoEm INTEGER NULL);\n"
  +"CREATE TABLE IF NOT EXISTS F14_Limites(Chave TEXT PRIMARY KEY,Inicio INTEGER NOT NULL,Ultimo INTEGER NOT NULL,Total INTEGER NOT NULL);\n"
  +"CREATE TABLE IF NOT EXISTS F14_Relogio(Id INTEGER PRIMARY KEY CHECK(Id=1),Ultimo INTEGER NOT NULL);\n"
  +"CREATE TABLE IF NOT EXISTS F14_Credenciais(Usuario INTEGER PRIMARY KEY,Revisao INTEGER NOT NULL);\n"
  +"CREATE INDEX IF NOT EXISTS IX_F14_Desafios_Estado ON F14_Desafios(Estado);\n"
  +"CREATE INDEX IF NOT EXISTS IX_F14_Desafios_Usuario ON F14_Desafios(Usuario);",null); return Ordem.ToDictionary(n=>n,n=>Estrutura(c,n),StringComparer.Ordinal); });
 /// <summary>
 /// Records compare by value, which lets Contains and SetEquals match columns read from two
 /// different databases.
 /// </summary>
 internal sealed record Coluna(string Nome,string Tipo,long NaoNulo,long Chave,long Oculta); internal sealed record Tabela(List<Coluna> Colunas,HashSet<string> Indices,HashSet<string> Relacoes);
}

/*
 * Records a patient's diagnostic classification only when the code and URI resolve in the
 * installed catalogue, copying the official code, title, title language, URI and catalogue version
 * into the row. It then edits or soft-deletes the record under a caller-supplied version number.
 * Each create, update and delete adds one history row in the same transaction. That row holds a
 * camelCase JSON snapshot and a SHA-256 hash chained to the record's previous hash, so revisions
 * form a linked sequence. GarantirAsync must have created both tables before the service runs.
 */
using System;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalsaRen.Web.Data;
using GalsaRen.Web.Models;
using Microsoft.EntityFrameworkCore;

namespace GalsaRen.Web.Services;

/// <summary>
/// Estrutura aditiva da classificação diagnóstica. Nenhuma coluna existente é alterada.
/// </summary>
public static class EstruturaClassificacaoDiagnostica
{
 /// <summary>
 /// Every statement uses IF NOT EXISTS, so rerunning the script leaves an existing database
 /// unchanged. ON DELETE RESTRICT blocks removing a patient that has records, or a record that has
 /// history. The unique (RegistroId, Revisao) index rejects a second history row for the same
 /// revision.
 /// </summary>
 public const string Sql=@"CREATE TABLE IF NOT EXISTS ""RegistrosClassificacaoDiagnostica"" (
  ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_RegistrosClassificacaoDiagnostica"" PRIMARY KEY AUTOINCREMENT,
  ""PacienteId"" INTEGER NOT NULL, ""CatalogoVersao"" TEXT NOT NULL, ""Codigo"" TEXT NOT NULL,
  ""TituloOficial"" TEXT NOT NULL, ""IdiomaTitulo"" TEXT NOT NULL, ""UriOficial"" TEXT NOT NULL, ""Tipo"" TEXT NOT NULL,
  ""ReferenciaDsmLivre"" TEXT NULL, ""FundamentacaoClinica"" TEXT NULL, ""DataRegistro"" TEXT NOT NULL,
  ""CriadoEmUtc"" TEXT NOT NULL, ""CriadoPor"" TEXT NOT NULL, ""AtualizadoEmUtc"" TEXT NOT NULL,
  ""AtualizadoPor"" TEXT NOT NULL, ""Excluido"" INTEGER NOT NULL, ""ExcluidoEmUtc"" TEXT NULL,
  ""VersaoConcorrencia"" INTEGER NOT NULL, ""HashHistoricoAtual"" TEXT NOT NULL,
  CONSTRAINT ""FK_RegistrosClassificacaoDiagnostica_Pacientes_PacienteId"" FOREIGN KEY (""PacienteId"") REFERENCES ""Pacientes"" (""Id"") ON DELETE RESTRICT
);
CREATE INDEX IF NOT EXISTS ""IX_RegistrosClassificacaoDiagnostica_PacienteId_Excluido"" ON ""RegistrosClassificacaoDiagnostica"" (""PacienteId"", ""Excluido"");
CREATE INDEX IF NOT EXISTS ""IX_RegistrosClassificacaoDiagnostica_PacienteId_Codigo"" ON ""RegistrosClassificacaoDiagnostica"" (""PacienteId"", ""Codigo"");
CREATE TABLE IF NOT EXISTS ""HistoricoClassificacaoDiagnostica"" (
  ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_HistoricoClassificacaoDiagnostica"" PRIMARY KEY AUTOINCREMENT,
  ""RegistroId"" INTEGER NOT NULL, ""Revisao"" INTEGER NOT NULL, ""Operacao"" TEXT NOT NULL,
  ""EstadoJson"" TEXT NOT NULL, ""RegistradoEmUtc"" TEXT NOT NULL, ""RegistradoPor"" TEXT NOT NULL,
  ""HashAnterior"" TEXT NOT NULL, ""HashAtual"" TEXT NOT NULL,
  CONSTRAINT ""FK_HistoricoClassificacaoDiagnostica_RegistrosClassificacaoDiagnostica_RegistroId"" FOREIGN KEY (""RegistroId"") REFERENCES ""RegistrosClassificacaoDiagnostica"" (""Id"") ON DELETE RESTRICT
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_HistoricoClassificacaoDiagnostica_RegistroId_Revisao"" ON ""HistoricoClassificacaoDiagnostica"" (""RegistroId"", ""Revisao"");";
 public static Task GarantirAsync(AppDbContext db,CancellationToken ct=default)=>db.Database.ExecuteSqlRawAsync(Sql,ct);
}

public sealed class ClassificacaoDiagnosticaService
{
 /// <summary>
 /// The stored EstadoJson keys, and therefore every new hash, depend on this camelCase policy.
 /// </summary>
 static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase};
 AppDbContext db;ICatalogoCid11 catalogo;TimeProvider relogio;
 public ClassificacaoDiagnosticaService(AppDbContext db,ICatalogoCid11 catalogo,TimeProvider relogio){this.db=db;this.catalogo=catalogo;this.relogio=relogio;}
 /// <summary>
 /// Validation and the patient check run before the catalogue lookup. An unknown patient throws
 /// KeyNotFoundException, and a code/URI pair the catalogue doesn't return throws
 /// InvalidOperationException, so nothing is written in either case.
 /// </summary>
 public async Task<RegistroClassificacaoDiagnostica> CriarAsync(int pacienteId,string codigo,string uri,string tipo,string? referenciaDsm,string? fundamentacao,DateOnly data,string usuario,CancellationToken ct)
 {
  Validar(tipo,referenciaDsm,fundamentacao,data,usuario);
  if(!await db.Pacientes.AnyAsync(x=>x.Id==pacienteId,ct))throw new KeyNotFoundException();
  var item=catalogo.Obter(codigo,uri)??throw new InvalidOperationException("O diagnóstico selecionado não pertence ao catálogo oficial instalado.");
  var agora=relogio.GetUtcNow().UtcDateTime;var r=new RegistroClassificacaoDiagnostica{PacienteId=pacienteId,CatalogoVersao=catalogo.Versao,Codigo=item.Codigo,TituloOficial=item.Titulo,IdiomaTitulo=item.IdiomaTitulo,UriOficial=item.Uri,Tipo=tipo,ReferenciaDsmLivre=Limpar(referenciaDsm),FundamentacaoClinica=Limpar(fundamentacao),DataRegistro=data,CriadoEmUtc=agora,CriadoPor=usuario,AtualizadoEmUtc=agora,AtualizadoPor=usuario,VersaoConcorrencia=1};
  await using var tx=await db.Database.BeginTransactionAsync(ct);
  // The record is saved first so the database assigns the Id that RegistrarHistorico hashes. The
  // second save writes the history row and the new hash. The transaction commits both saves or
  // neither.
  db.RegistrosClassificacaoDiagnostica.Add(r);await db.SaveChangesAsync(ct);RegistrarHistorico(r,"Inclusao",usuario,agora);await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return r;
 }
 /// <summary>
 /// A record of another patient, an already deleted record or a stale version fails before anything
 /// changes. Example: a caller that read version 3 saves it as 4 with history revision 4, so a
 /// second caller still sending 3 gets DbUpdateConcurrencyException.
 /// </summary>
 public async Task AtualizarAsync(long id,int pacienteId,int versao,string tipo,string? referenciaDsm,string? fundamentacao,DateOnly data,string usuario,CancellationToken ct)
 {
  Validar(tipo,referenciaDsm,fundamentacao,data,usuario);await using var tx=await db.Database.BeginTransactionAsync(ct);
  var r=await db.RegistrosClassificacaoDiagnostica.SingleOrDefaultAsync(x=>x.Id==id&&x.PacienteId==pacienteId&&!x.Excluido,ct)??throw new KeyNotFoundException();
  if(r.VersaoConcorrencia!=versao)throw new DbUpdateConcurrencyException();
  r.Tipo=tipo;r.ReferenciaDsmLivre=Limpar(referenciaDsm);r.FundamentacaoClinica=Limpar(fundamentacao);r.DataRegistro=data;r.AtualizadoEmUtc=relogio.GetUtcNow().UtcDateTime;r.AtualizadoPor=usuario;r.VersaoConcorrencia++;RegistrarHistorico(r,"Alteracao",usuario,r.AtualizadoEmUtc);await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);
 }
 /// <summary>
 /// Deletion is soft. The row stays with Excluido set and gets a final Exclusao history entry, and
 /// later lookups filtering on !Excluido report it as not found.
 /// </summary>
 public async Task ExcluirAsync(long id,int pacienteId,int versao,string usuario,CancellationToken ct)
 {
  await using var tx=await db.Database.BeginTransactionAsync(ct);
  var r=await db.RegistrosClassificacaoDiagnostica.SingleOrDefaultAsync(x=>x.Id==id&&x.PacienteId==pacienteId&&!x.Excluido,ct)??throw new KeyNotFoundException();
  if(r.VersaoConcorrencia!=versao)throw new DbUpdateConcurrencyException();
  var agora=relogio.GetUtcNow().UtcDateTime;r.Excluido=true;r.ExcluidoEmUtc=agora;r.AtualizadoEmUtc=agora;r.AtualizadoPor=usuario;r.VersaoConcorrencia++;RegistrarHistorico(r,"Exclusao",usuario,agora);await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);
 }
 /// <summary>
 /// Call this after VersaoConcorrencia is incremented and, for new rows, after the Id exists,
 /// because both feed the hash and Revisao copies the version.
 /// </summary>
 void RegistrarHistorico(RegistroClassificacaoDiagnostica r,string operacao,string usuario,DateTime agora)
 {
  var estado=JsonSerializer.Serialize(new{r.PacienteId,r.CatalogoVersao,r.Codigo,r.TituloOficial,r.IdiomaTitulo,r.UriOficial,r.Tipo,r.ReferenciaDsmLivre,r.FundamentacaoClinica,r.DataRegistro,r.Excluido,r.ExcluidoEmUtc,r.VersaoConcorrencia},Json);
  // The hash joins, with newline separators, the previous hash, Id, version, operation, round-trip
  // timestamp, user and snapshot. The first entry chains from an empty predecessor, and each later
  // entry stores the prior HashAtual as HashAnterior, so a changed entry no longer matches a
  // recomputed chain.
  var anterior=r.HashHistoricoAtual??string.Empty;var hash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n",anterior,r.Id,r.VersaoConcorrencia,operacao,agora.ToString("O"),usuario,estado))));r.HashHistoricoAtual=hash;
  db.HistoricosClassificacaoDiagnostica.Add(new(){Registro=r,Revisao=r.VersaoConcorrencia,Operacao=operacao,EstadoJson=estado,RegistradoEmUtc=agora,RegistradoPor=usuario,HashAnterior=anterior,HashAtual=hash});
 }
 /// <summary>
 /// The type match is case-sensitive. Lengths are measured before trimming, and the date may be at
 /// most tomorrow by the local clock: on 10 May, 11 May passes and 12 May fails.
 /// </summary>
 static void Validar(string tipo,string? dsm,string? fundamentacao,DateOnly data,string usuario){if(tipo!="Hipotese"&&tipo!="Estabelecido")throw new ArgumentException("Tipo inválido.");if(dsm?.Length>500||fundamentacao?.Length>8000)throw new ArgumentException("Conteúdo acima do limite permitido.");if(string.IsNullOrWhiteSpace(usuario)||usuario.Length>200)throw new ArgumentException("Autoria inválida.");if(data>DateOnly.FromDateTime(DateTime.Today.AddDays(1)))throw new ArgumentException("Data inválida.");}
 /// <summary>
 /// Blank or whitespace-only text is stored as null; anything else is trimmed.
 /// </summary>
 static string? Limpar(string? valor)=>string.IsNullOrWhiteSpace(valor)?null:valor.Trim();
}

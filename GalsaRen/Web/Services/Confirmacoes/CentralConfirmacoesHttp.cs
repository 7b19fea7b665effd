/*
 * Client for the central confirmations server. Every call goes through Enviar, which signs in with
 * a session token cached per identity scope and retries failed calls. Referencia records the
 * server's confirmed time zone and its clock. Schedule changes are written to a local SQLite row
 * before the server is told, and that row is settled on later calls, so an interrupted change is
 * finished rather than applied twice. Local access is serialized by a process-wide semaphore and
 * then an exclusive lock file, in that order. ConsultarAsync keeps an encrypted copy of the
 * confirmations, synced page by page with a cursor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalsaRen.Contratos;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
namespace GalsaRen.Web.Services.Confirmacoes;
public sealed class CentralConfirmacoesHttp:IConfirmacoesCentral
{
 /// <summary>
 /// Static, so it is shared by every instance in the process. The lock file from
 /// TravaPersistenteAsync extends the exclusion to other processes.
 /// </summary>
 private static readonly SemaphoreSlim TravaCache=new(1,1);
 private IHttpClientFactory clients; private IIdentidadeConfirmacoesCliente identidade; private OpcoesClienteConfirmacoes op;
 private CacheConfirmacoesCliente db; private IDataProtectionProvider dp; private IMemoryCache cache;
 /// <summary>
 /// The server clock is a UTC value plus the Stopwatch timestamp taken when it arrived, so
 /// AgoraCentral does not follow changes to the local clock.
 /// </summary>
 private string? fusoConfirmado; private DateTimeOffset? referenciaUtc; private long referenciaMonotonica;
 public CentralConfirmacoesHttp(IHttpClientFactory clients,IIdentidadeConfirmacoesCliente identidade,OpcoesClienteConfirmacoes op,CacheConfirmacoesCliente db,IDataProtectionProvider dp,IMemoryCache cache){this.clients=clients;this.identidade=identidade;this.op=op;this.db=db;this.dp=dp;this.cache=cache;}
 public string FusoId=>fusoConfirmado??throw new InvalidOperationException("Confirme explicitamente o fuso da agenda para habilitar WhatsApp.");
 public TimeZoneInfo FusoHorario=>FusoAgenda.Zona(FusoId);
 /// <summary>
 /// For example, if the server reported 12:00:00Z and 1.5 s of Stopwatch time has passed, this
 /// returns 12:00:01.5Z.
 /// </summary>
 public DateTimeOffset AgoraCentral=>referenciaUtc is not null?referenciaUtc.Value+Stopwatch.GetElapsedTime(referenciaMonotonica):throw new InvalidOperationException("Atualize a referencia de horario do servidor central.");
 private EstadoAgendaConfirmacoes Referencia(EstadoAgendaConfirmacoes estado)
 { try{fusoConfirmado=estado.Fuso is null?null:FusoAgenda.Iana(estado.Fuso);} catch(Exception ex) when(ex is ArgumentException or TimeZoneNotFoundException or InvalidTimeZoneException){throw new InvalidOperationException("Fuso confirmado nao suportado neste cliente. Atualize os dados de fuso; nenhum horario foi alterado.");}
  referenciaUtc=estado.AgoraUtc;referenciaMonotonica=Stopwatch.GetTimestamp();return estado;
 }
 public async Task ConfirmarFusoAsync(ConfirmarFusoAgenda p,CancellationToken t=default)=>Referencia(await Enviar<EstadoAgendaConfirmacoes>("api/confirmacoes/agenda/fuso",p,t));
 public async Task RevisarFusoAsync(RevisarFusoPendencias p,CancellationToken t=default)=>await Enviar<JsonElement>("api/confirmacoes/agenda/fuso/revisar",p,t);
 /// <summary>
 /// The scope is the SHA-256 hex of Cpf|Chave|IdDispositivo. It keys the token cache, the pending
 /// operation, the cursor, the cached items and the protector purpose, so a change in any of the
 /// three values gives separate local data.
 /// </summary>
 private async Task<(AutenticarConfirmacoes,string)> Identidade(CancellationToken t){var a=await identidade.ObterAsync(t);return(a,Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(a.Cpf+"|"+a.Chave+"|"+a.IdDispositivo))));}
 public async Task<string> EscopoConsentimentoAsync(CancellationToken t=default)=>(await Identidade(t)).Item2;
 private async Task<T> Enviar<T>(string rota, object? pedido, CancellationToken t)
 {
  var (a,escopo)=await Identidade(t);
  SessaoConfirmacoes? sessao=null;
  // Makes at most three attempts. On the first two, a 401 drops the cached token and tries again,
  // while a 429, a 503, a network error or a timeout waits 250 ms and then 500 ms. On the third
  // attempt, EnsureSuccessStatusCode or the exception itself is passed to the caller. Cancellation
  // by the caller is never retried.
  for(var tentativa=0;tentativa<3;tentativa++)
  {
   try
   {
    // The 20-second timeout surfaces as a TaskCanceledException while the caller's token is not
    // cancelled, and the second catch treats that as retryable.
    using var http=clients.CreateClient("ConfirmacoesCentral");http.BaseAddress=op.Servidor;http.Timeout=TimeSpan.FromSeconds(20);
    if(!cache.TryGetValue("confirmacoes-token-"+escopo,out sessao)||sessao is null)
    {
     // The token is cached for 9 minutes under the scope key, so calls within that window skip the
     // sign-in request.
     using var auth=await http.PostAsJsonAsync("api/confirmacoes/sessao",a,t);auth.EnsureSuccessStatusCode();sessao=await auth.Content.ReadFromJsonAsync<SessaoConfirmacoes>(t)??throw new HttpRequestException("Resposta de autenticacao invalida.");cache.Set("confirmacoes-token-"+escopo,sessao,TimeSpan.FromMinutes(9));
    }
    using var req=new HttpRequestMessage(HttpMethod.Post,rota);req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",sessao.Token);if(pedido is not null)req.Content=JsonContent.Create(pedido);
    using var resposta=await http.SendAsync(req,t);
    if(resposta.StatusCode==HttpStatusCode.Unauthorized){cache.Remove("confirmacoes-token-"+escopo);if(tentativa<2)continue;}
    if((resposta.StatusCode==HttpStatusCode.TooManyRequests||resposta.StatusCode==HttpStatusCode.ServiceUnavailable)&&tentativa<2){await Task.Delay(TimeSpan.FromMilliseconds(250*(tentativa+1)),t);continue;}
    resposta.EnsureSuccessStatusCode();return await resposta.Content.ReadFromJsonAsync<T>(t)??throw new HttpRequestException("Resposta central invalida.");
   }
   catch(HttpRequestException) when(tentativa<2){await Task.Delay(250*(tentativa+1),t);}
   catch(TaskCanceledException) when(!t.IsCancellationRequested&&tentativa<2){await Task.Delay(250*(tentativa+1),t);}
  }
  throw new HttpRequestException("Confirmacoes temporariamente indisponiveis. Tente novamente; solicitacoes existentes nao serao duplicadas.");
 }
 public Task<ResultadoLoteConfirmacoes> SolicitarAsync(PedidoConfirmacoes p,CancellationToken t=default)=>SolicitarOficialAsync(p,false,t);
 public async Task<EstadoAgendaConfirmacoes> EstadoAgendaAsync(CancellationToken t=default){await RecuperarAlteracaoAplicadaAsync(t);return Referencia(await Enviar<EstadoAgendaConfirmacoes>("api/confirmacoes/agenda/estado",null,t));}
 public async Task RecuperarAlteracaoAplicadaAsync(CancellationToken t=default)
 {
  // With no database file there cannot be a pending operation, so the method returns without
  // creating the file.
  if(!File.Exists(op.Banco))return;
  var (_,escopo)=await Identidade(t);
  await TravaCache.WaitAsync(t);
  try
  {
   await using var trava=await TravaPersistenteAsync(t);await PrepararCacheAsync(t);await ReconciliarPendenteAsync(escopo,t);
  }
  finally{TravaCache.Release();}
 }
 /// <summary>
 /// Uses FileShare.None and retries every 100 ms until no other handle is open. The caller holds
 /// the lock until it disposes the returned stream.
 /// </summary>
 private async Task<FileStream> TravaPersistenteAsync(CancellationToken t)
 {
  Directory.CreateDirectory(Path.GetDirectoryName(op.Banco)!);
  while(true)
  {
   t.ThrowIfCancellationRequested();
   try{return new FileStream(op.Banco+".agenda.lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
   catch(IOException){await Task.Delay(100,t);}
  }
 }
 private async Task ReconciliarPendenteAsync(string escopo,CancellationToken t)
 {
  // Clearing the tracker makes FindAsync read the row from the database instead of a stale tracked
  // entity.
  db.ChangeTracker.Clear();var pendente=await db.OperacoesAgenda.FindAsync(new object[]{escopo},t);if(pendente is null)return;
  var estado=await Enviar<EstadoAgendaConfirmacoes>("api/confirmacoes/agenda/estado",null,t);
  // If the server is still blocked or holds a different operation, prepare and conclude are sent
  // again with the same Guid. In every case the row is removed only after these calls succeed, and
  // any exception leaves it for the next attempt.
  if(estado.Bloqueada||estado.Operacao!=pendente.Operacao)
  {
   var ids=JsonSerializer.Deserialize<int[]>(pendente.Agendamentos)??throw new InvalidOperationException("Pendencia de agenda invalida.");
  await Enviar<ResultadoInvalidacaoAgenda>("api/confirmacoes/agenda/preparar",new PrepararAlteracaoAgenda(pendente.Operacao,ids),t);
  await Enviar<EstadoAgendaConfirmacoes>("api/confirmacoes/agenda/concluir",new ConcluirAlteracaoAgenda(pendente.Operacao),t);}
  db.OperacoesAgenda.Remove(pendente);await db.SaveChangesAsync(t);
 }
 public async Task<ResultadoLoteConfirmacoes> SolicitarOficialAsync(PedidoConfirmacoes p,bool consentimento,CancellationToken t=default,long? revisao=null)
 {var estado=revisao is null?await EstadoAgendaAsync(t):new EstadoAgendaConfirmacoes(revisao.Value,false,null,null,null);if(estado.Bloqueada)throw new InvalidOperationException("Agenda em alteracao. Tente novamente apos concluir.");return await Enviar<ResultadoLoteConfirmacoes>("api/confirmacoes/solicitar",new PedidoConfirmacoesOficiais(p.Ocorrencias,consentimento,estado.Revisao,FusoId),t);}
 private async Task PrepararCacheAsync(CancellationToken t)
 {
  Directory.CreateDirectory(Path.GetDirectoryName(op.Banco)!);
  // Adding IF NOT EXISTS lets the create script run on every call. It adds missing tables and
  // indexes and leaves existing ones as they are.
  var script=db.Database.GenerateCreateScript().Replace("CREATE TABLE ","CREATE TABLE IF NOT EXISTS ").Replace("CREATE UNIQUE INDEX ","CREATE UNIQUE INDEX IF NOT EXISTS ").Replace("CREATE INDEX ","CREATE INDEX IF NOT EXISTS ");
  await db.Database.ExecuteSqlRawAsync(script,t);
 }
 public async Task<string> AlterarAgendaAsync(int[] ids,Func<Task> salvar,CancellationToken t=default)
 {
  var (_,escopo)=await Identidade(t);
  await TravaCache.WaitAsync(t);
  try
  {
   await using var trava=await TravaPersistenteAsync(t);
   await PrepararCacheAsync(t);
   // For example, ids [5,3,5] become [3,5], and that set is both stored and sent to prepare.
   var normalizados=ids.Distinct().Order().ToArray();
   var idsSerializados=JsonSerializer.Serialize(normalizados);
   // The pending row is keyed by scope, so any earlier operation has to be settled before a new
   // one is added.
   await ReconciliarPendenteAsync(escopo,t);
   var pendente=new OperacaoAgendaCliente{Escopo=escopo,Operacao=Guid.NewGuid(),Agendamentos=idsSerializados};
   // The row is committed before prepare is sent. If anything fails from here on, the row survives
   // and later calls reconcile it.
   db.OperacoesAgenda.Add(pendente);await db.SaveChangesAsync(t);
   var invalidacao=await Enviar<ResultadoInvalidacaoAgenda>("api/confirmacoes/agenda/preparar",new PrepararAlteracaoAgenda(pendente.Operacao,normalizados),t);
   // If salvar throws, the exception propagates and the row stays pending with Aplicada false.
   await salvar();pendente.Aplicada=true;
   try{
    // CancellationToken.None makes sure that, once salvar has run, cancellation cannot stop the
    // Aplicada flag being saved or the row being removed.
    await db.SaveChangesAsync(CancellationToken.None);
    await Enviar<EstadoAgendaConfirmacoes>("api/confirmacoes/agenda/concluir",new ConcluirAlteracaoAgenda(pendente.Operacao),t);db.OperacoesAgenda.Remove(pendente);
    await db.SaveChangesAsync(CancellationToken.None);
   }
   catch(Exception ex)when(ex is HttpRequestException or OperationCanceledException or DbUpdateException or SqliteException)
   { return "Alteracao gravada. Confirmacoes permanecem bloqueadas ate retomar a comunicacao e concluir a operacao pendente.";}
   // Returns null when no message is irreversible. Otherwise it returns a warning for the caller
   // to show.
   return invalidacao.Irreversiveis>0?"Alteracao gravada. Ha mensagens ja iniciadas, enviadas ou incertas; elas nao podem ser recolhidas nem serao reenviadas automaticamente.":null!;
  }
  finally{TravaCache.Release();}
 }
 public async Task PublicarResumoAsync(SnapshotResumoOficial p,CancellationToken t=default)=>await Enviar<JsonElement>("api/confirmacoes/resumo/snapshot",p,t);
 public Task<FranquiaConfirmacoesDto> FranquiaAsync(CancellationToken t=default)=>Enviar<FranquiaConfirmacoesDto>("api/confirmacoes/franquia",null,t);
 /// <summary>
 /// A negative cursor is rejected before any request is made.
 /// </summary>
 public Task<PaginaConfirmacoesDto> SincronizarAsync(long cursor,CancellationToken t=default)=>cursor<0?throw new ArgumentException("Cursor invalido."):Enviar<PaginaConfirmacoesDto>("api/confirmacoes/sincronizar",new CursorConfirmacoes(cursor),t);
 public async Task<IReadOnlyList<ConfirmacaoSessaoDto>> ConsultarAsync(CancellationToken t=default)
 {
  await RecuperarAlteracaoAplicadaAsync(t);
  var (_,escopo)=await Identidade(t);
  // The purpose includes the scope, so items protected under one identity cannot be unprotected
  // under another.
  var protector=dp.CreateProtector("GalsaRen.Confirmacoes.Cache",escopo);
  await TravaCache.WaitAsync(t);
  try
  {
   await using var trava=await TravaPersistenteAsync(t);
   await PrepararCacheAsync(t);
   var cursor=await db.Cursores.FindAsync(new object[]{escopo},t);
   if(cursor is null){cursor=new(){Escopo=escopo};db.Cursores.Add(cursor);}
   // Syncs at most 20 pages. A page with fewer than 100 changes is taken as the last one.
   for(var pagina=0;pagina<20;pagina++)
   {
    var dados=await SincronizarAsync(cursor.Cursor,t);
    // Sequences must lie in the range from the old cursor, exclusive, to the new cursor,
    // inclusive. For example, with cursor 40 and a page cursor of 140, sequences 41 to 140 pass,
    // while 40 or 141 rejects the whole page.
    if(dados.Cursor<cursor.Cursor || dados.Alteracoes.Any(x=>x.Sequencia<=cursor.Cursor||x.Sequencia>dados.Cursor))throw new HttpRequestException("Cursor central invalido.");
    await using var tx=await db.Database.BeginTransactionAsync(t);
    foreach(var a in dados.Alteracoes.OrderBy(x=>x.Sequencia))
   {
    var item=await db.Itens.FindAsync(new object[]{escopo,a.Confirmacao.Id},t);
    if(item is null){item=new(){Escopo=escopo,Id=a.Confirmacao.Id};db.Itens.Add(item);}item.ConteudoProtegido=protector.Protect(JsonSerializer.Serialize(a.Confirmacao));
   }
   // The cursor advance and the item writes commit in one transaction, so a failure leaves neither
   // applied and the page is fetched again next time.
   cursor.Cursor=dados.Cursor;
   await db.SaveChangesAsync(t);
   await tx.CommitAsync(t);
   if(dados.Alteracoes.Count<100)break;
   }
   // Decrypts every item of the scope and sorts them by DataHora. Unprotect throws if an item was
   // protected under other keys.
   return(await db.Itens.AsNoTracking().Where(x=>x.Escopo==escopo).ToListAsync(t)).Select(x=>JsonSerializer.Deserialize<ConfirmacaoSessaoDto>(protector.Unprotect(x.ConteudoProtegido))!).OrderBy(x=>x.DataHora).ToArray();
  }
  finally{TravaCache.Release();}
 }
}

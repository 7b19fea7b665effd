/*
 * Simulates a paid confirmation-message service for each licence and installation. Payments create
 * quota cycles, and requests reserve units from the latest cycle. A simulated transport sends
 * requests and records receipts, and patient replies move sent requests to confirmed or cancelled.
 * Every writing method holds the process-wide Trava semaphore and runs in one database
 * transaction, so quota checks and writes never interleave within this process. Each change to a
 * request appends an EventoConfirmacao with a JSON snapshot, which SincronizarAsync pages through
 * by ascending Id. Nightly summaries reuse the same quota and receipt handling, counting schedule
 * snapshots against request states.
 */
using GalsaRen.Contratos;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
namespace GalsaRen.Web.Services.Confirmacoes;
public sealed class CentralConfirmacoesSimulada:IConfirmacoesCentral{
/// <summary>
/// Static, so it serializes every instance in the process whatever scope it serves; each writing
/// method holds it for its whole transaction.
/// </summary>
private static readonly SemaphoreSlim Trava=new(1,1);
private ConfirmacoesDbContext db;private EscopoConfirmacoes escopo;private TimeProvider relogio;private readonly IDataProtector protetorTelefone;
/// <summary>
/// The protector's purposes include licence and installation, so a phone protected under one scope
/// can be unprotected only with the same scope values.
/// </summary>
public CentralConfirmacoesSimulada(ConfirmacoesDbContext db,EscopoConfirmacoes escopo,IDataProtectionProvider protecao,TimeProvider relogio){this.db=db;this.escopo=escopo;this.relogio=relogio;protetorTelefone=protecao.CreateProtector("GalsaRen.Confirmacoes.Simulacao.Telefone",escopo.Licenca,escopo.Instalacao);}
private IQueryable<SolicitacaoConfirmacao>Minhas=>db.Solicitacoes.Where(x=>x.Licenca==escopo.Licenca&&x.Instalacao==escopo.Instalacao);
/// <summary>
/// The current cycle is the one with the latest ConfirmadoUtc, with Id breaking ties. It is not
/// filtered by validity, so an expired cycle stays current until a newer payment arrives.
/// </summary>
private Task<CicloConfirmacoes?>Ciclo(CancellationToken t)=>db.Ciclos.Where(x=>x.Licenca==escopo.Licenca).OrderByDescending(x=>x.ConfirmadoUtc).ThenByDescending(x=>x.Id).FirstOrDefaultAsync(t);
private static ConfirmacaoSessaoDto Dto(SolicitacaoConfirmacao x)=>new(x.Id,x.AgendamentoId,x.PacienteId,x.DataHora,x.Estado,x.MensagemId,x.Falha);
/// <summary>
/// origem is stored as OrigemId, which ReceberRespostaSimuladaAsync checks to drop repeated
/// replies.
/// </summary>
private void Evento(SolicitacaoConfirmacao x,string? origem=null){db.Eventos.Add(new EventoConfirmacao{Licenca=escopo.Licenca,Instalacao=escopo.Instalacao,OrigemId=origem,Conteudo=JsonSerializer.Serialize(Dto(x))});}

public async Task AplicarPagamentoConfirmadoSimuladoAsync(string pagamento,PlanoConfirmacoes plano,int valor,DateTime confirmadoUtc,DateTime validoAteUtc,CancellationToken t=default){
 // The price must match the plan: 4990 cents for Profissional and 3990 for any other defined plan. Both
 // instants must be UTC, confirmation cannot be in the future, and validity must end strictly
 // after confirmation.
 if(!Enum.IsDefined(plano)||string.IsNullOrWhiteSpace(pagamento)||confirmadoUtc.Kind!=DateTimeKind.Utc||validoAteUtc.Kind!=DateTimeKind.Utc||confirmadoUtc>relogio.GetUtcNow().UtcDateTime||validoAteUtc<=confirmadoUtc||valor!=(plano==PlanoConfirmacoes.Profissional?4990:3990))throw new InvalidOperationException("Pagamento simulado invalido.");
 await Trava.WaitAsync(t);
 // The lookup by PagamentoId spans all licences, which makes replays idempotent: identical data
 // returns without writing, while any differing field throws.
 try{await using var tx=await db.Database.BeginTransactionAsync(t);var atual=await db.Ciclos.SingleOrDefaultAsync(x=>x.PagamentoId==pagamento,t);if(atual!=null){if(atual.Licenca!=escopo.Licenca||atual.Plano!=plano||atual.ValorCentavos!=valor||atual.ConfirmadoUtc!=confirmadoUtc||atual.ValidoAteUtc!=validoAteUtc)throw new InvalidOperationException("Pagamento ja registrado com outros dados.");return;}else{
   var anterior=await Ciclo(t);
   db.Ciclos.Add(new CicloConfirmacoes{Licenca=escopo.Licenca,PagamentoId=pagamento,Plano=plano,ValorCentavos=valor,ConfirmadoUtc=confirmadoUtc,ValidoAteUtc=validoAteUtc});
   // Only a payment at least as recent as the current cycle displaces it. Pending requests of the
   // whole licence, across every installation, that have no Falha note are failed and their unit
   // released. Requests carrying the uncertain-result note keep their reservation.
   if(anterior==null||confirmadoUtc>=anterior.ConfirmadoUtc){
    foreach(var x in await db.Solicitacoes.Where(x=>x.Licenca==escopo.Licenca&&x.Estado==EstadoConfirmacao.AguardandoEnvio&&x.Falha==null).ToListAsync(t)){
     x.Estado=EstadoConfirmacao.Falha;x.Unidade=EstadoUnidade.Liberada;x.Falha="Ciclo substituido antes do envio.";db.Eventos.Add(new EventoConfirmacao{Licenca=x.Licenca,Instalacao=x.Instalacao,Conteudo=JsonSerializer.Serialize(Dto(x))});
    }
   }
  }
  await db.SaveChangesAsync(t);await tx.CommitAsync(t);}finally{Trava.Release();}
}
/// <summary>
/// Only an unexpired Profissional cycle grants 220 units; any other plan, or an expired cycle, gives 0.
/// Units are counted across both requests and reports of that cycle. For example, a 220 limit with
/// 200 consumed and 15 reserved leaves 5 available, and the result never goes below 0.
/// </summary>
public async Task<FranquiaConfirmacoesDto>FranquiaAsync(CancellationToken t=default){var ciclo=await Ciclo(t);var limite=ciclo?.Plano==PlanoConfirmacoes.Profissional&&ciclo.ValidoAteUtc>relogio.GetUtcNow().UtcDateTime?220:0;var usadas=ciclo==null?0:await db.Solicitacoes.CountAsync(x=>x.CicloId==ciclo.Id&&x.Unidade==EstadoUnidade.Consumida,t)+await db.Relatorios.CountAsync(x=>x.CicloId==ciclo.Id&&x.Unidade==EstadoUnidade.Consumida,t);var reservadas=ciclo==null?0:await db.Solicitacoes.CountAsync(x=>x.CicloId==ciclo.Id&&x.Unidade==EstadoUnidade.Reservada,t)+await db.Relatorios.CountAsync(x=>x.CicloId==ciclo.Id&&x.Unidade==EstadoUnidade.Reservada,t);return new(ciclo?.Plano??PlanoConfirmacoes.Nenhum,ciclo?.PagamentoId,limite,usadas,Math.Max(0,limite-usadas-reservadas),reservadas);}
/// <summary>
/// Each occurrence must be on the hour, with positive ids and an 8 to 15 digit phone not starting
/// with 0, and a call may carry at most 1000.
/// </summary>
public async Task<ResultadoLoteConfirmacoes>SolicitarAsync(PedidoConfirmacoes pedido,CancellationToken t=default){if(pedido.Ocorrencias.Count>1000||pedido.Ocorrencias.Any(x=>x.AgendamentoId<=0||x.PacienteId<=0||x.DataHora.Minute!=0||!Regex.IsMatch(x.Telefone,"^[1-9][0-9]{7,14}$")))throw new InvalidOperationException("Ocorrencias invalidas.");await Trava.WaitAsync(t);try{await using var tx=await db.Database.BeginTransactionAsync(t);var c=await Ciclo(t);var franquia=await FranquiaAsync(t);int novas=0,duplicadas=0,sem=0;
 // Keys already stored for this installation seed the set, so both earlier requests and repeats
 // inside this batch count as duplicates.
 var vistas=(await Minhas.ToListAsync(t)).Select(x=>(x.AgendamentoId,x.PacienteId,x.DataHora)).ToHashSet();
 // Sorting by time, then appointment, means the earliest sessions are served when quota runs
 // short: with 2 units available and 3 new occurrences, the latest one is counted in sem. A key
 // skipped for quota still enters the set, so a later repeat of it counts as a duplicate.
 foreach(var m in pedido.Ocorrencias.OrderBy(x=>x.DataHora).ThenBy(x=>x.AgendamentoId)){
  if(!vistas.Add((m.AgendamentoId,m.PacienteId,m.DataHora)))duplicadas++;
  else if(c==null||novas>=franquia.Disponiveis)sem++;
  else{var n=new SolicitacaoConfirmacao{Id=Guid.NewGuid(),Licenca=escopo.Licenca,Instalacao=escopo.Instalacao,CicloId=c.Id,AgendamentoId=m.AgendamentoId,PacienteId=m.PacienteId,DataHora=m.DataHora,TelefoneProtegido=protetorTelefone.Protect(m.Telefone),Estado=EstadoConfirmacao.AguardandoEnvio};db.Solicitacoes.Add(n);Evento(n);novas++;}
 }
 await db.SaveChangesAsync(t);await tx.CommitAsync(t);return new(novas,duplicadas,sem);}finally{Trava.Release();}
}
public async Task RegistrarAgendaSimuladaAsync(DateOnly data,IReadOnlyList<OcorrenciaResumo>ocorrencias,CancellationToken t=default){
 // Every occurrence must fall on the given date and carry positive ids.
 if(ocorrencias.Count>1000||ocorrencias.Any(x=>DateOnly.FromDateTime(x.DataHora)!=data||x.AgendamentoId<=0||x.PacienteId<=0))throw new InvalidOperationException("Resumo de agenda invalido.");
 await Trava.WaitAsync(t);try{await using var tx=await db.Database.BeginTransactionAsync(t);
  var snapshot=await db.Agendas.SingleOrDefaultAsync(x=>x.Licenca==escopo.Licenca&&x.Instalacao==escopo.Instalacao&&x.DataReferencia==data,t);
  if(snapshot==null){snapshot=new AgendaConfirmacoesSnapshot{Licenca=escopo.Licenca,Instalacao=escopo.Instalacao,DataReferencia=data};db.Agendas.Add(snapshot);}
  // The snapshot for this installation and date is replaced wholesale, with repeats removed by
  // OcorrenciaResumo's default equality.
  snapshot.Ocorrencias=JsonSerializer.Serialize(ocorrencias.Distinct().ToArray());
  await db.SaveChangesAsync(t);await tx.CommitAsync(t);
 }finally{Trava.Release();}
}
public async Task ProcessarRelatorios23h59Async(ResultadoTransporteSimulado transporte=ResultadoTransporteSimulado.Confirmado,CancellationToken t=default){
 // The local clock in the scope's time zone decides which snapshot dates are due.
 var local=TimeZoneInfo.ConvertTime(relogio.GetUtcNow(),TimeZoneInfo.FindSystemTimeZoneById(escopo.FusoHorario));
 // Without a valid professional phone, nothing is done and no error is raised.
 if(!Regex.IsMatch(escopo.TelefoneProfissional,"^[1-9][0-9]{7,14}$"))return;
 await Trava.WaitAsync(t);
 try
 {await using var tx=await db.Database.BeginTransactionAsync(t);
  // Keeps today's date, and tomorrow's only from 23:59 local today: at 23:58 only today's snapshot
  // qualifies, and at 23:59 tomorrow's joins it. Dates come from every installation of the
  // licence, while only one report exists per licence and date.
  var datas=(await db.Agendas.Where(x=>x.Licenca==escopo.Licenca).Select(x=>x.DataReferencia).Distinct().ToListAsync(t)).Where(d=>d>=DateOnly.FromDateTime(local.Date)&&d<=DateOnly.FromDateTime(local.Date.AddDays(1))&&local.DateTime>=d.ToDateTime(TimeOnly.MinValue).AddDays(-1).AddHours(23).AddMinutes(59)).ToList();
  foreach(var data in datas){
   var existente=await db.Relatorios.SingleOrDefaultAsync(x=>x.Licenca==escopo.Licenca&&x.DataReferencia==data,t);
   // Cycle and quota are read again for each date, so later dates see what earlier iterations have
   // saved.
   var c=await Ciclo(t);var franquia=await FranquiaAsync(t);
   if(existente?.Unidade==EstadoUnidade.Consumida)continue;
   // A new or previously rejected report needs a cycle with a free unit, and then reserves one
   // against the current cycle.
   if(existente==null||existente.Unidade==EstadoUnidade.Liberada){
    if(c==null||franquia.Disponiveis==0)continue;
    if(existente==null){
     existente=new RelatorioConfirmacoes{Id=Guid.NewGuid(),Licenca=escopo.Licenca,Instalacao=escopo.Instalacao,DataReferencia=data};
     db.Relatorios.Add(existente);
    }
    existente.CicloId=c.Id;existente.Unidade=EstadoUnidade.Reservada;existente.Estado=EstadoConfirmacao.AguardandoEnvio;existente.TelefoneProtegido=protetorTelefone.Protect(escopo.TelefoneProfissional);
   }
   // A reservation whose cycle is no longer current, or has expired, waits unless a receipt shows
   // it was already sent. In that case the send is reconciled below.
   if((c?.Id!=existente.CicloId||c.ValidoAteUtc<=relogio.GetUtcNow().UtcDateTime)&&await db.Recibos.FindAsync(new object?[]{existente.Id},t)==null)continue;
   var agendas=await db.Agendas.Where(x=>x.Licenca==escopo.Licenca&&x.DataReferencia==data).ToListAsync(t);
   // Loads requests of the whole licence for that day; they are matched below by installation,
   // appointment, patient and time.
   var m=await db.Solicitacoes.AsNoTracking().Where(y=>y.Licenca==escopo.Licenca&&y.DataHora>=data.ToDateTime(TimeOnly.MinValue)&&y.DataHora<data.AddDays(1).ToDateTime(TimeOnly.MinValue)).ToListAsync(t);
   var conf=0;var canc=0;var pend=0;
   foreach(var snapshot in agendas){
    foreach(var o in JsonSerializer.Deserialize<OcorrenciaResumo[]>(snapshot.Ocorrencias)!){
     var estado=m.FirstOrDefault(x=>x.Instalacao==snapshot.Instalacao&&x.AgendamentoId==o.AgendamentoId&&x.PacienteId==o.PacienteId&&x.DataHora==o.DataHora)?.Estado;
     // Anything not confirmed or cancelled counts as pending, including occurrences that have no
     // request.
     if(estado==EstadoConfirmacao.Confirmada)conf++;else if(estado==EstadoConfirmacao.Recusada)canc++;else pend++;
    }
   }
   // Once a receipt exists, the stored summary is kept, so a reconciled send still reports what
   // was actually sent.
   if(await db.Recibos.FindAsync(new object?[]{existente.Id},t)==null){
    existente.Conteudo=JsonSerializer.Serialize(new ResumoConfirmacoes(conf,canc,pend));
   }
   var resultado=await TransporteSimuladoAsync(existente.Id,transporte,t);
   // An uncertain result leaves the report reserved and pending, so the next run retries or
   // reconciles it.
   if(resultado.Confirmada){existente.Unidade=EstadoUnidade.Consumida;existente.Estado=EstadoConfirmacao.Enviada;existente.MensagemId=resultado.MensagemId;}
   else if(resultado.RejeitadaSemEnvio){existente.Unidade=EstadoUnidade.Liberada;existente.Estado=EstadoConfirmacao.Falha;}
  }
  await db.SaveChangesAsync(t);await tx.CommitAsync(t);
 }finally{Trava.Release();}
}
/// <summary>
/// Receipts are keyed by the request or report id, which makes sending idempotent: an existing
/// receipt always reads as confirmed with its stored message id.
/// </summary>
private async Task<(bool Confirmada,bool RejeitadaSemEnvio,string? MensagemId)>TransporteSimuladoAsync(Guid id,ResultadoTransporteSimulado resultado,CancellationToken t)
{
 var recibo=await db.Recibos.FindAsync(new object?[]{id},t);
 if(recibo!=null)return(true,false,recibo.MensagemId);
 if(resultado==ResultadoTransporteSimulado.Falha)return(false,true,null);
 if(resultado==ResultadoTransporteSimulado.IncertoSemEnvio)return(false,false,null);
 // IncertoAposEnvio still writes a receipt but reports uncertainty, so the next call for the same
 // id comes back confirmed.
 var mensagem="SIMULADA-"+id.ToString("N");
 db.Recibos.Add(new ReciboTransporteSimulado{Id=id,MensagemId=mensagem});
 // Saving here flushes every pending change in the context, inside the caller's transaction.
 await db.SaveChangesAsync(t);
 return resultado==ResultadoTransporteSimulado.IncertoAposEnvio?(false,false,null):(true,false,mensagem);
}
/// <summary>
/// false sends normally; true simulates a rejection without sending.
/// </summary>
public async Task EnviarPendentesSimuladosAsync(bool falhar=false,CancellationToken t=default)=>await EnviarComTransporteSimuladoAsync(falhar?ResultadoTransporteSimulado.Falha:ResultadoTransporteSimulado.Confirmado,t);
public async Task EnviarComTransporteSimuladoAsync(ResultadoTransporteSimulado resultado,CancellationToken t=default){await Trava.WaitAsync(t);try{await using var tx=await db.Database.BeginTransactionAsync(t);
 var ciclo=await Ciclo(t);var pendentes=await Minhas.Where(x=>x.Estado==EstadoConfirmacao.AguardandoEnvio).ToListAsync(t);
 foreach(var x in pendentes){
  var r=await db.Recibos.FindAsync(new object?[]{x.Id},t);
  // A request that already holds the uncertain note keeps its reservation even after its cycle
  // lapses, waiting for a receipt to reconcile it.
  if(r==null&&x.Falha!=null&&(ciclo==null||ciclo.Id!=x.CicloId||ciclo.ValidoAteUtc<=relogio.GetUtcNow().UtcDateTime))continue;
  // Without a receipt, a request from a non-current or expired cycle fails and frees its unit.
  // With a receipt, it is marked sent regardless of cycle.
  if(r==null&&(ciclo==null||ciclo.Id!=x.CicloId||ciclo.ValidoAteUtc<=relogio.GetUtcNow().UtcDateTime))
  {x.Estado=EstadoConfirmacao.Falha;x.Unidade=EstadoUnidade.Liberada;x.Falha="Ciclo expirado ou substituido.";Evento(x);continue;}
  // An uncertain result keeps AguardandoEnvio and the reservation but sets the Falha note, which
  // excludes the request from cycle replacement in AplicarPagamentoConfirmadoSimuladoAsync.
  var resultadoEnvio=await TransporteSimuladoAsync(x.Id,resultado,t);
  if(resultadoEnvio.Confirmada){x.Estado=EstadoConfirmacao.Enviada;x.Unidade=EstadoUnidade.Consumida;x.MensagemId=resultadoEnvio.MensagemId;x.Falha=null;}
  else if(resultadoEnvio.RejeitadaSemEnvio){x.Estado=EstadoConfirmacao.Falha;x.Unidade=EstadoUnidade.Liberada;x.Falha="Falha simulada: nao enviado.";}
  else x.Falha="Resultado incerto; reserva mantida para reconciliacao.";
  Evento(x);
 }
 await db.SaveChangesAsync(t);await tx.CommitAsync(t);}finally{Trava.Release();}
}
/// <summary>
/// Simulated twin of the central's agenda prepare: requests of these appointments not yet sent are
/// failed with AGENDA_ALTERADA_ANTES_ENVIO and their unit released, so a changed slot is never
/// confirmed with old data. Sent requests keep their state.
/// </summary>
public async Task InvalidarAgendaAsync(int[] ids,CancellationToken t=default){if(ids.Length==0)return;await Trava.WaitAsync(t);try{await using var tx=await db.Database.BeginTransactionAsync(t);
 foreach(var x in await Minhas.Where(x=>ids.Contains(x.AgendamentoId)&&x.Estado==EstadoConfirmacao.AguardandoEnvio).ToListAsync(t))
 {x.Estado=EstadoConfirmacao.Falha;x.Unidade=EstadoUnidade.Liberada;x.Falha="AGENDA_ALTERADA_ANTES_ENVIO";Evento(x);}
 await db.SaveChangesAsync(t);await tx.CommitAsync(t);}finally{Trava.Release();}
}
public async Task<bool>RetentarSimuladoAsync(Guid id,CancellationToken t=default)
{
 await Trava.WaitAsync(t);
 try{
  await using var tx=await db.Database.BeginTransactionAsync(t);
  var x=await Minhas.SingleOrDefaultAsync(x=>x.Id==id,t);
  var ciclo=await Ciclo(t);
  // Only a failed request of this installation, with its unit released and belonging to the
  // current cycle, can be retried; failures marked AGENDA_ALTERADA_ANTES_ENVIO never can.
  // Returning early leaves the transaction uncommitted, with nothing changed.
  if(x==null||x.Falha=="AGENDA_ALTERADA_ANTES_ENVIO"||x.Estado!=EstadoConfirmacao.Falha||x.Unidade!=EstadoUnidade.Liberada||ciclo?.Id!=x.CicloId)return false;
  var franquia=await FranquiaAsync(t);
  if(franquia.Disponiveis==0)return false;
  // Retrying re-reserves a unit and returns the request to AguardandoEnvio for the next
  // EnviarComTransporteSimuladoAsync.
  x.Estado=EstadoConfirmacao.AguardandoEnvio;x.Unidade=EstadoUnidade.Reservada;x.Falha=null;
  Evento(x);await db.SaveChangesAsync(t);await tx.CommitAsync(t);
  return true;
 }finally{Trava.Release();}
}
public async Task<bool>ReceberRespostaSimuladaAsync(Guid id,string mensagemId,string evento,EstadoConfirmacao estado,CancellationToken t=default)
{
 // Only Confirmada or Recusada are accepted, with a non-blank event id of at most 128 characters.
 if(estado is not(EstadoConfirmacao.Confirmada or EstadoConfirmacao.Recusada)||string.IsNullOrWhiteSpace(evento)||evento.Length>128)return false;
 await Trava.WaitAsync(t);
 try{
  await using var tx=await db.Database.BeginTransactionAsync(t);
  // Event ids are checked across all stored events, so a repeated delivery is rejected.
  if(await db.Eventos.AnyAsync(x=>x.OrigemId==evento,t))return false;
  var x=await Minhas.SingleOrDefaultAsync(x=>x.Id==id,t);
  // The reply must carry the message id from the send. Once applied, the request leaves Enviada,
  // so any later reply is rejected too.
  if(x==null||x.Estado!=EstadoConfirmacao.Enviada||x.MensagemId!=mensagemId)return false;
  x.Estado=estado;Evento(x,evento);await db.SaveChangesAsync(t);await tx.CommitAsync(t);return true;
 }finally{Trava.Release();}
}
/// <summary>
/// Lists this installation's requests, ordered by session time.
/// </summary>
public async Task<IReadOnlyList<ConfirmacaoSessaoDto>>ConsultarAsync(CancellationToken t=default)=>await Minhas.AsNoTracking().OrderBy(x=>x.DataHora).ToListAsync(t)is{}lista?lista.Select(Dto).ToList():[];
public async Task<PaginaConfirmacoesDto>SincronizarAsync(long cursor,CancellationToken t=default){
 if(cursor<0)throw new InvalidOperationException("Cursor invalido.");
 // Returns a page of at most 100 events with Id greater than the cursor, in ascending order.
 var eventos=await db.Eventos.AsNoTracking().Where(x=>x.Licenca==escopo.Licenca&&x.Instalacao==escopo.Instalacao&&x.Id>cursor).OrderBy(x=>x.Id).Take(100).ToListAsync(t);
 // The returned cursor is the last Id, or the same cursor when the page is empty; a client passes
 // it back until a page comes back empty. Each entry is the request snapshot taken when its event
 // was written.
 return new(eventos.Count==0?cursor:eventos[^1].Id,eventos.Select(x=>new AlteracaoConfirmacaoDto(x.Id,JsonSerializer.Deserialize<ConfirmacaoSessaoDto>(x.Conteudo)!)).ToList());
}
/// <summary>
/// The zone is looked up again on every access.
/// </summary>
public TimeZoneInfo FusoHorario=>TimeZoneInfo.FindSystemTimeZoneById(escopo.FusoHorario);
public DateTime HojeLocal=>TimeZoneInfo.ConvertTime(relogio.GetUtcNow(),FusoHorario).Date;
}

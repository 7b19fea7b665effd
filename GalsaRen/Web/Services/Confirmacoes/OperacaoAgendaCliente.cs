/*
 * Holds one Agenda operation's local state: its identifier, scope text, scheduled items as a
 * serialized list that defaults to an empty array, and whether it was applied.
 */
using GalsaRen.Contratos;
using GalsaRen.Web.Data;

using Contrato = GalsaRen.Contratos;
using Microsoft.EntityFrameworkCore;

namespace GalsaRen.Web.Services.Confirmacoes;

/// <summary>Registro local transacional da Agenda; o envio central acontece depois, fora da transação SQL.</summary>
public sealed class OperacaoAgendaCliente
{
    public Guid Operacao { get; set; }
    public string Escopo { get; set; } = "";
    public string Agendamentos { get; set; } = "[]";
    public bool Aplicada { get; set; }
}

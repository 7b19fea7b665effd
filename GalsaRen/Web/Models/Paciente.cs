/*
 * Patient entity: identification, contacts, clinical intake answers and the session price. Every
 * optional field is nullable so a blank form still binds; only the name is required.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace GalsaRen.Web.Models
{
    public class Paciente
    {
        public int Id { get; set; }

        [Required(ErrorMessage = "Informe o nome do paciente.")]
        [StringLength(200)]
        public string Nome { get; set; } = string.Empty;

        public string? Sexo { get; set; }
        public DateOnly? Nascimento { get; set; }
        public string? Celular { get; set; }
        public string? EmergenciaNomeRelacao { get; set; }
        public string? EmergenciaTelefone { get; set; }
        public string? EstadoCivil { get; set; }
        public int? Filhos { get; set; }
        public string? Escolaridade { get; set; }
        public string? LocalTrabalho { get; set; }
        public string? Funcao { get; set; }
        public string? TempoNesteTrabalho { get; set; }
        public string? DemandaQueixa { get; set; }
        public string? MedicacaoDiagnostico { get; set; }
        public string? TratamentoTerapeuticoAnterior { get; set; }
        public string? TempoDesdeTratamentoPsicologico { get; set; }
        public string? PretensaoComATerapia { get; set; }
        public decimal ValorSessao { get; set; }
        public bool Ativo { get; set; } = true;
    }
}

/*
 * Parses date text against fixed exact patterns in the invariant culture and requires a time
 * unless the caller allows date-only input. DateTime's default value is always rejected. The
 * exceptions carry the user-facing messages shared with the form.
 */
using System.Globalization;

namespace GalsaRen.Web.Services;

/// <summary>
/// Contrato único para datas informadas por formulário e revisão interna. Datas aceitas no Brasil
/// e a forma ISO locale-independente são equivalentes; hora é obrigatória, formatos parciais e data
/// inexistente falham antes da persistência. O valor aceito é mantido na escala usada pelo EF.
/// </summary>
public static class DatasClinicas
{
    public const string Mensagem = "Informe uma data completa válida (dia/mês/ano ou ano-mês-dia) e a hora. Horário isolado, datas inexistentes e valores padrão não são aceitos.";
    private static readonly string[] ComHora = ["yyyy-MM-ddTHH:mm","yyyy-MM-ddTHH:mm:ss","yyyy-MM-ddTHH:mm:ss.FFFFFFF","yyyy-MM-dd HH:mm","yyyy-MM-dd HH:mm:ss","yyyy-MM-dd HH:mm:ss.FFFFFFF","d/M/yyyy H:mm","d/M/yyyy H:mm:ss","d/M/yyyy H:mm:ss.FFFFFFF"];
    private static readonly string[] SomenteData = ["yyyy-MM-dd","d/M/yyyy"];

    public static bool Valida(DateTime data) => data != default;
    public static bool Tentar(string? texto, out DateTime data, bool permitirSomenteData=false)
    {
        data = default;if (string.IsNullOrWhiteSpace(texto)) return false;
        // Slash forms read day first: "3/5/2024 9:05" becomes 3 May 2024 09:05. "31/02/2024 10:00"
        // and a bare "10:00" match no pattern and fail.
        var t=texto.Trim();return (DateTime.TryParseExact(t,ComHora,CultureInfo.InvariantCulture,DateTimeStyles.None,out data) ||
            (permitirSomenteData && DateTime.TryParseExact(t,SomenteData,CultureInfo.InvariantCulture,DateTimeStyles.None,out data)))&&Valida(data);
    }
    /// <summary>Valor vazio só pode ocorrer em formulário ainda não processado, não em povoamento.</summary>
    public static string Formulario(DateTime data)=>Valida(data)?data.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFF",CultureInfo.InvariantCulture):"";
    /// <summary>
    /// This persistence guard rejects only the default DateTime, so values built in code skip the
    /// format rules that Tentar applies to text.
    /// </summary>
    public static void ValidarGravacao(DateTime data){if(!Valida(data))throw new DataClinicaInvalidaException();}
}
public sealed class DataClinicaInvalidaException:Exception{public DataClinicaInvalidaException():base(DatasClinicas.Mensagem){}}
/// <summary>Troca de base para instalação que já recebeu uso/faturamento.</summary>
public sealed class BancoDestinoOcupadoException:InvalidOperationException{public BancoDestinoOcupadoException():base("A restauração exige uma instalação sem dados de utilização. Nenhum dado existente foi substituído."){}}

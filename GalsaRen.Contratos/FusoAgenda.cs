/*
 * Validates agenda time zone names and uses them to convert unspecified local times to UTC and to
 * find the next local day. Every method checks the name through Iana first, and only TentarUtc
 * returns false on bad input instead of throwing.
 */
namespace GalsaRen.Contratos;

/// <summary>Contrato auditável de horários locais da agenda do psicólogo.</summary>
public static class FusoAgenda
{
    public static string Iana(string? id)
    {
        // Rejects blank, padded or over-100-character names, and names without a slash other than
        // Etc/UTC, so plain UTC fails.
        if (string.IsNullOrWhiteSpace(id) || id.Length > 100 || id != id.Trim() || (!id.Contains('/') && id != "Etc/UTC"))
            throw new ArgumentException("Selecione um identificador IANA de fuso da agenda.");

        // Only checks that the zone exists; an unknown name throws TimeZoneNotFoundException.
        _ = TimeZoneInfo.FindSystemTimeZoneById(id);
        return id;
    }

    public static TimeZoneInfo Zona(string? id) => TimeZoneInfo.FindSystemTimeZoneById(Iana(id));

    public static bool TentarUtc(DateTime local, string? id, out DateTime utc)
    {
        utc = default;
        if (local.Kind != DateTimeKind.Unspecified) return false;

        try
        {
            var zona = Zona(id);
            // Skipped or repeated clock times have no single UTC value, so they fail.
            if (zona.IsAmbiguousTime(local) || zona.IsInvalidTime(local)) return false;
            utc = TimeZoneInfo.ConvertTimeToUtc(local, zona);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (TimeZoneNotFoundException)
        {
            return false;
        }
    }

    public static DateTime Amanha(DateTimeOffset utc, string? id)
    {
        var local = TimeZoneInfo.ConvertTime(utc, Zona(id));
        // Midnight of the next local day, with Kind Unspecified.
        return local.Date.AddDays(1);
    }
}

/// <summary>Confirmação respeitosa antes de alterar o fuso da agenda futura.</summary>
public sealed record ConfirmarFusoAgenda(string Fuso, bool ConfirmoHorariosExistentes);

/// <summary>Revisão ampla completa; nunca usa esta trava para alterar uma AlteracaoConfirmacao.</summary>
public sealed record RevisarFusoPendencias(
    IReadOnlyList<Guid> Envios,
    bool ConfirmoFusoDasOcorrencias);

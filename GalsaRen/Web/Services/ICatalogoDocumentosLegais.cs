/*
 * Legal documents contract exposing an active flag and a read-only document history.
 */
namespace GalsaRen.Web.Services;
public interface ICatalogoDocumentosLegais
{
    bool Ativo { get; }
    IReadOnlyList<DocumentoLegal> Historico { get; }
}

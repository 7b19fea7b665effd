/*
 * Rewrites attributes on input and textarea elements as they render. Hidden, file and readonly
 * fields are left alone. A length limit from the bound property's validation metadata becomes
 * maxlength, and then the last segment of the field name decides overrides: document and phone
 * fields get mask markers and fixed sizes, while unbound fields get default limits.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;
using System.ComponentModel.DataAnnotations;

namespace GalsaRen.Web.TagHelpers;

[HtmlTargetElement("input")]
[HtmlTargetElement("textarea")]
public sealed class CamposCadastroTagHelper : TagHelper
{
    [HtmlAttributeName("asp-for")]
    public ModelExpression? For { get; set; }

    [ViewContext]
    [HtmlAttributeNotBound]
    public ViewContext ViewContext { get; set; } = default!;

    /// <summary>
    /// Tag helpers run in ascending Order, so this one runs after lower-ordered helpers and its
    /// SetAttribute calls replace their values, including validation attributes removed below.
    /// </summary>
    public override int Order => 1000;

    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        var tipo = output.Attributes["type"]?.Value?.ToString();
        if (tipo is "hidden" or "file" || output.Attributes.ContainsName("readonly"))
        {
            return;
        }

        var name = For?.Name ?? output.Attributes["name"]?.Value?.ToString() ?? "";
        // For example, "Paciente.Telefone1" becomes "telefone1"; an empty name yields "" and
        // matches no case.
        var propriedade = name.Split('.').Last().ToLowerInvariant();
        // StringLength takes precedence over MaxLength; both are null when no asp-for is bound.
        var max = For?.Metadata.ValidatorMetadata.OfType<StringLengthAttribute>().FirstOrDefault()?.MaximumLength
            ?? For?.Metadata.ValidatorMetadata.OfType<MaxLengthAttribute>().FirstOrDefault()?.Length;

        // Null or zero limits add nothing.
        if (max is > 0)
        {
            output.Attributes.SetAttribute("maxlength", max.Value);
        }

        if (propriedade is "cpf" or "cpfcnpj" or "documento")
        {
            output.Attributes.SetAttribute("data-mascara", "documento");
            // This fixed size replaces any metadata limit set above.
            output.Attributes.SetAttribute("maxlength", 18);
            output.Attributes.SetAttribute("inputmode", "numeric");
            return;
        }

        if (propriedade is "telefone" or "telefone1" or "telefone2" or "celular" or "emergenciatelefone")
        {
            output.Attributes.SetAttribute("data-mascara", "telefone");
            output.Attributes.SetAttribute("maxlength", 19);
            output.Attributes.SetAttribute("type", "tel");
            var controller = ViewContext.RouteData.Values["controller"]?.ToString();
            // The limit is 13 under the Psicologos or Licenca controllers, 15 elsewhere.
            output.Attributes.SetAttribute("data-limite-telefone", controller is "Psicologos" or "Licenca" ? 13 : 15);
            output.Attributes.SetAttribute("placeholder", "+55 (62) XXXXX-XXXX");
            // Client-side length validation is dropped so that the mask's extra characters are not
            // checked against the model limit.
            output.Attributes.RemoveAll("data-val-length");
            output.Attributes.RemoveAll("data-val-length-max");
            return;
        }

        // Defaults apply only to unbound fields, which have no metadata to read.
        if (For is null)
        {
            var controller = ViewContext.RouteData.Values["controller"]?.ToString();
            int? limite = propriedade switch
            {
                "email" => 254,
                "nometitular" => 120,
                "crp" => 20,
                "observacao" when controller == "Calendario" => 300,
                _ => null
            };
            if (limite is not null)
            {
                output.Attributes.SetAttribute("maxlength", limite.Value);
            }
        }
    }
}

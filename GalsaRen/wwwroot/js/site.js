// Masks for the fields that CamposCadastroTagHelper marks with data-mascara.
(function () {
    function documento(d) {
        d = d.slice(0, 14);
        if (d.length <= 11)
            return d.replace(/(\d{3})(\d)/, "$1.$2").replace(/(\d{3})(\d)/, "$1.$2").replace(/(\d{3})(\d{1,2})$/, "$1-$2");
        return d.replace(/^(\d{2})(\d)/, "$1.$2").replace(/^(\d{2})\.(\d{3})(\d)/, "$1.$2.$3")
            .replace(/\.(\d{3})(\d)/, ".$1/$2").replace(/(\d{4})(\d)/, "$1-$2");
    }
    function telefone(d, limite) {
        d = d.slice(0, limite || 15);
        if (d.length > 11) return "+" + d;
        return d.replace(/^(\d{2})(\d)/, "($1) $2").replace(/(\d)(\d{4})$/, "$1-$2");
    }
    document.addEventListener("input", function (e) {
        var campo = e.target, tipo = campo.getAttribute && campo.getAttribute("data-mascara");
        if (!tipo) return;
        var digitos = campo.value.replace(/\D/g, "");
        campo.value = tipo === "documento" ? documento(digitos)
            : telefone(digitos, parseInt(campo.getAttribute("data-limite-telefone"), 10));
    });
})();

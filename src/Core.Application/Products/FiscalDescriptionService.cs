/*
 * Builds short readable descriptions of a product's ICMS and PIS/COFINS taxation. Each builder
 * collects labelled parts, joins them with " - " and cuts the result to 100 characters. Tax codes
 * are reduced to their digits and left-padded with zeros to a fixed width before use, so "60"
 * becomes "060" for ICMS.
 */
using Core.Domain.Products;

namespace Core.Application.Products;

public sealed class FiscalDescriptionService
{
    public string BuildIcmsDescription(IcmsTaxInfo tax, string cbenef = "", string regime = "")
    {
        var parts = new List<string>();
        // The output CST takes precedence; the CSOSN is described only when the CST contains no
        // digits, and the generic text appears when neither does.
        var outputCode = NormalizeTaxCode(tax.CstSaida, 3);
        var simpleCode = NormalizeTaxCode(tax.Csosn, 3);
        if (!string.IsNullOrWhiteSpace(outputCode))
        {
            parts.Add("ICMS CST " + outputCode);
            parts.Add(IcmsTaxText(outputCode));
        }
        else if (!string.IsNullOrWhiteSpace(simpleCode))
        {
            parts.Add("ICMS CSOSN " + simpleCode);
            parts.Add(IcmsTaxText(simpleCode));
        }
        else
        {
            parts.Add("ICMS");
            parts.Add("TRIBUTACAO NAO IDENTIFICADA");
        }

        // Zero FCP reads "SEM FCP"; otherwise the rate is printed with up to four decimals and no
        // trailing zeros, so 2.50 shows as 2.5, with the decimal separator taken from the current
        // culture.
        parts.Add(tax.Fecp == 0 ? "SEM FCP" : $"FCP {tax.Fecp:0.####}%");
        // The benefit code is trimmed and upper-cased, so " sp123 " appears as "CBenef SP123".
        parts.Add(string.IsNullOrWhiteSpace(cbenef) ? "SEM BENEFICIO" : "CBenef " + cbenef.Trim().ToUpperInvariant());
        return parts.Count == 0 ? "ICMS MonitorFiscal" : Shorten(string.Join(" - ", parts), 100);
    }

    public string BuildPisCofinsDescription(PisCofinsTaxInfo tax)
    {
        // An output CST without digits becomes "00". The entry CST falls back to the output CST
        // and then to "00", so output "1" with no entry gives "01" for both.
        var outputCode = TaxCodeOrDefault(tax.CstSaidaPis, 2);
        var inputCode = TaxCodeOrDefault(tax.CstEntradaPis, 2, outputCode);
        // The revenue nature is trimmed, upper-cased, then padded or cut to 3 characters: "12"
        // gives "012", "1234" gives "123", and empty gives "000".
        var natureza = TextCodeOrDefault(tax.NaturezaReceita, 3);
        var parts = new List<string>();
        AddPart(parts, outputCode, "PIS/COFINS CST ");
        // Rates are added only when non-zero, while the CST, Nat and Ent parts always carry a
        // value because of the defaults above.
        AddPercentPart(parts, tax.AliquotaSaidaPis, "PIS ");
        AddPercentPart(parts, tax.AliquotaSaidaCofins, "COFINS ");
        AddPart(parts, natureza, "Nat ");
        AddPart(parts, inputCode, "Ent ");
        return parts.Count == 0 ? "PIS/COFINS MonitorFiscal" : Shorten(string.Join(" - ", parts), 100);
    }

    private static void AddPart(List<string> parts, string value, string prefix)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            parts.Add(prefix + value.Trim());
        }
    }

    private static void AddPercentPart(List<string> parts, decimal value, string prefix)
    {
        if (value == 0)
        {
            return;
        }

        parts.Add(prefix + value.ToString("0.####") + "%");
    }

    private static string? NormalizeTaxCode(string? value, int size)
    {
        var code = OnlyDigits(value);
        // Returns null when there are no digits, so callers can chain ?? fallbacks. Longer codes
        // are not truncated, so "1234" with size 3 stays "1234".
        return string.IsNullOrWhiteSpace(code) ? null : code.PadLeft(size, '0');
    }

    private static string TaxCodeOrDefault(string? value, int length, string? fallback = null)
    {
        return NormalizeTaxCode(value, length) ?? NormalizeTaxCode(fallback, length) ?? new string('0', length);
    }

    private static string TextCodeOrDefault(string? value, int length, string? fallback = null)
    {
        var code = NormalizeTextCode(value);
        if (!string.IsNullOrWhiteSpace(code))
        {
            // Short codes are zero-padded and long ones keep only their first characters, so
            // results always have exactly the requested length.
            return code.Length <= length ? code.PadLeft(length, '0') : code[..length];
        }

        code = NormalizeTextCode(fallback);
        if (!string.IsNullOrWhiteSpace(code))
        {
            return code.Length <= length ? code.PadLeft(length, '0') : code[..length];
        }

        return new string('0', length);
    }

    private static string? NormalizeTextCode(string? value)
    {
        var text = string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    private static string OnlyDigits(string? value)
    {
        // Null, empty and whitespace-only input all give an empty string, which NormalizeTaxCode
        // then treats as missing.
        return string.IsNullOrWhiteSpace(value) ? string.Empty : new string(value.Where(char.IsDigit).ToArray());
    }

    private static string IcmsTaxText(string taxCode)
    {
        // Expects the three-digit padded code; values from 101 upward are Simples Nacional CSOSN
        // codes, and any code not listed gets the generic label.
        return taxCode switch
        {
            "000" => "TRIBUTADO INTEGRALMENTE",
            "010" => "TRIBUTADO COM ST",
            "020" => "REDUCAO DE BASE",
            "030" => "ISENTA OU NAO TRIBUTADA COM ST",
            "040" => "ISENTO",
            "041" => "NAO TRIBUTADO",
            "050" => "SUSPENSAO",
            "051" => "DIFERIMENTO",
            "060" => "ICMS ST RETIDO",
            "070" => "REDUCAO DE BASE COM ST",
            "090" => "OUTRAS",
            "101" => "SIMPLES COM CREDITO",
            "102" => "SIMPLES SEM CREDITO",
            "103" => "SIMPLES ISENCAO FAIXA RECEITA",
            "201" => "SIMPLES COM CREDITO E ST",
            "202" or "203" => "SIMPLES SEM CREDITO COM ST",
            "300" => "IMUNE",
            "400" => "NAO TRIBUTADA PELO SIMPLES",
            "500" => "ICMS ST RETIDO",
            "900" => "OUTRAS",
            _ => "TRIBUTACAO ICMS"
        };
    }

    private static string Shorten(string text, int length)
    {
        // A plain character cut, so text longer than the limit can end mid-word.
        return text.Length > length ? text[..length] : text;
    }
}

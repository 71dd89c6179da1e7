/*
 * Rewrites chemical formulas in text as spoken Danish, so a screen reader spells each element and
 * says its count. Prepare finds candidate tokens with a regex and passes each one to
 * ConvertFormula. ConvertFormula parses element symbols and optional counts, then applies
 * acceptance rules. It either returns the token unchanged or builds the spoken form from
 * LetterNames and DanishNumber. For example, "H2O" becomes "hå to, o", while a word such as "Hej"
 * stays as it is.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ScreenReaderTool;

internal static class ChemicalFormulaReader
{
    internal static string? Prepare(string? text)
    {
        // Null and empty input come back unchanged. Otherwise each regex match is replaced by
        // ConvertFormula's result, which may be the match itself.
        if (string.IsNullOrEmpty(text)) return text;
        return Candidates.Replace(text, match => ConvertFormula(match.Value));
    }

    private static string ConvertFormula(string value)
    {
        var parts = new List<(string Symbol, int? Count)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var hasCountedPart = false;
        var index = 0;
        while (index < value.Length)
        {
            // A character that cannot start a symbol rejects the whole token, such as the 'j' left
            // over in "Hej" after "He" is read.
            if (value[index] is < 'A' or > 'Z') return value;
            var symbol = value[index++].ToString();
            if (index < value.Length && value[index] is >= 'a' and <= 'z') symbol += value[index++];
            // Unknown or repeated symbols reject the token, so "CH3COOH" stays unchanged because C
            // and O recur.
            if (!Elements.Contains(symbol) || !seen.Add(symbol)) return value;
            var count = 0;
            var digits = 0;
            while (index < value.Length && Digit(value[index]) >= 0)
            {
                // Counts may use ASCII or subscript digits and are capped at three digits, so
                // DanishNumber never sees more than 999.
                if (++digits > 3) return value;
                count = count * 10 + Digit(value[index++]);
            }
            if (digits > 0 && count == 0) return value;
            hasCountedPart |= digits > 0;
            parts.Add((symbol, digits > 0 ? count : null));
        }
        // A lone element is read only as a diatomic molecule with count 2. For example, "O2" gives
        // "o to", while "C" or "O3" stay unchanged.
        if (parts.Count == 1 && (parts[0].Count != 2 || !Diatomic.Contains(parts[0].Symbol))) return value;
        // Several parts need at least one count, unless they are exactly two two-letter symbols:
        // "NaCl" reads "en a, se el". "CO" stays unchanged, but "CO2" becomes "se, o to".
        if (parts.Count != 1 && (parts.Count < 2 || !hasCountedPart && !(parts.Count == 2 && parts[0].Symbol.Length == 2 && parts[1].Symbol.Length == 2))) return value;
        // Three or more one-letter symbols where only the first has a count, such as "C3PO", stay
        // as text.
        if (parts.Count >= 3 && parts[0].Count.HasValue && parts.TrueForAll(part => part.Symbol.Length == 1) && parts.GetRange(1, parts.Count - 1).TrueForAll(part => !part.Count.HasValue)) return value;
        var spoken = new List<string>();
        foreach (var component in parts)
        {
            var names = new List<string>();
            foreach (var letter in component.Symbol) names.Add(LetterNames[char.ToUpperInvariant(letter) - 'A']);
            var name = string.Join(" ", names);
            if (component.Count != null) name += " " + DanishNumber(component.Count.Value);
            spoken.Add(name);
        }
        return string.Join(", ", spoken);
    }

    private static int Digit(char c)
    {
        if (c is >= '0' and <= '9') return c - '0';
        return c is >= '₀' and <= '₉' ? c - '₀' : -1;
    }

    private static string DanishNumber(int n)
    {
        if (n < 20) return Units[n];
        if (n < 100) return n % 10 == 0 ? Tens[n / 10] : Units[n % 10] + "og" + Tens[n / 10];
        // 42 gives "to" + "og" + "fyrre" = "toogfyrre", and 120 gives "ethundrede tyve".
        return (n / 100 == 1 ? "ethundrede" : Units[n / 100] + "hundrede") + (n % 100 == 0 ? "" : " " + DanishNumber(n % 100));
    }

    private static readonly HashSet<string> Elements = new("H He Li Be B C N O F Ne Na Mg Al Si P S Cl Ar K Ca Sc Ti V Cr Mn Fe Co Ni Cu Zn Ga Ge As Se Br Kr Rb Sr Y Zr Nb Mo Tc Ru Rh Pd Ag Cd In Sn Sb Te I Xe Cs Ba La Ce Pr Nd Pm Sm Eu Gd Tb Dy Ho Er Tm Yb Lu Hf Ta W Re Os Ir Pt Au Hg Tl Pb Bi Po At Rn Fr Ra Ac Th Pa U Np Pu Am Cm Bk Cf Es Fm Md No Lr Rf Db Sg Bh Hs Mt Ds Rg Cn Nh Fl Mc Lv Ts Og".Split(' '), StringComparer.Ordinal);
    private static readonly HashSet<string> Diatomic = new(new[] { "H", "N", "O", "F", "Cl", "Br", "I" }, StringComparer.Ordinal);
    /// <summary>
    /// Candidates start with an uppercase letter and may not touch letters, digits, underscores,
    /// slashes or hyphens, so parts of words, paths and codes like "A-B" are skipped.
    /// </summary>
    private static readonly Regex Candidates = new(@"(?<![\p{L}\p{N}_/\-])[A-Z][A-Za-z0-9₀-₉]*(?![\p{L}\p{N}_/\-])", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly string[] LetterNames = { "a", "be", "se", "de", "e", "ef", "ge", "hå", "i", "jåd", "kå", "el", "em", "en", "o", "pe", "ku", "ær", "es", "te", "u", "ve", "dobbeltve", "eks", "y", "sæt" };
    private static readonly string[] Units = { "nul", "en", "to", "tre", "fire", "fem", "seks", "syv", "otte", "ni", "ti", "elleve", "tolv", "tretten", "fjorten", "femten", "seksten", "sytten", "atten", "nitten" };
    private static readonly string[] Tens = { "", "", "tyve", "tredive", "fyrre", "halvtreds", "tres", "halvfjerds", "firs", "halvfems" };
}

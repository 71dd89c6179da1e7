/*
 * Rewrites math found in free text into spoken Danish words. Normalize runs regex passes in a
 * fixed order: point coordinates, then whole operator expressions, then lone powers and roots,
 * then remaining function calls. Each expression match goes to SpeakExpression, which turns
 * symbols into words before spelling letters and numbers through Letter and SpeakNumber.
 */
using System.Text.RegularExpressions;

namespace ScreenReaderTool;

/// <summary>
/// Makes mathematical expressions sound like Danish math speech.
/// </summary>
internal static class MathSpeech
{
    private const string Number = @"\d+(?:[.,]\d+)?";
    // Evaluate longer structures first.
    private const string Atom = @"(?:[fgh]\s*\(\s*[xyz\d.,+−\- ]+\s*\)|√\s*\([^()]+\)|√\s*\d+|\([^()]+\)|\d+(?:[.,]\d+)?\s*[abcxyz]?|[abcxyz](?:[²³])?)";

    /// <summary>
    /// Matches two or more atoms joined by operators, and the lookarounds stop a match from
    /// starting or ending inside a word or number, so "2x + 3 = 7" matches but a bare atom does
    /// not.
    /// </summary>
    private static readonly Regex Expressions = new(
        "(?<![\\p{L}\\p{N}])" + Atom +
        @"(?:\s*(?:<=|>=|!=|[=+−\-×·*/÷^≤≥≠≈])\s*" + Atom + ")+" +
        @"(?![\p{L}\p{N}])");

    private static readonly string[] Small = new[]
    {
        "nul","en","to","tre","fire","fem","seks","syv","otte","ni",
        "ti","elleve","tolv","tretten","fjorten","femten","seksten",
        "sytten","atten","nitten"
    };

    internal static string Normalize(string text)
    {
        if(string.IsNullOrEmpty(text)) return text;
        // Keep coordinates together, not as separate dimensionless variables.
        text = Regex.Replace(text, @"\b([PQ])\s*\(\s*(-?\d+)\s*[,;]\s*(-?\d+)\s*\)",
            m => "punkt " + (m.Groups[1].Value == "P" ? "pe" : "ku") +
                " med koordinaterne " + SpeakNumber(m.Groups[2].Value) + " og " + SpeakNumber(m.Groups[3].Value));
        // Whole expressions must be parsed before individual one-letter
        // variables.
        text = Expressions.Replace(text, m => SpeakExpression(m.Value));
        // Catches squares, cubes and roots standing alone, which the expression pass skips because
        // it needs an operator, so "x²" becomes "eks i anden".
        text = Regex.Replace(text, @"(?<![\p{L}\p{N}])(?:[abcxyz][²³]|√\s*\d+)(?![\p{L}\p{N}])",
            m => SpeakExpression(m.Value));
        return Regex.Replace(text, @"\b([fgh])\s*\(\s*([xyz]|\d+(?:[.,]\d+)?)\s*\)",
            m => Letter(m.Groups[1].Value) + " af " +
                 (Regex.IsMatch(m.Groups[2].Value, @"^\d")
                    ? SpeakNumber(m.Groups[2].Value)
                    : Letter(m.Groups[2].Value)));
    }

    // Shared by isolated expressions and by expressions embedded in a larger
    // equation.
    private static string SpeakExpression(string text)
    {
        // Folds the Unicode minus and the superscripts into ASCII forms so the later minus and
        // power rules handle both spellings.
        text = text.Replace("−", "-").Replace("²", "^2").Replace("³", "^3");
        text = Regex.Replace(text, @"\b([fgh])\s*\(\s*([^()]+)\s*\)",
            m => Letter(m.Groups[1].Value) + " af " + m.Groups[2].Value);
        // Parenthesised roots go first, before the bare root sign and the generic parenthesis
        // words below would split them.
        text = Regex.Replace(text, @"√\s*\(([^()]+)\)", " kvadratroden af, parentes $1 slut parentes ");
        text = text.Replace("√", " kvadratroden af ");
        // Only expand implicit multiplication of a literal by a single-letter
        // variable.
        text = Regex.Replace(text, @"(\d+(?:[.,]\d+)?)\s*([abcxyz])\b", "$1 gange $2");
        // Squares and cubes get their own words, and any other exponent falls to the generic
        // phrase, e.g. "x^4" gives "eks opløftet i fire".
        text = Regex.Replace(text, @"\^\s*2\b", " i anden ");
        text = Regex.Replace(text, @"\^\s*3\b", " i tredje ");
        text = text.Replace("^", " opløftet i ");
        // Two-character comparisons are replaced before "=", so the "=" inside them is not read
        // separately as "er lig med".
        text = text.Replace("<=", " mindre end eller lig med ")
            .Replace(">=", " større end eller lig med ")
            .Replace("!=", " er ikke lig med ");
        text = text.Replace("≤", " mindre end eller lig med ")
            .Replace("≥", " større end eller lig med ")
            .Replace("≠", " er ikke lig med ")
            .Replace("≈", " er tilnærmelsesvis lig med ")
            .Replace("=", " er lig med ")
            .Replace("+", " plus ").Replace("-", " minus ")
            .Replace("×", " gange ").Replace("·", " gange ").Replace("*", " gange ")
            .Replace("/", " divideret med ").Replace("÷", " divideret med ")
            .Replace("(", " parentes ").Replace(")", " slut parentes ");
        text = Regex.Replace(text, @"\b[abcxyz]\b", m => Letter(m.Value));
        // Traced end to end, "2x + 3 = 7" becomes "to gange eks plus tre er lig med syv".
        text = Regex.Replace(text, Number, m => SpeakNumber(m.Value));
        return Regex.Replace(text, @"\s+", " ").Trim();
    }

    private static string Letter(string letter) => letter switch
    {
        "f" => "ef",
        "g" => "ge",
        "h" => "hå",
        "b" => "be",
        "c" => "se",
        "x" => "eks",
        "y" => "ypsilon",
        "z" => "zet",
        _ => letter
    };

    private static string SpeakNumber(string number)
    {
        // A leading minus only reaches here from the coordinate pattern, since expressions turn
        // "-" into words first; "-2" gives "minus to".
        if(number.StartsWith("-", StringComparison.Ordinal)) return "minus " + SpeakNumber(number[1..]);
        var parts = number.Split('.', ',');
        // Decimals are read digit by digit after "komma", so "3,14" gives "tre komma en fire", and
        // whole numbers of 20 or more stay as digits.
        if(parts.Length==2) return SpeakNumber(parts[0]) + " komma " +
            string.Join(" ", Array.ConvertAll(parts[1].ToCharArray(), c => Small[c-'0']));
        if(int.TryParse(number, out var value) && value < Small.Length) return Small[value];
        return number;
    }
}

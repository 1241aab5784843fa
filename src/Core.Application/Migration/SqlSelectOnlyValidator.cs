/*
 * Checks that migration SQL is one read-only SELECT or WITH query. Validate blanks out string
 * literals and comments with StripStringsAndComments, then runs every check on that text, so
 * quoted data and comments neither trigger nor hide a match. Each failing check adds one message
 * instead of stopping early, and the result is valid only when no message was added.
 */
using System.Text.RegularExpressions;

namespace Core.Application.Migration;

public sealed class SqlSelectOnlyValidator
{
    /// <summary>
    /// Anchored at the start of the input; \s* skips the spaces that stripped leading comments
    /// leave behind.
    /// </summary>
    private static readonly Regex FirstToken = new(
        @"\A\s*(?<token>[a-zA-Z_][a-zA-Z0-9_]*)",
        RegexOptions.Compiled);

    /// <summary>
    /// Word boundaries keep names like last_update or updated_at from matching, since underscores
    /// and letters are both word characters.
    /// </summary>
    private static readonly Regex BlockedTokens = new(
        @"\b(insert|update|delete|drop|alter|truncate|create|grant|revoke|exec|execute|call|merge|copy|do|into|replace|vacuum|analyze|lock|set|reset|listen|notify|comment|outfile|infile|attach|detach|pragma|updlock|xlock|holdlock)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex BlockedPatterns = new(
        @"\b(for\s+update|pg_sleep\s*\(|sleep\s*\(|benchmark\s*\(|load_file\s*\(|xp_cmdshell\b|openrowset\s*\(|opendatasource\s*\()",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public SqlValidationResult Validate(string sql)
    {
        var issues = new List<string>();
        // Null, empty or whitespace-only input returns at once with a single issue, so the
        // stripper never receives null.
        if (string.IsNullOrWhiteSpace(sql))
        {
            return new SqlValidationResult(false, ["SQL vazio."]);
        }

        var executableSql = StripStringsAndComments(sql);
        var firstToken = FirstToken.Match(executableSql);
        if (!firstToken.Success || !IsAllowedFirstToken(firstToken.Groups["token"].Value))
        {
            issues.Add("A query precisa iniciar com SELECT ou WITH.");
        }

        // Runs on stripped text, so in SELECT 'a;b' FROM t the semicolon inside the literal is
        // blanked and not reported.
        if (executableSql.Contains(';'))
        {
            issues.Add("A query nao pode conter multiplas instrucoes nem ponto e virgula.");
        }

        // Match reports only the first blocked token, so one message is added however many occur.
        var blocked = BlockedTokens.Match(executableSql);
        if (blocked.Success)
        {
            issues.Add($"Comando nao permitido em query de migracao: {blocked.Value}.");
        }

        var blockedPattern = BlockedPatterns.Match(executableSql);
        if (blockedPattern.Success)
        {
            issues.Add($"Construcao nao permitida em query de migracao: {blockedPattern.Value.Trim()}.");
        }

        return new SqlValidationResult(issues.Count == 0, issues);
    }

    /// <summary>
    /// Copies code characters unchanged and writes spaces for literals and comments; the output can
    /// be shorter, since doubled and closing quotes add nothing.
    /// </summary>
    private static string StripStringsAndComments(string sql)
    {
        var output = new System.Text.StringBuilder(sql.Length);
        var i = 0;
        while (i < sql.Length)
        {
            var current = sql[i];
            var next = i + 1 < sql.Length ? sql[i + 1] : '\0';
            // Double-quoted identifiers are blanked like literals, so a quoted name such as
            // "update" passes the token check; an unterminated quote consumes the rest of the
            // input.
            if (current is '\'' or '"')
            {
                var quote = current;
                output.Append(' ');
                i++;
                while (i < sql.Length)
                {
                    if (sql[i] == quote)
                    {
                        // A doubled quote is an escaped quote, so scanning continues inside the
                        // literal.
                        if (i + 1 < sql.Length && sql[i + 1] == quote)
                        {
                            i += 2;
                            continue;
                        }

                        i++;
                        break;
                    }

                    output.Append(' ');
                    i++;
                }

                continue;
            }

            if (current == '-' && next == '-')
            {
                output.Append(' ');
                i += 2;
                // Stops before the line break, so the outer loop copies the newline unchanged.
                while (i < sql.Length && sql[i] is not '\r' and not '\n')
                {
                    output.Append(' ');
                    i++;
                }

                continue;
            }

            // MySQL runs the body of /*! ... */ comments: they stay visible to the checks.
            if (current == '/' && next == '*' && (i + 2 >= sql.Length || sql[i + 2] != '!'))
            {
                output.Append(' ');
                i += 2;
                while (i + 1 < sql.Length && (sql[i] != '*' || sql[i + 1] != '/'))
                {
                    output.Append(' ');
                    i++;
                }
                i = Math.Min(i + 2, sql.Length);
                continue;
            }

            output.Append(current);
            i++;
        }

        return output.ToString();
    }

    private static bool IsAllowedFirstToken(string token)
        => string.Equals(token, "select", StringComparison.OrdinalIgnoreCase)
            || string.Equals(token, "with", StringComparison.OrdinalIgnoreCase);
}

public sealed record SqlValidationResult(bool IsValid, IReadOnlyList<string> Issues);

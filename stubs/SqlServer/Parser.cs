// Stand-in for Microsoft SQL Server: T-SQL tokens and statements (blocks, IF/ELSE and the simple statements
// between them, each ending with ';').
using System.Text;

namespace SqlServerStandIn;

public enum TokenKind { Word, Variable, String, Number, Quoted, Symbol }

public sealed class Token
{
    public TokenKind Kind;
    /// <summary>The token as written.</summary>
    public string Text;
    /// <summary>A string's or quoted name's content; otherwise the text.</summary>
    public string Value;
    public int End;
    public string Upper => Text.ToUpperInvariant();
}

public static class Tokenizer
{
    public static List<Token> Tokenize(string sql)
    {
        var tokens = new List<Token>();
        var i = 0;
        while (i < sql.Length)
        {
            var c = sql[i];
            var start = i;
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && Next(sql, i) == '-')
            {
                while (i < sql.Length && sql[i] != '\n') i++;
                continue;
            }
            if (c == '/' && Next(sql, i) == '*')
            {
                var close = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = close < 0 ? sql.Length : close + 2;
                continue;
            }
            TokenKind kind;
            string value = null;
            if (c == '\'' || ((c == 'N' || c == 'n') && Next(sql, i) == '\''))
            {
                if (c != '\'') i++;
                var text = new StringBuilder();
                i++;
                while (true)
                {
                    if (i >= sql.Length) throw new SqlError(105, "Unclosed quotation mark after the character string.");
                    if (sql[i] == '\'')
                    {
                        if (Next(sql, i) != '\'') { i++; break; }
                        i++;
                    }
                    text.Append(sql[i++]);
                }
                kind = TokenKind.String;
                value = text.ToString();
            }
            else if (c == '[' || c == '"')
            {
                // A quoted name ends at its first closing ']' or '"', so a doubled ']]' or '""' is
                // not read as one escaped character, unlike in SQL Server.
                var close = sql.IndexOf(c == '[' ? ']' : '"', i + 1);
                if (close < 0) throw new SqlError(105, "Unclosed quoted name.");
                value = sql.Substring(i + 1, close - i - 1);
                i = close + 1;
                kind = TokenKind.Quoted;
            }
            else if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
            {
                i++;
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '@' or '$' or '#')) i++;
                kind = c == '@' ? TokenKind.Variable : TokenKind.Word;
            }
            else if (char.IsDigit(c))
            {
                i++;
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '.')) i++;
                kind = TokenKind.Number;
            }
            else
            {
                i += i + 1 < sql.Length && (sql.Substring(i, 2) is "<>" or "!=" or "<=" or ">=") ? 2 : 1;
                kind = TokenKind.Symbol;
            }
            var raw = sql.Substring(start, i - start);
            tokens.Add(new Token { Kind = kind, Text = raw, Value = value ?? raw, End = i });
        }
        return tokens;
    }

    static char Next(string sql, int i) => i + 1 < sql.Length ? sql[i + 1] : '\0';
}

public abstract class Statement { }

public sealed class Simple : Statement { public List<Token> Tokens; }

public sealed class Block : Statement { public List<Statement> Body = new List<Statement>(); }

public sealed class IfStatement : Statement
{
    public List<Token> Condition;
    public Statement Then;
    public Statement Else;
}

public static class Parser
{
    static readonly HashSet<string> StatementStarts = new HashSet<string>
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "SET", "DECLARE", "EXEC", "EXECUTE", "RAISERROR", "RETURN",
        "PRINT", "BEGIN", "IF", "CREATE", "DROP"
    };

    public static List<Statement> Parse(List<Token> tokens)
    {
        var statements = new List<Statement>();
        var i = 0;
        while (i < tokens.Count)
        {
            if (tokens[i].Text == ";") { i++; continue; }
            statements.Add(ParseStatement(tokens, ref i));
        }
        return statements;
    }

    static Statement ParseStatement(List<Token> tokens, ref int i)
    {
        var first = tokens[i].Upper;
        if (first == "BEGIN")
        {
            var block = new Block();
            i++;
            while (true)
            {
                if (i >= tokens.Count) throw new SqlError(102, "Incorrect syntax: BEGIN without END.");
                if (tokens[i].Text == ";") { i++; continue; }
                if (tokens[i].Upper == "END") { i++; break; }
                block.Body.Add(ParseStatement(tokens, ref i));
            }
            return block;
        }
        if (first == "IF")
        {
            var start = ++i;
            var depth = 0;
            for (; i < tokens.Count; i++)
            {
                if (tokens[i].Text == "(") depth++;
                else if (tokens[i].Text == ")") depth--;
                else if (depth == 0 && tokens[i].Kind == TokenKind.Word && StatementStarts.Contains(tokens[i].Upper)) break;
            }
            if (i >= tokens.Count || i == start) throw new SqlError(102, "Incorrect syntax near 'IF'.");
            var statement = new IfStatement { Condition = tokens.GetRange(start, i - start) };
            statement.Then = ParseStatement(tokens, ref i);
            while (i < tokens.Count && tokens[i].Text == ";") i++;
            if (i < tokens.Count && tokens[i].Upper == "ELSE")
            {
                i++;
                statement.Else = ParseStatement(tokens, ref i);
            }
            return statement;
        }
        // With no ';', a statement runs on until END or ELSE outside parentheses and CASE, so two
        // statements with no ';' between them become one here, while SQL Server parses them as
        // two.
        var simple = new Simple { Tokens = new List<Token>() };
        int parentheses = 0, cases = 0;
        for (; i < tokens.Count; i++)
        {
            var token = tokens[i];
            var upper = token.Kind == TokenKind.Word ? token.Upper : null;
            if (token.Text == "(") parentheses++;
            else if (token.Text == ")") parentheses--;
            else if (upper == "CASE") cases++;
            else if (parentheses == 0 && cases == 0 && (upper == "END" || upper == "ELSE")) break;
            else if (upper == "END") cases--;
            else if (parentheses == 0 && token.Text == ";") { i++; break; }
            simple.Tokens.Add(token);
        }
        if (simple.Tokens.Count == 0) throw new SqlError(102, $"Incorrect syntax near '{tokens[Math.Min(i, tokens.Count - 1)].Text}'.");
        return simple;
    }
}

// Part of the SQL Server stand-in: runs T-SQL on SQLite. It splits a batch into statements,
// keeps DECLAREd variables, runs IF ... BEGIN ... END and SELECT @v=..., and rewrites only the
// T-SQL forms the project's SQL uses: "alias=expr" and "table.column" select items, CONVERT(varchar(n),x,style),
// DATEDIFF(part,a,b), GETDATE(), ISNUMERIC(x), N'' literals and dates written yyyy/M/d, yyyy-M-d or
// M/d/yyyy (each with or without a time), which it stores as yyyy-MM-dd[ HH:mm:ss[.fff]]. A batch that
// fails is answered with an error; the server goes on.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServer.StandIn
{
    internal class TSql
    {
        private static readonly string[] StatementStarts = { "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "IF", "BEGIN", "END", "CREATE", "DROP" };
        private static readonly Regex DateForm = new Regex(@"^(?:(\d{4})[/-](\d{1,2})[/-](\d{1,2})|(\d{1,2})/(\d{1,2})/(\d{4}))(?: (\d{1,2}):(\d{2})(?::(\d{2})(\.\d+)?)?(?: ?(AM|PM))?)?$");

        private readonly SqliteConnection myConnection;
        private readonly object myLock = new object();

        static TSql()
        {
            SqliteFunction.RegisterFunction(typeof(GetDate));
            SqliteFunction.RegisterFunction(typeof(DateDiff));
            SqliteFunction.RegisterFunction(typeof(IsNumeric));
        }

        internal TSql(string file)
        {
            myConnection = new SqliteConnection("Data Source=" + file);
            myConnection.Open();
        }

        /// <summary>Runs a batch; each statement's rows, count or error goes to the writer.</summary>
        internal void Run(string sql, Dictionary<string, object> parameters, TdsSession.ResultWriter writer)
        {
            lock (myLock)
            {
                List<string> tokens = Tokenize(sql);
                Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                int position = 0;
                try
                {
                    RunBlock(tokens, ref position, false, parameters, variables, writer);
                }
                catch (Exception e)
                {
                    if (writer == null) throw;
                    writer.Error(102, 15, e.Message.Replace("\n", " "));
                }
            }
        }

        private void RunBlock(List<string> tokens, ref int position, bool untilEnd, Dictionary<string, object> parameters,
            Dictionary<string, object> variables, TdsSession.ResultWriter writer)
        {
            while (position < tokens.Count)
            {
                string word = tokens[position].ToUpperInvariant();
                if (word == ";")
                {
                    position++;
                    continue;
                }
                if (word == "END" && untilEnd)
                {
                    position++;
                    return;
                }
                if (word == "DECLARE")
                {
                    // Only the first variable of a DECLARE is kept, and it starts as null; SQL
                    // Server also declares the rest of the list and applies an = initial value.
                    variables[tokens[position + 1]] = null;
                    position = NextStatement(tokens, position + 1);
                    continue;
                }
                if (word == "IF")
                {
                    // There is no ELSE, and BEGIN must follow the condition; SQL Server also takes
                    // a single statement and an ELSE branch.
                    int begin = position;
                    while (tokens[begin].ToUpperInvariant() != "BEGIN")
                    {
                        begin++;
                    }
                    List<string> condition = tokens.GetRange(position + 1, begin - position - 1);
                    position = begin + 1;
                    bool run = Convert.ToInt64(Scalar("select case when " + Join(Substitute(condition, variables)) + " then 1 else 0 end", parameters)) == 1;
                    if (run)
                    {
                        RunBlock(tokens, ref position, true, parameters, variables, writer);
                    }
                    else
                    {
                        SkipBlock(tokens, ref position);
                    }
                    continue;
                }
                int end = NextStatement(tokens, position);
                List<string> statement = tokens.GetRange(position, end - position);
                position = end;
                if (statement.Count > 2 && statement[0].ToUpperInvariant() == "SELECT" && variables.ContainsKey(statement[1]) && statement[2] == "=")
                {
                    // The variable gets the first column of the first row, or null when no row
                    // comes back. SQL Server assigns from the last row and leaves the variable
                    // unchanged when there are no rows.
                    string name = statement[1];
                    statement.RemoveRange(1, 2);
                    variables[name] = Scalar(Join(Rewrite(Substitute(statement, variables))), parameters);
                    continue;
                }
                Execute(Join(Rewrite(Substitute(statement, variables))), parameters, writer);
            }
        }

        private static void SkipBlock(List<string> tokens, ref int position)
        {
            int depth = 1, cases = 0;
            while (position < tokens.Count && depth > 0)
            {
                string word = tokens[position++].ToUpperInvariant();
                if (word == "CASE") cases++;
                else if (word == "BEGIN") depth++;
                else if (word == "END" && cases > 0) cases--;
                else if (word == "END") depth--;
            }
        }

        // The start of the next statement: a statement keyword or ';' outside brackets and CASE.
        private static int NextStatement(List<string> tokens, int position)
        {
            int depth = 0, cases = 0;
            for (int i = position + 1; i < tokens.Count; i++)
            {
                string word = tokens[i].ToUpperInvariant();
                if (word == "(") depth++;
                else if (word == ")") depth--;
                else if (word == "CASE") cases++;
                else if (word == "END" && cases > 0)
                {
                    cases--;
                    continue;
                }
                if (depth == 0 && cases == 0 && (word == ";" || StatementStarts.Contains(word))) return i;
            }
            return tokens.Count;
        }

        private object Scalar(string sql, Dictionary<string, object> parameters)
        {
            using (SqliteCommand command = Command(sql, parameters))
            {
                object value = command.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }

        private void Execute(string sql, Dictionary<string, object> parameters, TdsSession.ResultWriter writer)
        {
            try
            {
                using (SqliteCommand command = Command(sql, parameters))
                {
                    if (sql.TrimStart().StartsWith("select", StringComparison.OrdinalIgnoreCase))
                    {
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            string[] columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                            List<object[]> rows = new List<object[]>();
                            while (reader.Read())
                            {
                                object[] row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                rows.Add(row);
                            }
                            if (writer != null) writer.Rows(columns, rows);
                        }
                    }
                    else
                    {
                        int count = command.ExecuteNonQuery();
                        if (writer != null) writer.Count(count);
                    }
                }
            }
            catch (SqliteException e)
            {
                if (writer == null) throw;
                // Every SQLite unique failure becomes error 2627 on PK_ plus the table. SQL Server
                // names the real constraint, words a UNIQUE KEY violation differently and reports
                // a unique index as 2601.
                Match unique = Regex.Match(e.Message, @"UNIQUE constraint failed: (\w+)\.");
                if (unique.Success)
                {
                    // As a Chinese SQL Server reports a primary key violation (error 2627).
                    string table = unique.Groups[1].Value;
                    writer.Error(2627, 14, "违反了 PRIMARY KEY 约束“PK_" + table + "”。不能在对象“dbo." + table + "”中插入重复键。");
                }
                else
                {
                    // Every other failure returns error 102, which SQL Server uses for incorrect
                    // syntax.
                    writer.Error(102, 15, e.Message.Replace("\n", " "));
                }
            }
        }

        private SqliteCommand Command(string sql, Dictionary<string, object> parameters)
        {
            SqliteCommand command = new SqliteCommand(sql, myConnection);
            if (parameters != null)
            {
                foreach (var p in parameters)
                {
                    command.Parameters.Add(new SqliteParameter(p.Key, p.Value ?? DBNull.Value));
                }
            }
            return command;
        }

        private static List<string> Substitute(List<string> tokens, Dictionary<string, object> variables)
        {
            List<string> output = new List<string>();
            foreach (string t in tokens)
            {
                object value;
                if (!t.StartsWith("@") || !variables.TryGetValue(t, out value))
                {
                    output.Add(t);
                }
                else if (value == null)
                {
                    output.Add("null");
                }
                else if (value is string)
                {
                    output.Add("'" + ((string)value).Replace("'", "''") + "'");
                }
                else
                {
                    output.Add(Convert.ToString(value, CultureInfo.InvariantCulture));
                }
            }
            return output;
        }

        private static List<string> Rewrite(List<string> tokens)
        {
            List<string> output = new List<string>();
            for (int i = 0; i < tokens.Count; i++)
            {
                string token = tokens[i];
                string upper = token.ToUpperInvariant();
                if (upper == "CONVERT" && i + 1 < tokens.Count && tokens[i + 1] == "(")
                {
                    int close = Match(tokens, i + 1);
                    List<List<string>> args = Split(tokens.GetRange(i + 2, close - i - 2));
                    string type = Join(args[0]).ToLowerInvariant();
                    Match size = Regex.Match(type, @"char\s*\(\s*(\d+)\s*\)");
                    string expression = Join(Rewrite(args[1]));
                    // The style argument is ignored. A char(n) target keeps the first n stored
                    // characters, so a date in varchar(10) comes out as yyyy-MM-dd whatever style
                    // is asked for; SQL Server formats it by the style.
                    output.Add(size.Success ? "substr(" + expression + ",1," + size.Groups[1].Value + ")" : "cast(" + expression + " as " + type + ")");
                    i = close;
                    continue;
                }
                if (upper == "DATEDIFF" && i + 2 < tokens.Count && tokens[i + 1] == "(")
                {
                    output.Add(token);
                    output.Add("(");
                    output.Add("'" + tokens[i + 2] + "'");
                    i += 2;
                    continue;
                }
                if (token.StartsWith("N'")) token = token.Substring(1);
                // Quoted literals in a date form are rewritten even when they are only text; SQL
                // Server keeps a literal as written.
                if (token.StartsWith("'")) token = IsoDate(token);
                output.Add(token);
            }
            if (output.Count > 0 && output[0].ToUpperInvariant() == "SELECT")
            {
                output = AliasItems(output);
            }
            return output;
        }

        // "name=expr" items of the outer select list become "(expr) as name", and "table.column" items
        // "table.column as column", so that ORDER BY column names the select list's column, as on SQL Server.
        private static List<string> AliasItems(List<string> tokens)
        {
            int from = tokens.Count;
            int depth = 0;
            for (int i = 1; i < tokens.Count; i++)
            {
                if (tokens[i] == "(") depth++;
                else if (tokens[i] == ")") depth--;
                else if (depth == 0 && tokens[i].ToUpperInvariant() == "FROM")
                {
                    from = i;
                    break;
                }
            }
            List<string> output = new List<string> { tokens[0] };
            List<List<string>> items = Split(tokens.GetRange(1, from - 1));
            for (int i = 0; i < items.Count; i++)
            {
                List<string> item = items[i];
                if (i > 0) output.Add(",");
                if (item.Count > 2 && item[1] == "=" && Regex.IsMatch(item[0], @"^\w+$"))
                {
                    output.Add("(");
                    output.AddRange(item.Skip(2));
                    output.Add(")");
                    output.Add("as");
                    output.Add(item[0]);
                }
                else if (item.Count == 1 && Regex.IsMatch(item[0], @"^[A-Za-z_]\w*\.\w+$"))
                {
                    output.Add(item[0]);
                    output.Add("as");
                    output.Add(item[0].Substring(item[0].IndexOf('.') + 1));
                }
                else
                {
                    output.AddRange(item);
                }
            }
            output.AddRange(tokens.Skip(from));
            return output;
        }

        private static string IsoDate(string literal)
        {
            Match m = DateForm.Match(literal.Substring(1, literal.Length - 2));
            if (!m.Success) return literal;
            // A slashed date with the year last is always read month first, while SQL Server
            // follows the session's DATEFORMAT.
            bool yearFirst = m.Groups[1].Success;
            string date = string.Format("{0}-{1:00}-{2:00}", yearFirst ? m.Groups[1].Value : m.Groups[6].Value,
                int.Parse(yearFirst ? m.Groups[2].Value : m.Groups[4].Value), int.Parse(yearFirst ? m.Groups[3].Value : m.Groups[5].Value));
            if (!m.Groups[7].Success) return "'" + date + "'";
            int hour = int.Parse(m.Groups[7].Value);
            if (m.Groups[11].Value == "PM" && hour < 12) hour += 12;
            if (m.Groups[11].Value == "AM" && hour == 12) hour = 0;
            return string.Format("'{0} {1:00}:{2}:{3}{4}'", date, hour, m.Groups[8].Value, m.Groups[9].Success ? m.Groups[9].Value : "00", m.Groups[10].Value);
        }

        private static int Match(List<string> tokens, int open)
        {
            int depth = 0;
            for (int i = open; i < tokens.Count; i++)
            {
                if (tokens[i] == "(") depth++;
                else if (tokens[i] == ")" && --depth == 0) return i;
            }
            return tokens.Count - 1;
        }

        private static List<List<string>> Split(List<string> tokens)
        {
            List<List<string>> parts = new List<List<string>> { new List<string>() };
            int depth = 0;
            foreach (string token in tokens)
            {
                if (token == "(") depth++;
                else if (token == ")") depth--;
                if (token == "," && depth == 0) parts.Add(new List<string>());
                else parts[parts.Count - 1].Add(token);
            }
            return parts;
        }

        private static string Join(List<string> tokens)
        {
            return string.Join(" ", tokens);
        }

        private static List<string> Tokenize(string sql)
        {
            List<string> tokens = new List<string>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') i++;
                    continue;
                }
                int start = i;
                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
                {
                    if (c != '\'') i++;
                    i++;
                    while (i < sql.Length)
                    {
                        if (sql[i] == '\'' && i + 1 < sql.Length && sql[i + 1] == '\'')
                        {
                            i += 2;
                            continue;
                        }
                        if (sql[i] == '\'')
                        {
                            i++;
                            break;
                        }
                        i++;
                    }
                }
                else if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '.' || c > 127)
                {
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '.' || sql[i] > 127)) i++;
                }
                else if ((c == '<' || c == '>' || c == '!') && i + 1 < sql.Length && (sql[i + 1] == '=' || sql[i + 1] == '>'))
                {
                    i += 2;
                }
                else
                {
                    i++;
                }
                tokens.Add(sql.Substring(start, i - start));
            }
            return tokens;
        }

        [SqliteFunction(Name = "getdate", Arguments = 0, FuncType = FunctionType.Scalar)]
        private class GetDate : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                // Local time as text to the second; SQL Server's GETDATE returns a datetime with
                // fractions of a second.
                return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        /// <summary>Boundaries crossed between two dates, as SQL Server counts them.</summary>
        [SqliteFunction(Name = "datediff", Arguments = 3, FuncType = FunctionType.Scalar)]
        private class DateDiff : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                DateTime a, b;
                if (!DateTime.TryParse(Convert.ToString(args[1]), CultureInfo.InvariantCulture, DateTimeStyles.None, out a) ||
                    !DateTime.TryParse(Convert.ToString(args[2]), CultureInfo.InvariantCulture, DateTimeStyles.None, out b))
                {
                    return null;
                }
                // Only year and month count their own boundaries. Any other part, such as hour or
                // week, counts days here, and unreadable dates give null where SQL Server raises
                // an error.
                switch (Convert.ToString(args[0]).ToLowerInvariant())
                {
                    case "year": case "yy": case "yyyy": return b.Year - a.Year;
                    case "month": case "mm": case "m": return (b.Year - a.Year) * 12 + b.Month - a.Month;
                    default: return (long)(b.Date - a.Date).TotalDays;
                }
            }
        }

        [SqliteFunction(Name = "isnumeric", Arguments = 1, FuncType = FunctionType.Scalar)]
        private class IsNumeric : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                decimal d;
                // SQL Server's ISNUMERIC also gives 1 for currency symbols and exponent forms such
                // as 1e5, which this function rejects.
                return decimal.TryParse(Convert.ToString(args[0], CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? 1 : 0;
            }
        }
    }
}

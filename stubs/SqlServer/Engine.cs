// Stand-in for SQL Server: runs the T-SQL that ServiceAPI.Moadian and its schema.sql send on SQLite,
// rewritten for SQLite (and nothing beyond that T-SQL), one shared connection, one batch at a time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public class Result
    {
        public List<string> Columns { get; set; }
        public List<object[]> Rows { get; } = new List<object[]>();
        public int RecordsAffected { get; set; }
    }

    public class Engine
    {
        private static readonly string[] StatementStarts = { "select", "insert", "update", "declare", "create" };
        private readonly SqliteConnection connection;

        public Engine(string database)
        {
            connection = new SqliteConnection("Data Source=" + database);
            connection.Open();
            connection.CreateFunction("ReturnDateServer", ReturnDateServer);
        }

        // The schema's dbo.ReturnDateServer(): today's date in the Solar Hijri calendar, yyyy/MM/dd.
        public static string ReturnDateServer()
        {
            var calendar = new PersianCalendar();
            var now = DateTime.Now;
            return $"{calendar.GetYear(now):0000}/{calendar.GetMonth(now):00}/{calendar.GetDayOfMonth(now):00}";
        }

        public List<Result> Run(string batch)
        {
            var results = new List<Result>();
            // A CREATE FUNCTION batch is dropped with no results, whereas SQL Server would create
            // the function; ReturnDateServer is registered in the constructor instead.
            if (Regex.IsMatch(batch, @"^\s*create\s+function\b", RegexOptions.IgnoreCase))
            {
                return results;
            }

            lock (connection)
            {
                var variables = new Dictionary<string, object>();
                foreach (var statement in Split(batch))
                {
                    var sql = Rewrite(statement);
                    // Only DECLARE with an initializer is handled: the value is selected and kept
                    // for later statements in the batch, and the declared type is ignored, whereas
                    // SQL Server converts the value to it.
                    var declare = Regex.Match(sql, @"^\s*declare\s+(@\w+)\s+\w+\s*=(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = declare.Success ? "select " + declare.Groups[2].Value : sql;
                        foreach (var variable in variables.Where(v => Regex.IsMatch(command.CommandText, v.Key + @"\b")))
                        {
                            command.Parameters.AddWithValue(variable.Key, variable.Value);
                        }

                        using (var reader = command.ExecuteReader())
                        {
                            if (declare.Success)
                            {
                                variables[declare.Groups[1].Value] = reader.Read() ? reader.GetValue(0) : DBNull.Value;
                                continue;
                            }

                            var result = new Result();
                            if (reader.FieldCount > 0)
                            {
                                result.Columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                                while (reader.Read())
                                {
                                    var row = new object[reader.FieldCount];
                                    reader.GetValues(row);
                                    result.Rows.Add(row);
                                }
                            }

                            reader.Close();
                            result.RecordsAffected = reader.RecordsAffected;
                            results.Add(result);
                        }
                    }
                }
            }

            return results;
        }

        // T-SQL needs no semicolons: a statement ends where the next one starts at the top level.
        private static List<string> Split(string batch)
        {
            var statements = new List<string>();
            var current = new StringBuilder();
            int depth = 0;
            string lastWord = null;
            for (int i = 0; i < batch.Length; i++)
            {
                char c = batch[i];
                int end = i + 1;
                if (c == '\'' || c == '[')
                {
                    char close = c == '[' ? ']' : '\'';
                    end = batch.IndexOf(close, i + 1) + 1;
                    while (c == '\'' && end > 0 && end < batch.Length && batch[end] == '\'')
                    {
                        end = batch.IndexOf(close, end + 1) + 1;
                    }
                }
                else if (c == '-' && i + 1 < batch.Length && batch[i + 1] == '-')
                {
                    end = batch.IndexOf('\n', i);
                }
                else if (char.IsLetter(c) && (i == 0 || !char.IsLetterOrDigit(batch[i - 1]) && batch[i - 1] != '_' && batch[i - 1] != '@' && batch[i - 1] != '.'))
                {
                    while (end < batch.Length && (char.IsLetterOrDigit(batch[end]) || batch[end] == '_'))
                    {
                        end++;
                    }

                    var word = batch.Substring(i, end - i).ToLowerInvariant();
                    if (depth == 0 && lastWord != "as" && StatementStarts.Contains(word) && current.ToString().Trim().Length > 0)
                    {
                        statements.Add(current.ToString());
                        current.Clear();
                    }

                    lastWord = word;
                }
                else
                {
                    depth += c == '(' ? 1 : c == ')' ? -1 : 0;
                    if (c == ';' && depth == 0)
                    {
                        statements.Add(current.ToString());
                        current.Clear();
                        continue;
                    }
                }

                end = end <= i ? batch.Length : end;
                current.Append(batch, i, end - i);
                i = end - 1;
            }

            statements.Add(current.ToString());
            return statements.Where(s => s.Trim().Length > 0).ToList();
        }

        private static string Rewrite(string sql)
        {
            sql = Regex.Replace(sql, @"\bdbo\.", string.Empty, RegexOptions.IgnoreCase);
            // SQLite's ifnull returns whichever argument it picks unchanged, whereas SQL Server's
            // ISNULL converts the result to the type of its first argument.
            sql = Regex.Replace(sql, @"\bisnull\s*\(", "ifnull(", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bint\s+identity\s*\(\s*1\s*,\s*1\s*\)", "integer", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bcast\s*\(\s*convert\s*\(\s*time\s*,\s*getdate\s*\(\s*\)\s*\)\s*as\s+nvarchar\s*\(\s*(\d+)\s*\)\s*\)",
                m => "'" + DateTime.Now.ToString("HH:mm:ss.fffffff").Substring(0, Math.Min(16, int.Parse(m.Groups[1].Value))) + "'", RegexOptions.IgnoreCase);
            // TOP becomes LIMIT only right after the statement's opening SELECT; a TOP in a
            // subquery reaches SQLite unchanged.
            var top = Regex.Match(sql, @"^\s*select\s+top\s+(\d+)\b", RegexOptions.IgnoreCase);
            return top.Success ? "select" + sql.Substring(top.Length) + " limit " + top.Groups[1].Value : sql;
        }
    }
}

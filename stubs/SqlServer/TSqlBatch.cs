// Stand-in for SQL Server (a server no package can stand for), used by the tests and the example:
// runs a T-SQL batch statement by statement on SQLite, translating only the forms DataProvider sends
// (variables, IF/ELSE blocks, catalog checks, ISNULL, string +, N'' literals, [dbo]. names, ALTER TABLE forms).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	internal sealed class TSqlBatch
	{
		public enum SqlType { Int, BigInt, Float, DateTime, NVarChar }

		public sealed class Column { public string Name; public SqlType Type; public int Length; }

		/// <summary>One statement's answer: a result set (Columns and Rows) and/or a row count.</summary>
		public sealed class Result { public List<Column> Columns; public List<object[]> Rows; public long? Count; }

		public sealed class SqlError : Exception
		{
			public readonly int Number;
			public SqlError(int number, string message) : base(message) { Number = number; }
		}

		private const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

		private readonly SqliteConnection _db;
		private readonly Dictionary<string, object> _vars;
		private readonly List<Result> _results;

		private TSqlBatch(SqliteConnection db, Dictionary<string, object> vars, List<Result> results)
		{
			_db = db; _vars = vars; _results = results;
		}

		public static void Run(SqliteConnection db, string sql, IDictionary<string, object> parameters, List<Result> results)
		{
			var vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			if (parameters != null) foreach (var p in parameters) vars[p.Key] = p.Value;
			var batch = new TSqlBatch(db, vars, results);
			var parser = new Parser(Tokenize(sql));
			try
			{
				// Any error ends the batch here, and the statements before it stay applied. SQL
				// Server goes on to the next statement after many statement-level errors, such as
				// a duplicate key.
				foreach (var statement in parser.ParseAll()) batch.Execute(statement);
			}
			catch (SqliteException e)
			{
				string m = string.Join(": ", e.Message.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0 && x != "SQLite error").Distinct());
				// SQLite's message is kept, and only these five kinds get the number SQL Server
				// would give: invalid object, object exists, invalid column, duplicate key and
				// NULL into NOT NULL. Any other failure comes back as 50000.
				int number = m.Contains("no such table") ? 208 : m.Contains("already exists") ? 2714 : m.Contains("no such column") ? 207
					: m.Contains("UNIQUE constraint") ? 2627 : m.Contains("NOT NULL constraint") ? 515 : 50000;
				throw new SqlError(number, m);
			}
		}

		// ---------------------------------------------------------------- tokens

		private enum Kind { Word, Quoted, Str, Num, Var, Sym }

		private sealed class Tok
		{
			public Kind Kind;
			public string Text; // Str: the content between the quotes, '' escapes kept
			public bool Is(string word) => (Kind == Kind.Word || Kind == Kind.Quoted) && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
			public bool IsSym(string s) => Kind == Kind.Sym && Text == s;
			public string Value => Kind == Kind.Str ? Text.Replace("''", "'") : Text;
		}

		private static List<Tok> Tokenize(string sql)
		{
			var tokens = new List<Tok>();
			int i = 0, n = sql.Length;
			while (i < n)
			{
				char c = sql[i];
				if (char.IsWhiteSpace(c)) { i++; continue; }
				if (c == '-' && i + 1 < n && sql[i + 1] == '-') { while (i < n && sql[i] != '\n') i++; continue; }
				if (c == '/' && i + 1 < n && sql[i + 1] == '*')
				{
					int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
					i = end < 0 ? n : end + 2;
					continue;
				}
				if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\''))
				{
					int start = sql.IndexOf('\'', i) + 1, j = start;
					while (j < n && !(sql[j] == '\'' && (j + 1 >= n || sql[j + 1] != '\''))) j += sql[j] == '\'' ? 2 : 1;
					tokens.Add(new Tok { Kind = Kind.Str, Text = sql.Substring(start, Math.Min(j, n) - start) });
					i = j + 1;
					continue;
				}
				if (c == '[' || c == '"')
				{
					char close = c == '[' ? ']' : '"';
					var sb = new StringBuilder();
					int j = i + 1;
					while (j < n && !(sql[j] == close && (j + 1 >= n || sql[j + 1] != close))) { sb.Append(sql[j]); j += sql[j] == close ? 2 : 1; }
					tokens.Add(new Tok { Kind = Kind.Quoted, Text = sb.ToString() });
					i = j + 1;
					continue;
				}
				if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
				{
					int j = i + 1;
					while (j < n && (char.IsLetterOrDigit(sql[j]) || "_@#$".IndexOf(sql[j]) >= 0)) j++;
					tokens.Add(new Tok { Kind = c == '@' ? Kind.Var : Kind.Word, Text = sql.Substring(i, j - i) });
					i = j;
					continue;
				}
				if (char.IsDigit(c))
				{
					int j = i + 1;
					while (j < n && (char.IsDigit(sql[j]) || sql[j] == '.')) j++;
					tokens.Add(new Tok { Kind = Kind.Num, Text = sql.Substring(i, j - i) });
					i = j;
					continue;
				}
				string two = i + 1 < n ? sql.Substring(i, 2) : "";
				if (two == "<>" || two == "<=" || two == ">=" || two == "!=") { tokens.Add(new Tok { Kind = Kind.Sym, Text = two }); i += 2; continue; }
				tokens.Add(new Tok { Kind = Kind.Sym, Text = c.ToString() });
				i++;
			}
			return tokens;
		}

		// ---------------------------------------------------------------- statements

		private abstract class Stmt { }
		private sealed class Simple : Stmt { public List<Tok> Toks; }
		private sealed class Block : Stmt { public List<Stmt> Body = new List<Stmt>(); }
		private sealed class IfStmt : Stmt { public List<Tok> Condition; public Stmt Then, Else; }

		private static readonly HashSet<string> StatementWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{ "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "ELSE", "BEGIN", "END", "CREATE", "ALTER", "DROP" };

		private sealed class Parser
		{
			private readonly List<Tok> _t;
			private int _p;

			public Parser(List<Tok> tokens) { _t = tokens; }

			private bool StartsStatement(Tok t) => t.Kind == Kind.Word && StatementWords.Contains(t.Text);

			public List<Stmt> ParseAll()
			{
				var list = new List<Stmt>();
				while (_p < _t.Count) { var s = ParseOne(); if (s != null) list.Add(s); }
				return list;
			}

			private Stmt ParseOne()
			{
				var first = _t[_p];
				if (first.IsSym(";")) { _p++; return null; }
				if (first.Kind == Kind.Word && first.Is("IF"))
				{
					_p++;
					int start = _p, depth = 0;
					while (_p < _t.Count && !(depth == 0 && StartsStatement(_t[_p])))
					{
						if (_t[_p].IsSym("(")) depth++; else if (_t[_p].IsSym(")")) depth--;
						_p++;
					}
					var s = new IfStmt { Condition = _t.GetRange(start, _p - start) };
					if (_p >= _t.Count) throw new SqlError(102, "Incorrect syntax near the end of the batch (IF without a statement).");
					s.Then = ParseOne();
					if (_p < _t.Count && _t[_p].Is("ELSE")) { _p++; s.Else = ParseOne(); }
					return s;
				}
				if (first.Kind == Kind.Word && first.Is("BEGIN"))
				{
					_p++;
					var block = new Block();
					while (_p < _t.Count && !_t[_p].Is("END")) { var s = ParseOne(); if (s != null) block.Body.Add(s); }
					if (_p >= _t.Count) throw new SqlError(102, "Incorrect syntax: BEGIN without END.");
					_p++;
					return block;
				}
				if (first.Kind == Kind.Word && (first.Is("END") || first.Is("ELSE")))
					throw new SqlError(156, "Incorrect syntax near the keyword '" + first.Text + "'.");
				int begin = _p++, level = 0;
				bool setAllowed = first.Is("UPDATE"), alterAllowed = first.Is("ALTER");
				while (_p < _t.Count)
				{
					var t = _t[_p];
					if (level == 0 && t.IsSym(";")) break;
					if (level == 0 && StartsStatement(t))
					{
						if (setAllowed && t.Is("SET")) setAllowed = false;
						else if (alterAllowed && t.Is("ALTER") && _p + 1 < _t.Count && _t[_p + 1].Is("COLUMN")) alterAllowed = false;
						else break;
					}
					if (t.IsSym("(")) level++; else if (t.IsSym(")")) level--;
					_p++;
				}
				return new Simple { Toks = _t.GetRange(begin, _p - begin) };
			}
		}

		private void Execute(Stmt statement)
		{
			switch (statement)
			{
				case Block b:
					foreach (var s in b.Body) Execute(s);
					break;
				case IfStmt i:
					if (Condition(i.Condition)) Execute(i.Then);
					else if (i.Else != null) Execute(i.Else);
					break;
				case Simple s:
					ExecuteSimple(s.Toks);
					break;
			}
		}

		private void ExecuteSimple(List<Tok> t)
		{
			string verb = t[0].Kind == Kind.Word ? t[0].Text.ToUpperInvariant() : "";
			switch (verb)
			{
				case "DECLARE":
					foreach (var part in SplitTopLevel(t, 1, t.Count, ","))
					{
						if (part.Count == 0 || part[0].Kind != Kind.Var) throw new SqlError(102, "Incorrect syntax near 'DECLARE'.");
						int eq = part.FindIndex(x => x.IsSym("="));
						// The declared type is skipped, so the variable holds whatever SQLite's
						// SELECT returns, where SQL Server would convert the value to that type;
						// DECLARE @n INT = '5' keeps the text '5' here.
						_vars[part[0].Text] = eq < 0 ? DBNull.Value : Scalar("SELECT " + Sql(part, eq + 1, part.Count));
					}
					break;
				case "SET":
					if (t.Count < 4 || t[1].Kind != Kind.Var || !t[2].IsSym("=")) throw new SqlError(102, "Incorrect syntax near 'SET'.");
					RequireDeclared(t[1]);
					_vars[t[1].Text] = Scalar("SELECT " + Sql(t, 3, t.Count));
					break;
				case "SELECT":
					if (t.Count > 2 && t[1].Kind == Kind.Var && t[2].IsSym("=")) AssignFromSelect(t);
					else _results.Add(Query(Sql(t, 0, t.Count)));
					break;
				case "INSERT":
				case "UPDATE":
				case "DELETE":
					_results.Add(new Result { Count = NonQuery(Sql(t, 0, t.Count)) });
					break;
				case "CREATE":
				case "DROP":
					NonQuery(Sql(t, 0, t.Count));
					_results.Add(new Result());
					break;
				case "ALTER":
					AlterTable(t);
					_results.Add(new Result());
					break;
				// Any other statement, such as EXEC, WHILE or TRUNCATE TABLE, is refused here with
				// 102, though SQL Server runs it.
				default:
					throw new SqlError(102, "Incorrect syntax near '" + t[0].Text + "' (not a form the stand-in translates).");
			}
		}

		/// <summary>SELECT @a = col, @b = col FROM ...: each row assigns in turn, so the last row wins; no row leaves the variables as they were.</summary>
		private void AssignFromSelect(List<Tok> t)
		{
			int from = IndexTopLevel(t, 1, "FROM");
			var targets = new List<Tok>();
			var expressions = new List<string>();
			foreach (var item in SplitTopLevel(t, 1, from < 0 ? t.Count : from, ","))
			{
				if (item.Count < 3 || item[0].Kind != Kind.Var || !item[1].IsSym("=")) throw new SqlError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
				RequireDeclared(item[0]);
				targets.Add(item[0]);
				expressions.Add(Sql(item, 2, item.Count));
			}
			string sql = "SELECT " + string.Join(", ", expressions) + (from < 0 ? "" : " " + Sql(t, from, t.Count));
			long count = 0;
			using (var cmd = Command(sql))
			using (var reader = cmd.ExecuteReader())
			{
				while (reader.Read())
				{
					count++;
					for (int i = 0; i < targets.Count; i++) _vars[targets[i].Text] = reader.GetValue(i);
				}
			}
			_results.Add(new Result { Count = count });
		}

		private void RequireDeclared(Tok variable)
		{
			if (!_vars.ContainsKey(variable.Text)) throw new SqlError(137, "Must declare the scalar variable \"" + variable.Text + "\".");
		}

		// ---------------------------------------------------------------- IF conditions and the catalog

		private bool Condition(List<Tok> t)
		{
			var sql = new StringBuilder();
			int i = 0, start = 0;
			while (i < t.Count)
			{
				if (t[i].Is("EXISTS") && t[i].Kind == Kind.Word && i + 1 < t.Count && t[i + 1].IsSym("("))
				{
					int close = MatchingParen(t, i + 1);
					var inner = t.GetRange(i + 2, close - i - 2);
					sql.Append(Sql(t, start, i)).Append(" EXISTS (").Append(CatalogQuery(inner) ?? Sql(inner, 0, inner.Count)).Append(") ");
					i = start = close + 1;
				}
				else i++;
			}
			sql.Append(Sql(t, start, t.Count));
			return Convert.ToInt64(Scalar("SELECT CASE WHEN " + sql + " THEN 1 ELSE 0 END")) == 1;
		}

		/// <summary>
		/// The subqueries over dbo.sysobjects (is there a user table OBJECT_ID names?) and over sys.columns, optionally
		/// joined with sys.types (has that table the column, of that type?), asked of SQLite's own catalog.
		/// </summary>
		private static string CatalogQuery(List<Tok> t)
		{
			bool sysobjects = t.Any(x => x.Is("sysobjects"));
			bool columns = t.Where((x, i) => x.Is("columns") && i >= 2 && t[i - 1].IsSym(".") && t[i - 2].Is("sys")).Any();
			if (!sysobjects && !columns) return null;
			string table = null;
			for (int i = 0; i + 2 < t.Count; i++)
			{
				if (t[i].Is("OBJECT_ID") && t[i + 1].IsSym("(") && t[i + 2].Kind == Kind.Str)
					table = t[i + 2].Value.Replace("[", "").Replace("]", "").Split('.').Last();
			}
			if (table == null) throw new SqlError(102, "The stand-in reads catalog checks only with OBJECT_ID(N'name').");
			// Only the table name from OBJECT_ID counts: its schema and any further conditions of
			// the subquery are ignored, where SQL Server would apply them.
			if (sysobjects) return "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = " + Literal(table) + " COLLATE NOCASE";

			string typesAlias = null, column = null, type = null;
			for (int i = 0; i + 3 < t.Count; i++)
			{
				if (t[i].Is("sys") && t[i + 1].IsSym(".") && t[i + 2].Is("types") && t[i + 3].Kind == Kind.Word && !t[i + 3].Is("ON")) typesAlias = t[i + 3].Text;
			}
			for (int i = 0; i + 2 < t.Count; i++)
			{
				if (!t[i].Is("name") || !t[i + 1].IsSym("=") || t[i + 2].Kind != Kind.Str) continue;
				string qualifier = i >= 2 && t[i - 1].IsSym(".") ? t[i - 2].Text : null;
				if (qualifier != null && typesAlias != null && qualifier.Equals(typesAlias, StringComparison.OrdinalIgnoreCase)) type = t[i + 2].Value;
				else column = t[i + 2].Value;
			}
			if (column == null) throw new SqlError(102, "The stand-in reads sys.columns checks only with name = N'column'.");
			string sql = "SELECT 1 FROM pragma_table_info(" + Literal(table) + ") WHERE name = " + Literal(column) + " COLLATE NOCASE";
			if (type != null)
				sql += " AND (lower(replace(type, ' ', '')) = lower(" + Literal(type) + ") OR lower(replace(type, ' ', '')) LIKE lower(" + Literal(type + "(%") + "))";
			return sql;
		}

		// ---------------------------------------------------------------- ALTER TABLE

		private void AlterTable(List<Tok> t)
		{
			if (t.Count < 4 || !t[1].Is("TABLE")) throw new SqlError(102, "Incorrect syntax near 'ALTER'.");
			int action = 2;
			while (action < t.Count && !(t[action].Kind == Kind.Word && (t[action].Is("ADD") || t[action].Is("ALTER") || t[action].Is("DROP")))) action++;
			if (action >= t.Count || action == 2) throw new SqlError(102, "Incorrect syntax near 'ALTER TABLE'.");
			string table = t[action - 1].Text;
			var rest = t.GetRange(action + 1, t.Count - action - 1);

			if (t[action].Is("ADD") && rest.Count > 0 && rest[0].Is("CONSTRAINT"))
			{
				// SQLite cannot add a primary key to a table: a unique index over the key's columns keeps its rule.
				int open = rest.FindIndex(x => x.IsSym("("));
				bool key = rest.Any(x => x.Is("PRIMARY")) || rest.Any(x => x.Is("UNIQUE"));
				if (rest.Count < 2 || open < 0 || !key) throw new SqlError(102, "The stand-in adds only PRIMARY KEY and UNIQUE constraints.");
				int close = MatchingParen(rest, open);
				// A PRIMARY KEY added this way does not make its columns NOT NULL. The unique
				// index also admits several rows with NULL in a key column, where a SQL Server
				// unique constraint admits only one.
				NonQuery("CREATE UNIQUE INDEX " + Name(rest[1].Text) + " ON " + Name(table) + " (" + Sql(rest, open + 1, close) + ")");
			}
			else if (t[action].Is("ADD"))
			{
				NonQuery("ALTER TABLE " + Name(table) + " ADD COLUMN " + Sql(rest, 0, rest.Count));
			}
			else if (t[action].Is("ALTER") && rest.Count >= 3 && rest[0].Is("COLUMN"))
			{
				int nullability = rest.FindIndex(2, x => x.Is("NULL") || x.Is("NOT"));
				string type = Sql(rest, 2, nullability < 0 ? rest.Count : nullability);
				bool notNull = nullability >= 0 && rest[nullability].Is("NOT");
				AlterColumn(table, rest[1].Text, type, notNull);
			}
			else
			{
				NonQuery("ALTER TABLE " + Name(table) + " " + Sql(t, action, t.Count));
			}
		}

		/// <summary>
		/// SQLite cannot change a column's type in place: the table is rebuilt with the new type and its rows and
		/// indexes are copied over. As in SQL Server, the column is nullable unless NOT NULL is given.
		/// </summary>
		private void AlterColumn(string table, string column, string type, bool notNull)
		{
			var definitions = new List<string>();
			var names = new List<string>();
			var key = new SortedDictionary<long, string>();
			bool found = false;
			using (var cmd = Command("SELECT name, type, \"notnull\", dflt_value, pk FROM pragma_table_info(" + Literal(table) + ")"))
			using (var r = cmd.ExecuteReader())
			{
				while (r.Read())
				{
					string name = r.GetString(0);
					bool target = name.Equals(column, StringComparison.OrdinalIgnoreCase);
					found |= target;
					string definition = Name(name) + " " + (target ? type : r.GetString(1));
					if (target ? notNull : Convert.ToInt64(r.GetValue(2)) != 0) definition += " NOT NULL";
					if (!target && !r.IsDBNull(3)) definition += " DEFAULT " + Convert.ToString(r.GetValue(3), CultureInfo.InvariantCulture);
					if (Convert.ToInt64(r.GetValue(4)) > 0) key[Convert.ToInt64(r.GetValue(4))] = Name(name);
					definitions.Add(definition);
					names.Add(Name(name));
				}
			}
			if (definitions.Count == 0) throw new SqlError(4902, "Cannot find the object \"" + table + "\" because it does not exist.");
			if (!found) throw new SqlError(4924, "ALTER TABLE ALTER COLUMN failed because column '" + column + "' does not exist in table '" + table + "'.");
			if (key.Count > 0) definitions.Add("PRIMARY KEY (" + string.Join(", ", key.Values) + ")");

			var indexes = new List<string>();
			using (var cmd = Command("SELECT sql FROM sqlite_master WHERE type = 'index' AND sql IS NOT NULL AND tbl_name = " + Literal(table) + " COLLATE NOCASE"))
			using (var r = cmd.ExecuteReader())
			{
				while (r.Read()) indexes.Add(r.GetString(0));
			}
			string temporary = Name("standin_rebuild_" + table), columnList = string.Join(", ", names);
			using (var transaction = _db.BeginTransaction())
			{
				NonQuery("CREATE TABLE " + temporary + " (" + string.Join(", ", definitions) + ")");
				// Rows are copied without being checked against the new type, since SQLite keeps a
				// value that does not fit, such as text in an INT column. SQL Server fails the
				// ALTER COLUMN when a value can't be converted.
				NonQuery("INSERT INTO " + temporary + " (" + columnList + ") SELECT " + columnList + " FROM " + Name(table));
				NonQuery("DROP TABLE " + Name(table));
				NonQuery("ALTER TABLE " + temporary + " RENAME TO " + Name(table));
				foreach (var index in indexes) NonQuery(index);
				transaction.Commit();
			}
		}

		// ---------------------------------------------------------------- translation to SQLite

		/// <summary>
		/// Translates tokens [from, to) to SQLite: N'' literals, [names], dbo. prefixes dropped, ISNULL, + next to a
		/// string literal becomes ||, INSERT without INTO, ON [PRIMARY] and CLUSTERED dropped; @names stay parameters.
		/// </summary>
		private static string Sql(List<Tok> t, int from, int to)
		{
			var sb = new StringBuilder();
			for (int i = from; i < to; i++)
			{
				var tok = t[i];
				string text;
				if ((tok.Kind == Kind.Word || tok.Kind == Kind.Quoted) && tok.Is("dbo") && i + 1 < to && t[i + 1].IsSym(".")) { i++; continue; }
				if (tok.Kind == Kind.Word && tok.Is("ON") && i + 1 < to && t[i + 1].Is("PRIMARY")) { i++; continue; }
				if (tok.Kind == Kind.Word && (tok.Is("CLUSTERED") || tok.Is("NONCLUSTERED"))) continue;
				switch (tok.Kind)
				{
					case Kind.Word:
						text = tok.Is("ISNULL") ? "IFNULL"
							: tok.Is("INSERT") && !(i + 1 < to && t[i + 1].Is("INTO")) ? "INSERT INTO"
							: tok.Text;
						break;
					case Kind.Quoted: text = Name(tok.Text); break;
					case Kind.Str: text = "'" + tok.Text + "'"; break;
					case Kind.Sym:
						bool stringNeighbour = (i > from && t[i - 1].Kind == Kind.Str) || (i + 1 < to && t[i + 1].Kind == Kind.Str);
						// Only a + beside a string literal becomes ||. Between two string columns
						// or variables it stays +, which SQLite treats as numeric addition, unlike
						// SQL Server's string concatenation.
						text = tok.Text == "+" && stringNeighbour ? "||" : tok.Text;
						break;
					default: text = tok.Text; break;
				}
				bool tight = sb.Length == 0 || tok.IsSym(")") || tok.IsSym(",") || tok.IsSym(".") || tok.IsSym("(")
					|| (i > from && (t[i - 1].IsSym("(") || t[i - 1].IsSym(".")));
				if (!tight) sb.Append(' ');
				sb.Append(text);
			}
			return sb.ToString();
		}

		private static string Name(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

		private static string Literal(string value) => "'" + value.Replace("'", "''") + "'";

		private static int MatchingParen(List<Tok> t, int open)
		{
			int depth = 0;
			for (int i = open; i < t.Count; i++)
			{
				if (t[i].IsSym("(")) depth++;
				else if (t[i].IsSym(")") && --depth == 0) return i;
			}
			throw new SqlError(102, "Incorrect syntax: unbalanced parentheses.");
		}

		private static int IndexTopLevel(List<Tok> t, int from, string word)
		{
			int depth = 0;
			for (int i = from; i < t.Count; i++)
			{
				if (t[i].IsSym("(")) depth++;
				else if (t[i].IsSym(")")) depth--;
				else if (depth == 0 && t[i].Kind == Kind.Word && t[i].Is(word)) return i;
			}
			return -1;
		}

		private static List<List<Tok>> SplitTopLevel(List<Tok> t, int from, int to, string separator)
		{
			var parts = new List<List<Tok>> { new List<Tok>() };
			int depth = 0;
			for (int i = from; i < to; i++)
			{
				if (t[i].IsSym("(")) depth++;
				else if (t[i].IsSym(")")) depth--;
				if (depth == 0 && t[i].IsSym(separator)) parts.Add(new List<Tok>());
				else parts[parts.Count - 1].Add(t[i]);
			}
			return parts;
		}

		// ---------------------------------------------------------------- running on SQLite

		/// <summary>A command with every @name of the text bound from the batch's parameters and variables.</summary>
		private SqliteCommand Command(string sql)
		{
			var cmd = new SqliteCommand(sql, _db);
			var seen = new HashSet<string>(StringComparer.Ordinal);
			foreach (var tok in Tokenize(sql).Where(x => x.Kind == Kind.Var))
			{
				if (!seen.Add(tok.Text)) continue;
				RequireDeclared(tok);
				object value = _vars[tok.Text];
				if (value is DateTime d) value = d.ToString(DateFormat, CultureInfo.InvariantCulture);
				else if (value is bool b) value = b ? 1 : 0;
				cmd.Parameters.Add(new SqliteParameter(tok.Text, value ?? DBNull.Value));
			}
			return cmd;
		}

		private long NonQuery(string sql)
		{
			using (var cmd = Command(sql)) return cmd.ExecuteNonQuery();
		}

		private object Scalar(string sql)
		{
			using (var cmd = Command(sql))
			using (var reader = cmd.ExecuteReader())
			{
				return reader.Read() ? reader.GetValue(0) : DBNull.Value;
			}
		}

		private Result Query(string sql)
		{
			var result = new Result { Columns = new List<Column>(), Rows = new List<object[]>() };
			var declared = new List<string>();
			using (var cmd = Command(sql))
			using (var reader = cmd.ExecuteReader())
			{
				for (int i = 0; i < reader.FieldCount; i++)
				{
					result.Columns.Add(new Column { Name = reader.GetName(i) });
					declared.Add(reader.GetDataTypeName(i) ?? "");
				}
				while (reader.Read())
				{
					var row = new object[reader.FieldCount];
					for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
					result.Rows.Add(row);
				}
			}
			for (int i = 0; i < result.Columns.Count; i++) Type(result.Columns[i], declared[i], result.Rows, i);
			result.Count = result.Rows.Count;
			return result;
		}

		/// <summary>The column's SQL Server type, from the declared type of the table column (or, for an expression, from its values); values are converted to it.</summary>
		private static void Type(Column c, string declared, List<object[]> rows, int i)
		{
			string d = declared.Replace(" ", "").ToUpperInvariant();
			var values = rows.Select(r => r[i]).Where(v => !(v is DBNull)).ToList();
			// BIT, SMALLINT and TINYINT columns are reported as int, and REAL as float, not as SQL
			// Server's own bit, smallint, tinyint and real types. DECIMAL and MONEY columns fall
			// through to the value checks below and come back as int, bigint, float or nvarchar.
			if (d.StartsWith("BIGINT") || d == "INTEGER") c.Type = SqlType.BigInt;
			else if (d.StartsWith("INT") || d.StartsWith("SMALLINT") || d.StartsWith("TINYINT") || d.StartsWith("BIT")) c.Type = SqlType.Int;
			else if (d.StartsWith("FLOAT") || d.StartsWith("REAL") || d.StartsWith("DOUBLE")) c.Type = SqlType.Float;
			else if (d.StartsWith("DATE") || d.StartsWith("SMALLDATETIME")) c.Type = SqlType.DateTime;
			else if (d.Contains("CHAR") || d.Contains("TEXT")) c.Type = SqlType.NVarChar;
			else if (values.Count > 0 && values.All(v => v is long || v is int))
				c.Type = values.All(v => Convert.ToInt64(v) >= int.MinValue && Convert.ToInt64(v) <= int.MaxValue) ? SqlType.Int : SqlType.BigInt;
			else if (values.Count > 0 && values.All(v => v is double || v is long || v is int)) c.Type = SqlType.Float;
			else if (values.Count > 0 && values.All(v => v is DateTime)) c.Type = SqlType.DateTime;
			else if (values.Count == 0 && d.Length == 0) c.Type = SqlType.Int;
			else c.Type = SqlType.NVarChar;

			foreach (var row in rows)
			{
				object v = row[i];
				if (v is DBNull) continue;
				switch (c.Type)
				{
					case SqlType.Int: row[i] = Convert.ToInt32(v, CultureInfo.InvariantCulture); break;
					case SqlType.BigInt: row[i] = Convert.ToInt64(v, CultureInfo.InvariantCulture); break;
					case SqlType.Float: row[i] = Convert.ToDouble(v, CultureInfo.InvariantCulture); break;
					case SqlType.DateTime: row[i] = v is DateTime dt ? dt : DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture); break;
					default: row[i] = v is double f ? f.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture); break;
				}
			}
			if (c.Type == SqlType.NVarChar)
			{
				int open = d.IndexOf('('), close = d.IndexOf(')');
				int length = open > 0 && close > open && int.TryParse(d.Substring(open + 1, close - open - 1), out int n) ? n : 4000;
				int longest = rows.Select(r => r[i] as string).Where(s => s != null).Select(s => s.Length).DefaultIfEmpty(0).Max();
				c.Length = Math.Max(1, Math.Max(length, longest));
			}
		}
	}
}

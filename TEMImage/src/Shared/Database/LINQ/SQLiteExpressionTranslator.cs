/*
 * Turns a LINQ expression tree over a SQLite-backed queryable into one SQL statement plus a
 * projector delegate that builds each result object from a reader row. Query-operator calls are
 * recognised by method name: each first translates its source argument recursively, which yields a
 * whole-row SELECT at the root queryable. It then rewrites that SQL text by splitting it into its
 * WHERE, ORDER BY and LIMIT segments and splicing new clauses in before the closing semicolon.
 * Predicates, projections and key selectors are translated bottom-up through a shared stack of SQL
 * fragments, where each handled node pops its children's fragments and pushes its own. The
 * statement, projector, table name and fragment stack are instance fields rewritten at every
 * level, so one instance handles one translation at a time.
 */
using System.Collections;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using TEMImage.Shared.Database.Attributes;
using TEMImage.Shared.Database.Converters;
using TEMImage.Shared.Database.Types;
using ValueTuple = System.ValueTuple;

namespace TEMImage.Shared.Database.LINQ;

/// <summary>
/// Fragment translation and query translation share this visitor's fields, so a nested call to
/// Translate from inside a handler overwrites _sql and _projector; each operator handler therefore
/// captures the returned pair before building its own statement.
/// </summary>
public class SQLiteExpressionTranslator : ExpressionVisitor {
	/// <summary>
	/// SQL fragments for scalar expressions. Handled nodes push one fragment, which the enclosing
	/// node pops, so children must be visited in the order their fragments are later popped.
	/// Constants of the queryable type push nothing, because the table is already named in _sql.
	/// </summary>
	private Stack<string> _parts = new Stack<string>();
	/// <summary>
	/// Turns a reader row into a result object; each operator handler replaces it, e.g. with a
	/// single-column converter for Select or GetInt32(0) for Count.
	/// </summary>
	private Func<SQLiteDataReader, Type, object> _projector = DefaultProjector(string.Empty);
	/// <summary>
	/// The statement built so far. Every generated statement is expected to end in ';', which the
	/// clause splicing and ExtractClauses depend on.
	/// </summary>
	private string _sql = string.Empty;
	/// <summary>
	/// Used to qualify a column named value, and the column passed to the list checks, since
	/// SQLite's json_each table-valued function exposes its own value column inside the generated
	/// subqueries.
	/// </summary>
	private string _tableName = string.Empty;

	/// <summary>
	/// Copies an expression tree with one parameter swapped for another expression; Any uses it to
	/// inline each item of an in-memory collection as a constant.
	/// </summary>
	private class ReplaceParameterVisitor : ExpressionVisitor {
		private readonly ParameterExpression _param;
		private readonly Expression _replacement;

		public ReplaceParameterVisitor(ParameterExpression param, Expression replacement) {
			_param = param;
			_replacement = replacement;
		}

		protected override Expression VisitParameter(ParameterExpression node) {
			// Matches by node identity, so a different parameter with the same name is left in
			// place.
			if (node == _param) {
				return _replacement;
			}
			return base.VisitParameter(node);
		}
	}

	/// <summary>
	/// Translates a full query. The whole-row SELECT set here survives when the expression is just
	/// the source queryable, because VisitConstant adds nothing for it. Each operator handler calls
	/// this on its own source argument and rewrites the returned SQL. Example: for
	/// q.Where(p).Take(5), the Take handler gets 'SELECT * FROM T WHERE (...);' from this and
	/// appends the LIMIT.
	/// </summary>
	public (string Sql, Func<SQLiteDataReader, Type, object> Projector) Translate(Expression expression,
		string tableName) {
		_sql = $"SELECT {RowColumns(RowType(expression))} FROM {tableName};";
		_projector = DefaultProjector(tableName);
		_tableName = tableName;
		Visit(expression);
		return (_sql, _projector);
	}

	/// <summary>
	/// Translates a lone scalar expression and returns the fragment it leaves on the stack;
	/// Stack.Pop throws InvalidOperationException if the expression pushed nothing.
	/// </summary>
	public string Translate(Expression expression) {
		Visit(expression);
		return _parts.Pop();
	}

	/// <summary>
	/// Left is visited before right, and each is popped straight after it is produced, so the two
	/// fragments cannot be swapped.
	/// </summary>
	protected override Expression VisitBinary(BinaryExpression node) {
		if (node.NodeType == ExpressionType.Coalesce) {
			Visit(node.Left);
			string l = _parts.Pop();
			Visit(node.Right);
			string r = _parts.Pop();
			// A ?? B maps to COALESCE, which yields its first non-NULL argument, e.g. x.Nick ??
			// x.Name gives COALESCE over the two members' columns.
			_parts.Push($"COALESCE({l}, {r})");
			return node;
		}

		Visit(node.Left);
		string left = _parts.Pop();
		Visit(node.Right);
		string right = _parts.Pop();
		// SQLite's + is numeric only, so a string-typed left operand switches Add to the ||
		// concatenation operator; only the left side's type decides.
		string addOp = "+";
		if (node.Left.Type == typeof(string)) {
			addOp = "||";
		}
		
		string eqOp = "=";
		string neqOp = "!=";
		// Comparing with = NULL yields NULL and so never matches a row; a literal NULL on the
		// right therefore switches to IS / IS NOT, e.g. x.Name == null becomes '(Name IS NULL)'.
		if(right == "NULL") {
			eqOp = "IS";
			neqOp = "IS NOT";
		}
		
		// Any other node type, such as Subtract or Modulo, is refused with NotSupportedException.
		string op = node.NodeType switch {
			ExpressionType.Equal => eqOp,
			ExpressionType.NotEqual => neqOp,
			ExpressionType.GreaterThan => ">",
			ExpressionType.GreaterThanOrEqual => ">=",
			ExpressionType.LessThan => "<",
			ExpressionType.LessThanOrEqual => "<=",
			ExpressionType.AndAlso => "AND",
			ExpressionType.OrElse => "OR",
			ExpressionType.Add => addOp,
			_ => throw new NotSupportedException($"Operator {node.NodeType} not supported")
		};
		// Each result is parenthesised so nested operands keep their grouping, e.g. a && (b || c)
		// gives '(A AND (B OR C))' whatever precedence SQL gives the operators.
		_parts.Push($"({left} {op} {right})");
		return node;
	}

	protected override Expression VisitUnary(UnaryExpression node) {
		// The operand is already a boolean fragment; a bool column renders as '(Flag = 1)', so
		// !x.Flag gives '(NOT (Flag = 1))'.
		if (node.NodeType == ExpressionType.Not) {
			Visit(node.Operand);
			string operand = _parts.Pop();
			_parts.Push($"(NOT {operand})");
			return node;
		}

		// Casts add nothing to the SQL: the operand's fragment is popped and pushed back
		// unchanged, so an enum compared as an int, or an int widened to long, reads the same
		// column.
		if (node.NodeType == ExpressionType.Convert) {
			Visit(node.Operand);
			string operand = _parts.Pop();
			_parts.Push(operand);
			return node;
		}

		// Special case: array length of a column
		if (node.NodeType == ExpressionType.ArrayLength) {
			// Only a column on the lambda parameter is handled here; IFNULL makes a NULL column
			// count as length 0, so arithmetic and comparisons on it see 0 rather than NULL.
			if (node.Operand is MemberExpression member && member.Expression?.NodeType == ExpressionType.Parameter) {
				string operand = member.Member.ColumnName();
				_parts.Push($"IFNULL(LENGTH({operand}), 0)");
				return node;
			}
		}


		// Other unary nodes, and array lengths not taken from a parameter's member, go to the base
		// visitor, which adds no fragment of its own.
		return base.VisitUnary(node);
	}

	/// <summary>
	/// Constants become SQL literals. Enums become their integer values, e.g. a member whose value
	/// is 3 gives '3'.
	/// </summary>
	protected override Expression VisitConstant(ConstantExpression node) {
		if (node.Value == null) {
			_parts.Push("NULL");
		} else if (node.Type == typeof(string)) {
			_parts.Push(QuoteLiteral((string)node.Value));
		} else if (node.Type.IsEnum) {
			_parts.Push(Convert.ToInt32(node.Value).ToString());
		} else if (node.Type.IsGenericTypeDefinition) {
			if (node.Type.GetInterfaces()
			    .Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))) {
				IEnumerable<object> vals = ((IEnumerable<object>)node.Value);
				string s = string.Join(",", vals.Select(v => v.ToString()));
				_parts.Push("(" + s + ")");
			}
		} else if (!(node.Type.IsGenericType && node.Type.GetGenericTypeDefinition() == typeof(SQLiteQueryable<>))) {
			_parts.Push(FormatValue(node.Value));
		}

		return node;
	}

	protected override Expression VisitMember(MemberExpression node) {
		// Members read straight off the lambda parameter are columns.
		if (node.Expression?.NodeType == ExpressionType.Parameter) {
			string col = node.Member.ColumnName();
			// A column named value is qualified with the table name so it is not taken for
			// json_each's value column when the fragment sits inside one of the EXISTS subqueries
			// built below.
			if (col.Equals("value", StringComparison.OrdinalIgnoreCase)) {
				col = _tableName + "." + col;
			}

			// A bool column becomes '(col = 1)' so it can stand alone as a condition, as in
			// Where(x => x.Active); comparisons still work, since (col = 1) evaluates to 1 or 0.
			if (node.Type == typeof(bool)) {
				_parts.Push($"({col} = 1)");
			} else {
				_parts.Push(col);
			}

			return node;
		}

		// Members of members rooted at the parameter, e.g. x.Start.HasValue or x.Name.Length.
		if (node.Expression is MemberExpression parentMemberExpr) {
			if (GetRootExpression(parentMemberExpr)?.NodeType == ExpressionType.Parameter) {
				// For a nullable column, HasValue becomes an IS NOT NULL test and Value reads the
				// column itself, so x.Start.Value > d compares the stored value directly.
				if (Nullable.GetUnderlyingType(parentMemberExpr.Type) != null &&
				    (node.Member.Name == "HasValue" || node.Member.Name == "Value")) {
					string col1 = parentMemberExpr.Member.ColumnName();
					if (node.Member.Name == "HasValue") {
						_parts.Push($"({col1} IS NOT NULL)");
					} else {
						_parts.Push(col1);
					}

					return node;
				}

				// A string column's Length is its character count.
				if (parentMemberExpr.Type == typeof(string) && node.Member.Name == "Length") {
					_parts.Push($"LENGTH({parentMemberExpr.Member.ColumnName()})");
					return node;
				}

				// Any other nested member is mapped by the innermost member's column name alone,
				// e.g. x.Address.City uses City's column name; the parent member adds nothing to
				// the SQL.
				string col2 = node.Member.ColumnName();
				if (node.Type == typeof(bool)) {
					_parts.Push($"({col2} = 1)");
				} else {
					_parts.Push(col2);
				}

				return node;
			}
		}

		// Anything else is a value from outside the row, such as a captured local or a field of an
		// object, so it is evaluated in memory now and emitted as a literal: a captured int of 10
		// becomes '10', a captured List<int> becomes '[1,2]'.
		try {
			object? value = Expression.Lambda(node).Compile().DynamicInvoke();
			_parts.Push(FormatValue(value));
		} catch (Exception e) {
			// DynamicInvoke wraps the thrown exception in a TargetInvocationException, so the
			// inner exception is passed on; a failing chain rooted at a closure constant is
			// reported as a null captured variable.
			if (GetRootExpression(node)?.NodeType == ExpressionType.Constant) {
				throw new InvalidOperationException(
					$"Failed to evaluate captured expression '{node}'. " +
					$"Ensure the variable is not null before using it in a query.", e.InnerException ?? e);
			}

			// fallback to column name (for unknown contexts)
			string col = node.Member.ColumnName();
			_parts.Push(col);
		}

		return node;
	}

	/// <summary>
	/// Query operators are recognised by method name only, not by declaring type. Each lambda
	/// argument is expected as a Quote node wrapping the lambda, which is how Queryable passes
	/// them; any other shape fails the casts below.
	/// </summary>
	protected override Expression VisitMethodCall(MethodCallExpression node) {
		// Contains has four shapes, told apart by where the row parameter appears; a string
		// receiver becomes LIKE, a list receiver becomes a json_each check.
		if (node.Method.Name == "Contains") {
			if (node.Method.DeclaringType != null && node.Method.DeclaringType == typeof(Queryable)) {
				throw new NotSupportedException(
					".Contains() is not supported for SQLite IQueryable<T>");
			}

			// instance member method
			if (node.NodeType == ExpressionType.Call) {
				// Column receiver: x.Name.Contains("ab") gives a LIKE on Name, while
				// x.Tags.Contains(t) on a non-string column treats the stored value as a JSON
				// array and checks it with json_each.
				if (node.Object is MemberExpression { Expression: ParameterExpression } objExpr) {
					this.Visit(node.Object);
					string obj = _parts.Pop();
					this.Visit(node.Arguments[0]);
					string contains = _parts.Pop();
					if (objExpr.Type == typeof(string)) {
						_parts.Push(StringContainsSql(obj, contains));
					} else {
						_parts.Push(JsonArrayContains(obj, contains));
					}
				} else if (node.Object is MemberExpression { Expression: ConstantExpression } memberExpr) {
					this.Visit(node.Object);
					string obj = _parts.Pop();
					this.Visit(node.Arguments[0]);
					string contains = _parts.Pop();
					if (memberExpr.Type == typeof(string)) {
						_parts.Push(StringContainsSql(obj, contains));
					} else if (IsNeverNullIntegerColumn(node.Arguments[0])) {
						_parts.Push(ListContainsColumn(obj, contains));
					} else {
						_parts.Push(JsonArrayContains(obj, contains));
					}
				} else if (node.Arguments.Count > 0 &&
				           node.Arguments[0] is MemberExpression { Expression: ParameterExpression } contains) {
					this.Visit(node.Object);
					string obj = _parts.Pop();
					this.Visit(node.Arguments[0]);
					string containsStr = _parts.Pop();
					_parts.Push(IsNeverNullIntegerColumn(node.Arguments[0])
						? ListContainsColumn(obj, _tableName + "." + containsStr)
						: JsonArrayContains(obj, _tableName + "." + containsStr));
				} else if (node.Arguments.Count > 1) {
					this.Visit(node.Arguments[0]);
					string obj = _parts.Pop();
					this.Visit(node.Arguments[1]);
					string containsStr = _parts.Pop();
					_parts.Push(IsNeverNullIntegerColumn(node.Arguments[1])
						? ListContainsColumn(obj, containsStr)
						: JsonArrayContains(obj, containsStr));
				}
			} else {
				throw new NotSupportedException(
					"Only simple member and anonymous type projections supported");
			}

			return node;
		}

		// Translates the source first, then the predicate. The tuple names returned by
		// ExtractClauses are positional: fromClause holds the ' WHERE ...' segment, whereClause
		// the ' ORDER BY ...' one and otherCondition the ' LIMIT n' one.
		if (node.Method.Name == "Where") {
			(string sql, Func<SQLiteDataReader, Type, object> projector) transResult =
				Translate(node.Arguments[0], _tableName);
			LambdaExpression lambda = (LambdaExpression)((UnaryExpression)node.Arguments[1]).Operand;
			Visit(lambda.Body);
			(string fromClause, string whereClause, string otherCondition) disassembleResult =
				ExtractClauses(transResult.sql);
			string fromClause = disassembleResult.fromClause;
			string localWhereClause = _parts.Pop();

			// When the source is already filtered, its WHERE segment is replaced by one that ANDs
			// the new predicate before the old one. Example: source 'SELECT * FROM T WHERE (A > 1)
			// ORDER BY B ASC;' and predicate (C = 2) give 'SELECT * FROM T WHERE (C = 2) AND (A >
			// 1) ORDER BY B ASC;'.
			if (!string.IsNullOrEmpty(fromClause)) {
				string trimmedFromClause = fromClause.TrimStart();
				string existingWhereClause = trimmedFromClause.StartsWith("WHERE", StringComparison.Ordinal)
					? trimmedFromClause.Substring("WHERE".Length).Trim()
					: trimmedFromClause.Trim();
				_sql = transResult.sql.Replace(fromClause, $" WHERE {localWhereClause} AND {existingWhereClause}");
				_projector = transResult.projector;
				return node;
			}

			// With no WHERE yet, the clause goes in before any ORDER BY and LIMIT, else just before
			// the terminating semicolon. This relies on every generated statement ending in ";".
			string tail = disassembleResult.whereClause + disassembleResult.otherCondition;
			// Example: source 'SELECT * FROM T ORDER BY B ASC;' has tail ' ORDER BY B ASC', so the
			// result is 'SELECT * FROM T WHERE (A > 1) ORDER BY B ASC;'. With no ORDER BY or LIMIT
			// the tail is empty and the WHERE replaces the bare ';'.
			_sql = transResult.sql.Replace($"{tail};", $" WHERE {localWhereClause}{tail};");
			_projector = transResult.projector;
			return node;
		}

		if (node.Method.Name == "OrderBy" || node.Method.Name == "OrderByDescending") {
			(string sql, Func<SQLiteDataReader, Type, object> projector) transform =
				Translate(node.Arguments[0], _tableName);
			LambdaExpression lambda = (LambdaExpression)((UnaryExpression)node.Arguments[1]).Operand;
			// The key selector is translated like a predicate, so a bool key renders as '(col =
			// 1)' and a nullable key's Value as the bare column.
			Visit(lambda.Body);
			string orderClause = _parts.Pop();
			string direction = node.Method.Name == "OrderBy" ? "ASC" : "DESC";
			// The ORDER BY is appended after any existing WHERE, since it takes the place of only
			// the terminating semicolon.
			_sql = transform.sql.TrimEnd(';') + $" ORDER BY {orderClause} {direction};";
			_projector = transform.projector;
			return node;
		}

		// Select keeps the source's WHERE, ORDER BY and LIMIT segments but rebuilds the column
		// list, so the new statement reads from _tableName directly rather than from a subquery.
		if (node.Method.Name == "Select") {
			(string sql, Func<SQLiteDataReader, Type, object> projector) transform =
				Translate(node.Arguments[0], _tableName);
			LambdaExpression lambda = (LambdaExpression)((UnaryExpression)node.Arguments[1]).Operand;
			(string fromClause, string whereClause, string otherCondition) 
				transClauses = ExtractClauses(transform.sql);
			string fromClause = transClauses.fromClause;
			string whereClause = transClauses.whereClause;
			string otherCondition = transClauses.otherCondition;
			
			// A single-member projection selects just that column, e.g. x => x.Name gives 'SELECT
			// Name FROM T...;', and the projector converts reader[column] to the requested result
			// type.
			if (lambda.Body is MemberExpression memberProjection) {
				string column = memberProjection.Member.ColumnName();
				_sql = $"SELECT {column} FROM {_tableName}{fromClause}{whereClause}{otherCondition};";
				_projector = (reader, type) => {
					return SQLiteTypeConverts.FromSQLite(type, reader[column], false);
				};

				return node;
			}

			Expression body = lambda.Body;
			// support anonymous / new expressions by building column list and object construction
			if (body is NewExpression newExpr) {
				ColumnMappings mapping = new ColumnMappings();
				if (newExpr.Arguments.Count > 0) {
					for (int index = 0; index < newExpr.Arguments.Count; index++) {
						Expression arg = newExpr.Arguments[index];
						if (arg is MemberExpression mem && mem.Expression != null &&
						    mem.Expression.NodeType == ExpressionType.Parameter) {
							string col = mem.Member.ColumnName();
							mapping.AddDatabaseColumn(col, index,mem.Type);
						} else if (arg is ConstantExpression constant) {
							mapping.AddConstant(index, constant.Value);
						} else if (arg is BinaryExpression binaryExpression) {
							Visit(binaryExpression);
							mapping.AddDatabaseColumn(_parts.Pop(), index,binaryExpression.Type);
						} else {
							PropertyInfo[] properties = lambda.Parameters[0].Type.GetProperties();
							string[] cols = properties.Select(p => p.ColumnName()).ToArray();
						}
					}
				}

				// The mapping's count must equal the constructor's argument count, or the
				// projection is refused before any SQL is built.
				if (mapping.ArgumentCount != newExpr.Arguments.Count) {
					throw new InvalidOperationException(
						"The number of arguments registered does not match with what is required from the new expression");
				}

				_sql = $"SELECT {mapping.Columns} FROM {_tableName}{fromClause}{whereClause}{otherCondition};";
				// Builds the constructor arguments in position order: constants as recorded,
				// mapped columns read from the reader, and any remaining argument compiled against
				// the lambda parameter and run on a temporary row object.
				_projector = (reader, type) => {
					object[] constructorArgs = new object[mapping.ArgumentCount];
					for (int index = 0; index < newExpr.Arguments.Count; index++) {
						ColumnMapping argMapping = mapping[index];
						if (argMapping.IsConstant) {
							constructorArgs[index] = argMapping.ConstantValue!;
						} else if (argMapping.ReadFromDatabase) {
							constructorArgs[index] = argMapping.ReadColumn(reader)!;
						}
						else {
							Expression arg = newExpr.Arguments[index];

							if (arg is ConstantExpression constant) {
								constructorArgs[index] = constant.Value!;
							} else {
								Delegate compiled = Expression.Lambda(arg, lambda.Parameters).Compile();
								// The temporary row object is filled from reader columns whose
								// names match its properties; a property with no such column
								// throws, is skipped, and keeps its default.
								object tempInstance = Activator.CreateInstance(lambda.Parameters[0].Type)!;
								foreach (PropertyInfo prop in tempInstance.GetType().GetProperties()) {
									try {
										SQLiteTypeConverts.FromSQLite(tempInstance, prop, reader[prop.Name]);
									} catch {
										// ignore missing columns; expression should not reference them
									}
								}

								constructorArgs[index] = compiled.DynamicInvoke(tempInstance)!;
							}
						}
					}

					// invoke the expression's constructor with the args, otherwise let the activator pick one
					if (newExpr.Constructor != null) {
						return newExpr.Constructor.Invoke(constructorArgs);
					}
					return Activator.CreateInstance(type, constructorArgs)!;
				};
			} else if (body is MemberInitExpression memberInit) {
				// support object initializer projections (new X{ A = f(...), B = ... })

				MemberAssignment[] assignments = memberInit.Bindings.OfType<MemberAssignment>().ToArray();
				// build select columns first (columns from DB)
				List<string> cols = new List<string>();
				// Each binding gets an evaluator that produces its value from a row; the projector
				// later applies them in binding order.
				var bindingEvaluators =
					new List<(MemberInfo Member, Func<IDataRecord, object?> Evaluator)>();
				foreach (MemberAssignment assign in assignments) {
					// A member access wrapped in a conversion, e.g. Id = (long)x.Id, selects the
					// inner member's column and reads it back by the name ColumnName(true)
					// returns, with DBNull turned into null.
					if (assign.Expression is UnaryExpression { Operand.NodeType: ExpressionType.MemberAccess } member) {
						cols.Add(member.Operand is MemberExpression mem ? mem.Member.ColumnName() : throw new NullReferenceException("Expected operand to be a member expression"));
						string colName = member.Operand is MemberExpression memberName ? memberName.Member.ColumnName(true) : throw new NullReferenceException("Expected operand to be a member expression");
						bindingEvaluators.Add((assign.Member, r => r[colName] is DBNull ? null : r[colName]));
					} else if (assign.Expression is MemberExpression { Expression: var mexpr } mExpr && mexpr == lambda.Parameters[0]) {
						string c = mExpr.Member.ColumnName();
						cols.Add(c);
						// evaluator: get value from the row by column name
						string colName = mExpr.Member.ColumnName(true);
						bindingEvaluators.Add((assign.Member, r => r[colName] is DBNull ? null : r[colName]));
					} else {
						// expression that may reference row values. Compile evaluator which will
						// be executed after reading the object from DB (we'll give it an object built from projection columns)
						Delegate compiled = Expression.Lambda(assign.Expression, lambda.Parameters).Compile();

						// create binder evaluator that constructs an object instance from all projected columns and then calls the compiled delegate
						bindingEvaluators.Add((assign.Member, r => {
							// build a temporary object of the method param type
							object tempInstance = Activator.CreateInstance(lambda.Parameters[0].Type)!;
							// Only non-NULL columns are copied, so properties whose column is NULL
							// or absent keep their defaults before the compiled binding runs.
							foreach (PropertyInfo prop in tempInstance.GetType().GetProperties()) {
								try {
									if (!r.IsDBNull(r.GetOrdinal(prop.Name))) {
										SQLiteTypeConverts.FromSQLite(tempInstance, prop, r[prop.Name]);
									}
								} catch {
									// ignore missing props
								}
							}

							return compiled.DynamicInvoke(tempInstance);
						}));
						// include all projected columns so the runtime object has values
						string[] all = lambda.Parameters[0].Type.GetProperties().Select(p => p.ColumnName()).ToArray();
						// Every row-type column is added to the SELECT so the temporary object can
						// be filled; Distinct below removes any that other bindings already chose.
						cols.AddRange(all);
					}
				}

				// Example: bindings Name = x.Name and Label = x.Name + "!" on a row type with Id
				// and Name select Name and Id once each, as Distinct drops the repeated Name.
				_sql = $"SELECT {string.Join(", ", cols.Distinct())} FROM {_tableName}{fromClause}{whereClause}{otherCondition};";
				_projector = (reader, type) => {
					// The result type needs a public parameterless constructor; each evaluator's
					// value is then converted onto the matching property or field.
					object instance = Activator.CreateInstance(type)!;
					foreach ((MemberInfo Member, Func<IDataRecord, object?> Evaluator) tuple in bindingEvaluators) {
						MemberInfo? member = tuple.Member;
						object? val = tuple.Evaluator(reader);
						if (member is PropertyInfo p) {
							SQLiteTypeConverts.FromSQLite(instance, p, val);
						} else if (member is FieldInfo f) {
							SQLiteTypeConverts.FromSQLite(instance, f, val);
						}

						// (ignore other member types)
					}

					return instance;
				};

				return node;
			} else if (lambda.Body is MethodCallExpression methodCallExpression) {
				// Only a call that takes the row itself, e.g. x => Describe(x), is supported: the
				// whole row is selected and the call runs in memory on a row object rebuilt from
				// the reader.
				if (methodCallExpression.Arguments.Count == 1 && methodCallExpression.Arguments[0] is ParameterExpression paramExpr && paramExpr == lambda.Parameters[0]) {
					_sql = $"SELECT {RowColumns(paramExpr.Type)} FROM {_tableName}{fromClause}{whereClause}{otherCondition};";
					//This is so that result selectors can be applied in SQL. It coincidentally means that only in-memory
					//evaluation will happen in the result selector.
					Delegate compiled = lambda.Compile();
					_projector = (reader, type) => {
						object memberTemp = Activator
							.CreateInstance(lambda.Parameters[0].Type)!;
						// Properties whose column is NULL or missing keep their defaults; the
						// compiled lambda receives the rebuilt row object as its only argument.
						foreach (PropertyInfo prop in lambda.Parameters[0].Type.GetProperties(BindingFlags.Instance | BindingFlags.Public)) {
							try {
								if (!reader.IsDBNull(reader.GetOrdinal(prop.Name))) {
									SQLiteTypeConverts.FromSQLite(memberTemp, prop, reader[prop.Name]);
								}
							} catch {
							}
						}
						return compiled.DynamicInvoke(memberTemp)!;
					};
					return node;
				}

				throw new NotSupportedException(
					"Method call projection '" + methodCallExpression.Method.Name + "' is not supported in this context");
			} else {
				throw new NotSupportedException(
					"Only simple member, anonymous type, member init, and method call projections supported");
			}

			return node;
		}

		if (node.Method.Name == "Take") {
			(string sql, Func<SQLiteDataReader, Type, object> projector) transform =
				Translate(node.Arguments[0], _tableName);
			// Despite its name, this holds the source's ' LIMIT n' segment, or is empty.
			string whereClause = ExtractClauses(transform.sql).otherCondition;
			// The count must arrive as a constant node; a captured variable or any other
			// expression fails the cast.
			int count = (int)((ConstantExpression)node.Arguments[1]).Value!;
			// Example: source 'SELECT * FROM T LIMIT 10;' and Take(5) find ' LIMIT 10' here, whose
			// number parses to 10, so the clause becomes ' LIMIT 5'.
			if (!string.IsNullOrEmpty(whereClause)) {
				// An existing LIMIT is replaced rather than appended, so a later Take keeps the
				// smaller of the two counts instead of producing two LIMIT clauses.
				_sql = transform.sql.Replace(whereClause, $" LIMIT {Math.Min(count, int.Parse(whereClause[" LIMIT ".Length..]))}");
			} else {
				_sql = transform.sql.TrimEnd(';') + $" LIMIT {count};";
			}

			_projector = transform.projector;
			return node;
		}

		// The deconstructed names below are positional: fromClause is the WHERE segment,
		// orderClause the ORDER BY segment and limitClause the LIMIT segment.
		if (node.Method.Name == "FirstOrDefault") {
			(string sql, Func<SQLiteDataReader, Type, object> projector) transform =
				Translate(node.Arguments[0], _tableName);
			// With a predicate, FirstOrDefault joins it to the source's WHERE, or adds its own, before any
			// ORDER BY. LIMIT 1 follows unless the source already has a LIMIT, which is kept, as
			// only the first row is read.
			(string fromClause, string orderClause, string limitClause) = ExtractClauses(transform.sql);
			string limit = string.IsNullOrEmpty(limitClause) ? " LIMIT 1" : limitClause;
			if (node.Arguments.Count == 2) // predicate
			{
				LambdaExpression predicate = (LambdaExpression)((UnaryExpression)node.Arguments[1]).Operand;
				Visit(predicate.Body);
				// Example: source 'SELECT * FROM T WHERE (A > 1) ORDER BY B ASC;' with predicate
				// (C = 2) gives 'SELECT * FROM T WHERE (A > 1) AND (C = 2) ORDER BY B ASC LIMIT
				// 1;'.
				string whereClause = string.IsNullOrEmpty(fromClause) ? $" WHERE {_parts.Pop()}" : $"{fromClause} AND {_parts.Pop()}";
				_sql = transform.sql.Replace($"{fromClause}{orderClause}{limitClause};", $"{whereClause}{orderClause}{limit};");
			} else {
				// Without a predicate, the old LIMIT and the ';' are cut off the end and the
				// chosen limit is added back, e.g. 'SELECT * FROM T;' becomes 'SELECT * FROM T
				// LIMIT 1;'.
				_sql = transform.sql[..^(limitClause.Length + 1)] + $"{limit};";
			}

			_projector = transform.projector;
			return node;
		}

		// First (non-Or*) methods: produce a query limited to one row
		if (node.Method.Name == "First") {
			(string sql, Func<SQLiteDataReader, Type, object> projector) transform =
				Translate(node.Arguments[0], _tableName);

			// With a predicate, First joins it to the source's WHERE, or adds its own, before any
			// ORDER BY. LIMIT 1 follows unless the source already has a LIMIT, which is kept, as
			// only the first row is read.
			(string fromClause, string orderClause, string limitClause) = ExtractClauses(transform.sql);
			// Builds the same SQL as FirstOrDefault; nothing in this translation distinguishes an
			// empty result.
			string limit = string.IsNullOrEmpty(limitClause) ? " LIMIT 1" : limitClause;
			if (node.Arguments.Count == 2) // predicate
			{
				LambdaExpression predicate = (LambdaExpression)((UnaryExpression)node.Arguments[1]).Operand;
				Visit(predicate.Body);
				string whereClause = string.IsNullOrEmpty(fromClause) ? $" WHERE {_parts.Pop()}" : $"{fromClause} AND {_parts.Pop()}";
				_sql = transform.sql.Replace($"{fromClause}{orderClause}{limitClause};", $"{whereClause}{orderClause}{limit};");
			} else {
				_sql = transform.sql[..^(limitClause.Length + 1)] + $"{limit};";
			}

			_projector = transform.projector;
			return node;
		}

		// The source becomes a subquery, so a predicate is checked against the source's output
		// columns, e.g. 'SELECT COUNT(*) FROM (SELECT * FROM T) WHERE (A > 1);'. The form without
		// a predicate has no closing ';'.
		if (node.Method.Name == "Count") {
			(string sql, Func<SQLiteDataReader, Type, object> projector) transform =
				Translate(node.Arguments[0], _tableName);
			if (node.Arguments.Count == 2) {
				LambdaExpression lambda = (LambdaExpression)((UnaryExpression)node.Arguments[1]).Operand;
				Visit(lambda.Body);
				string predicate = _parts.Pop();
				_sql = $"SELECT COUNT(*) FROM ({transform.sql.TrimEnd(';')}) WHERE {predicate};";
			} else {
				_sql = "SELECT COUNT(*) FROM (" + transform.sql.TrimEnd(';') + ")";
			}

			// COUNT(*) is read as a 32-bit integer from the first column.
			_projector = (reader, type) => reader.GetInt32(0);
			return node;
		}

		// Unlike the other operators, the two special cases below push a fragment onto the stack
		// instead of setting _sql, so Any can sit inside another predicate such as Where(x =>
		// wanted.Any(w => x.Tags.Contains(w))).
		if (node.Method.Name == "Any") {
			// Special case: x => list_from_db_column.Contains(x) where list is a JSON array
			if (node.Arguments.Count == 2) {
				Expression anyPredicate = node.Arguments[1];
				LambdaExpression anyLambda;
				if (anyPredicate is UnaryExpression unary) {
					anyLambda = (LambdaExpression)unary.Operand;
				} else {
					anyLambda = (LambdaExpression)anyPredicate;
				}

				// Check if the body is a call to Contains on a parameter
				if (anyLambda.Body is MethodCallExpression mc &&
				    mc.Method.Name == "Contains" &&
				    mc.Object is MemberExpression { Expression: ParameterExpression } contName
				    && mc.Arguments.Count == 1 &&
				    mc.Arguments[0] is ParameterExpression valparam && valparam == anyLambda.Parameters[0]) {
					// Translate the outer list (result of arg expression) and the param: we need the item type.
					// Assume the outer enumerable is a member or constant enumerable of value type or enums
					Visit(node.Arguments[0]);
					// The outer collection is visited first. A captured list arrives as JSON text
					// such as ["a","b"], which JsonArrayContains turns into an IN list: 'EXISTS
					// (SELECT 1 FROM json_each(Tags) WHERE json_each.value IN ('a','b'))'.
					string arg = _parts.Pop();
					string valCol = contName.Member.ColumnName(true);
					_parts.Push(JsonArrayContains(valCol, arg));
					return node;
				}


				// Special case: Any(combined && check)
				if (anyLambda.Body is BinaryExpression { NodeType: ExpressionType.AndAlso } andExpr) {
					// Expand the in-memory outer collection into predicates joined with OR
					Expression outer = node.Arguments[0];
					// The outer collection must be computable without the row. It is evaluated
					// now, each item replaces the lambda's parameter as a constant, and the copies
					// are joined with OR. Two ranges give '(... AND ...) OR (... AND ...)', with
					// each item's members evaluated to literals by VisitMember. An empty
					// collection visits false, which renders as '0'.
					try {
						object? outerObj =
							Expression.Lambda(outer)
								.Compile().DynamicInvoke();
						if (outerObj is IEnumerable outerEnumerable && outerObj.GetType().IsGenericType &&
						    outerObj.GetType().GetGenericTypeDefinition() != typeof(SQLiteQueryable<>)) {
							ParameterExpression outerParam = anyLambda.Parameters[0];
							Expression? orsum = null;
							IEnumerable? enumerable = outerObj as IEnumerable;
							if (enumerable != null) {
								foreach (object item in enumerable) {
									ConstantExpression ce = Expression.Constant(item);

									Expression replaced = new ReplaceParameterVisitor(outerParam, ce)
										.Visit(anyLambda.Body);
									orsum = orsum == null ? replaced : Expression.OrElse(orsum, replaced);
								}
							}

							Visit(orsum ?? Expression.Constant(false));
							return node;
						}
					} catch {
						// fall through to default handling
					}
				}
			}

			// Visit the source query
			(string sql, Func<SQLiteDataReader, Type, object> projector) transform =
				Translate(node.Arguments[0], _tableName);

			// If there's a predicate (Any(x => ...))
			if (node.Arguments.Count == 2) {
				// A predicate is applied outside the source subquery, as in 'SELECT EXISTS(SELECT
				// 1 FROM (SELECT * FROM T) WHERE (A > 1));'.
				Expression predicateExpr = node.Arguments[1];
				LambdaExpression lambda;
				if (predicateExpr is UnaryExpression pUnary) {
					lambda = (LambdaExpression)pUnary.Operand;
				} else {
					lambda = (LambdaExpression)predicateExpr;
				}

				Visit(lambda.Body); // translate the predicate expression into _parts
				string whereClause = _parts.Pop();

				// EXISTS(...) wraps the whole query with predicate
				_sql = $"SELECT EXISTS(SELECT 1 FROM ({transform.sql.TrimEnd(';')}) WHERE {whereClause});";
			} else {
				_sql = "SELECT EXISTS(SELECT 1 FROM (" + transform.sql.TrimEnd(';') + "));";
			}

			// EXISTS yields 1 or 0, read back as a bool.
			_projector = (reader, type) => reader.GetBoolean(0); // single bool
			return node;
		}

		// Min over a selector wraps the source as a subquery and aggregates the selector's
		// fragment; the result is converted to the requested type.
		if (node.Method.Name == "Min") {
			(string sql, Func<SQLiteDataReader, Type, object> projector) transform =
				Translate(node.Arguments[0], _tableName);
			if (node.Arguments.Count == 2) {
				LambdaExpression lambda = (LambdaExpression)((UnaryExpression)node.Arguments[1]).Operand;
				Visit(lambda.Body);
				string column = _parts.Pop();
				// A COALESCE fragment is cut after its first ')', so 'COALESCE(A, 0)' stays whole.
				if (column.StartsWith("COALESCE")) {
					column = column.Substring(0, column.IndexOf(")") + 1);
				}

				_sql = $"SELECT MIN({column}) FROM ({transform.sql.TrimEnd(';')});";
				_projector = (reader, type) => {
					return SQLiteTypeConverts.FromSQLite(type, reader[0], false);
				};
			} else {
				_sql = "SELECT MIN(*) FROM (" + transform.sql.TrimEnd(';') + ");";
				_projector = (reader, type) => {
					return SQLiteTypeConverts.FromSQLite(type, reader[0], false);
				};
			}

			return node;
		}

		// Same shape as Min, with MAX in place of MIN.
		if (node.Method.Name == "Max") {
			(string sql, Func<SQLiteDataReader, Type, object> projector) transform =
				Translate(node.Arguments[0], _tableName);
			if (node.Arguments.Count == 2) {
				LambdaExpression lambda = (LambdaExpression)((UnaryExpression)node.Arguments[1]).Operand;
				Visit(lambda.Body);
				string column = _parts.Pop();
				if (column.StartsWith("COALESCE")) {
					column = column.Substring(0, column.IndexOf(")") + 1);
				}

				_sql = $"SELECT MAX({column}) FROM ({transform.sql.TrimEnd(';')});";
				_projector = (reader, type) => {
					return SQLiteTypeConverts.FromSQLite(type, reader[0], false);
				};
			} else {
				_sql = "SELECT MAX(*) FROM (" + transform.sql.TrimEnd(';') + ");";
				_projector = (reader, type) => {
					return SQLiteTypeConverts.FromSQLite(type, reader[0], false);
				};
			}

			return node;
		}

		// Reads both aggregates in one statement. The requested type must be a two-argument
		// generic such as (int, int), whose arguments choose how each column is converted, and the
		// pair is returned as a ValueTuple of the converted values.
		if (node.Method.Name == "MinMax") {
			(string sql, Func<SQLiteDataReader, Type, object> projector) transform =
				Translate(node.Arguments[0], _tableName);
			if (node.Arguments.Count == 2) {
				LambdaExpression lambda = (LambdaExpression)((UnaryExpression)node.Arguments[1]).Operand;
				Visit(lambda.Body);
				string column = _parts.Pop();
				if (column.StartsWith("COALESCE")) {
					column = column.Substring(0, column.IndexOf(")") + 1);
				}

				_sql = $"SELECT MIN({column}), MAX({column}) FROM ({transform.sql.TrimEnd(';')});";
				_projector = (reader, type) => {
					Type[] typeArgs = type.GetGenericArguments();
					if (typeArgs.Length == 2) {
						object min = SQLiteTypeConverts.FromSQLite(typeArgs[0], reader[0], true);
						object max = SQLiteTypeConverts.FromSQLite(typeArgs[1], reader[1], true);
						return (object)ValueTuple.Create(min, max)!;
					}

					throw new InvalidOperationException("MinMax requires a tuple type with two generic arguments");
				};
			} else {
				_sql = "SELECT MIN(*), MAX(*) FROM (" + transform.sql.TrimEnd(';') + ");";
				_projector = (reader, type) => {
					Type[] typeArgs = type.GetGenericArguments();
					if (typeArgs.Length == 2) {
						object min = SQLiteTypeConverts.FromSQLite(typeArgs[0], reader[0], false);
						object max = SQLiteTypeConverts.FromSQLite(typeArgs[1], reader[1], false);
						return (object)ValueTuple.Create(min, max)!;
					}

					throw new InvalidOperationException("MinMax requires a tuple type with two generic arguments");
				};
			}

			return node;
		}

		// Unrecognised calls fall to the base visitor, which visits their parts without adding SQL
		// of its own.
		return base.VisitMethodCall(node);
	}

	/// <summary>
	/// Doubles embedded single quotes, the escape for a quote inside an SQL literal: it's becomes
	/// 'it''s'.
	/// </summary>
	private static string QuoteLiteral(string value) {
		return "'" + value.Replace("'", "''") + "'";
	}

	/// <summary>
	/// Generates SQL for substring containment (LIKE with wildcards).
	/// Escapes LIKE wildcards (%, _, \) in the value and adds ESCAPE clause if needed.
	/// String constants are transformed directly; other expressions use concatenation.
	/// </summary>
	private static string StringContainsSql(string obj, string value) {
		// For string constants (enclosed in quotes), transform directly
		if (value.Length >= 2 && value[0] == '\'' && value[^1] == '\'') {
			// The literal's content still carries its doubled quotes from QuoteLiteral, which stay
			// valid inside the new literal. Example: '50%' escapes to 50\% and yields Name LIKE
			// '%50\%%' ESCAPE '\'.
			string content = value[1..^1];
			string escaped = content.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
			return escaped != content
				? $"{obj} LIKE '%{escaped}%' ESCAPE '\\'"
				: $"{obj} LIKE '%{escaped}%'";
		}

		// For expressions (column refs, variables), concatenate at runtime
		return $"{obj} LIKE '%' || {value} || '%'";
	}

	/// <summary>
	/// Formats a captured value as an SQL literal. Fractional numbers use the invariant culture, so
	/// the decimal separator is always '.'; bools become 1 and 0; DateTime becomes a quoted
	/// round-trip ISO 8601 string.
	/// </summary>
	private string FormatValue(object? value) {
		if (value == null) {
			return "NULL";
		}

		Type valueType = value.GetType();
		Type unwrappedType = Nullable.GetUnderlyingType(valueType) ?? valueType;
		// The string arm comes before IEnumerable because a string is itself an IEnumerable of
		// chars. Collections become unquoted JSON text such as [1,2], which the list checks quote
		// when they see the brackets.
		return value switch {
			string s => QuoteLiteral(s),
			bool b => b ? "1" : "0",
			double d => d.ToString(CultureInfo.InvariantCulture),
			float f => f.ToString(CultureInfo.InvariantCulture),
			decimal m => m.ToString(CultureInfo.InvariantCulture),
			DateTime dt => $"'{dt:o}'",
			_ when unwrappedType.IsEnum => Convert.ToInt32(value).ToString(),
			IEnumerable ie when value is not string => JsonSerializer.Serialize(ie),
			_ => value.ToString()!
		};
	}

	/// <summary>
	/// Walks a member chain to its innermost expression, e.g. closure.order.Id yields the closure
	/// constant and x.Address.City yields the parameter x; a static member has no inner expression
	/// and is its own root.
	/// </summary>
	private Expression? GetRootExpression(Expression expression) {
		while (true) {
			if (expression is not MemberExpression member) return expression;
			if (member.Expression == null) return expression;
			expression = member.Expression;
		}
	}

	/// <summary>
	/// A whole row: every stored column, plus each coalesced property under its own name, since
	/// such a property has no column of its own.
	/// </summary>
	private static string RowColumns(Type? rowType) =>
		string.Join(", ", (rowType?.GetProperties().Where(p => p.IsCoaleced()) ?? [])
			.Select(p => ((MemberInfo)p).ColumnName())
			.Prepend("*"));

	/// <summary>The row type of the queryable at the root of a chain of query-operator calls.</summary>
	private static Type? RowType(Expression expression) {
		// Every operator call carries its source as its first argument, so following Arguments[0]
		// reaches the root, e.g. q.Where(..).Take(5) walks to q; for a SQLiteQueryable<T> root,
		// the first generic argument T is the row type.
		while (expression is MethodCallExpression call && call.Arguments.Count > 0) {
			expression = call.Arguments[0];
		}
		return expression.Type.IsGenericType ? expression.Type.GetGenericArguments()[0] : null;
	}

	/// <summary>
	/// Every table uses the same row projector.
	/// </summary>
	private static Func<SQLiteDataReader, Type, object> DefaultProjector(string tableName) {
		return SQLiteRowProjector.Project;
	}

	/// <summary>
	/// Decides whether a list check can use a plain IN: only a member of the row parameter whose
	/// type, or enum underlying type, is a non-nullable integer type qualifies; x.Id as int does,
	/// while x.ParentId as int? and string members do not.
	/// </summary>
	private static bool IsNeverNullIntegerColumn(Expression expression) {
		// Unwrap any Convert nodes (e.g. int -> long implicit conversion)
		while (expression is UnaryExpression { NodeType: ExpressionType.Convert } convert) {
			expression = convert.Operand;
		}

		if (expression is not MemberExpression { Expression: ParameterExpression } member) {
			return false;
		}

		Type type = member.Type.IsEnum ? Enum.GetUnderlyingType(member.Type) : member.Type;
		return type == typeof(long) || type == typeof(int) || type == typeof(short) ||
		       type == typeof(byte) || type == typeof(ulong) || type == typeof(uint) ||
		       type == typeof(ushort) || type == typeof(sbyte);
	}

	/// <summary>
	/// A list starting with '[' is bare JSON text from FormatValue and gets quoted here; an already
	/// quoted literal starts with an apostrophe and is left alone. Example: [1,3,12] and column Id
	/// give '(Id IN (SELECT value FROM json_each('[1,3,12]')))'.
	/// </summary>
	private static string ListContainsColumn(string list, string column) {
		// VisitConstant wraps string constants as SQL string literals, e.g. '[1,3,12]'.
		// Convert that back to a raw JSON array string before passing to json_each().
		if (list.StartsWith("[") && list.EndsWith("]")) {
			list = QuoteLiteral(list);
		}

		return $"({column} IN (SELECT value FROM json_each({list})))";
	}

	/// <summary>
	/// Converts a JSON array string (e.g. "[1,2,3]" or "[&quot;a&quot;,&quot;b&quot;]") into
	/// a SQL list literal suitable for use with IN or json_each(). String elements are quoted,
	/// numeric elements are passed as-is. Throws if the input is not a valid JSON array.
	/// </summary>
	internal static string JsonArrayToSqlList(string json) {
		using JsonDocument doc = JsonDocument.Parse(json);
		// JsonDocument.Parse throws on malformed input before this kind check runs.
		if (doc.RootElement.ValueKind != JsonValueKind.Array) {
			throw new ArgumentException("contains argument must be a valid json array");
		}

		// Example: ["a",2,true,null] becomes ('a',2,1,NULL); nested arrays or objects are refused.
		IEnumerable<string> items = doc.RootElement.EnumerateArray().Select(element => element.ValueKind switch {
			JsonValueKind.String => QuoteLiteral(element.GetString()!),
			JsonValueKind.Number => element.GetRawText(),
			JsonValueKind.True => "1",
			JsonValueKind.False => "0",
			JsonValueKind.Null => "NULL",
			_ => throw new NotSupportedException("Only arrays of simple values are supported in Contains")
		});
		return "(" + string.Join(",", items) + ")";
	}

	/// <summary>
	/// A bracketed JSON value as contains becomes an IN list; anything else becomes an equality
	/// test. Example: obj Tags and contains 'x' give 'EXISTS (SELECT 1 FROM json_each(Tags) WHERE
	/// json_each.value = 'x')'.
	/// </summary>
	private static string JsonArrayContains(string obj, string contains) {
		// VisitConstant wraps string constants as SQL string literals, e.g. '[1,3,12]'.
		// Convert that back to a raw JSON array string before passing to json_each().
		if (obj.StartsWith("[") && obj.EndsWith("]")) {
			obj = QuoteLiteral(obj);
		}

		if (contains.StartsWith("[") && contains.EndsWith("]")) {
			string containsSqlList = JsonArrayToSqlList(contains);
			return $"EXISTS (SELECT 1 FROM json_each({obj}) WHERE json_each.value IN {containsSqlList})";
		}

		return $"EXISTS (SELECT 1 FROM json_each({obj}) WHERE json_each.value = {contains})";
	}

	/// <summary>
	/// Splits a generated statement at the first occurrences of ' WHERE ', ' ORDER BY ' and ' LIMIT
	/// ', which are assumed to appear in that order, with the statement ending in ';'. The returned
	/// fromClause is the WHERE segment, whereClause the ORDER BY segment and otherCondition the
	/// LIMIT segment. Each keeps its leading space, excludes the ';', and is empty when absent.
	/// Example: 'SELECT * FROM T WHERE (A &gt; 1) ORDER BY B ASC LIMIT 5;' gives (' WHERE (A &gt;
	/// 1)', ' ORDER BY B ASC', ' LIMIT 5').
	/// </summary>
	private (string fromClause, string whereClause, string otherCondition) ExtractClauses(string sql) {
		string fromClause = "";
		string whereClause = "";
		string otherCondition = "";

		int fromIndex = sql.IndexOf(" WHERE ", StringComparison.Ordinal);
		int orderIndex = sql.IndexOf(" ORDER BY ", StringComparison.Ordinal);
		int limitIndex = sql.IndexOf(" LIMIT ", StringComparison.Ordinal);

		if (fromIndex > 0) {
			if (orderIndex > 0) {
				fromClause = sql.Substring(fromIndex, orderIndex - fromIndex);
				whereClause = sql.Substring(orderIndex,
					limitIndex > orderIndex ? limitIndex - orderIndex : sql.Length - orderIndex - 1);
				if (limitIndex > orderIndex) {
					otherCondition = sql.Substring(limitIndex, sql.Length - limitIndex - 1);
				}
			} else if (limitIndex > 0) {
				fromClause = sql.Substring(fromIndex, limitIndex - fromIndex);
				otherCondition = sql.Substring(limitIndex, sql.Length - limitIndex - 1);
			} else {
				fromClause = sql.Substring(fromIndex, sql.Length - fromIndex - 1);
			}
		} else if (orderIndex > 0) {
			if (limitIndex > 0) {
				whereClause = sql.Substring(orderIndex, limitIndex - orderIndex);
				otherCondition = sql.Substring(limitIndex, sql.Length - limitIndex - 1);
			} else {
				whereClause = sql.Substring(orderIndex, sql.Length - orderIndex - 1);
			}
		} else if (limitIndex > 0) {
			otherCondition = sql.Substring(limitIndex, sql.Length - limitIndex - 1);
		}

		return (fromClause, whereClause, otherCondition);
	}

	/// <summary>
	/// Recognises a range test such as (r.Time &gt;= x.From &amp;&amp; r.Time &lt;= x.To). Members
	/// of lambdaParam are the bounds, a member of any other parameter is the row column, and both
	/// comparisons must name the same column. Returns true only when both bounds are properties.
	/// </summary>
	private bool TryExtractRangeCheck(BinaryExpression andExpr, ParameterExpression lambdaParam,
		out PropertyInfo? fromProp,
		out PropertyInfo? toProp, out MemberExpression? dbColumn) {
		fromProp = null;
		toProp = null;
		dbColumn = null;

		// Pattern: (dbCol >= x.From && dbCol <= x.To) or (x.From <= dbCol && x.To >= dbCol)
		if (andExpr.Left is not BinaryExpression leftBin) return false;
		if (andExpr.Right is not BinaryExpression rightBin) return false;
		if (leftBin.NodeType != ExpressionType.LessThanOrEqual &&
		    leftBin.NodeType != ExpressionType.GreaterThanOrEqual) return false;
		if (rightBin.NodeType != ExpressionType.LessThanOrEqual &&
		    rightBin.NodeType != ExpressionType.GreaterThanOrEqual) return false;

		// Extract properties and find db column
		MemberExpression? leftProp = null;
		MemberExpression? rightProp = null;
		MemberExpression? leftDbCol = null;
		MemberExpression? rightDbCol = null;

		// Extract left side
		if (leftBin.Left is MemberExpression lm1 && lm1.Expression == lambdaParam) {
			leftProp = lm1;
		} else if (leftBin.Right is MemberExpression lm2 && lm2.Expression == lambdaParam) {
			leftProp = lm2;
		}

		// A member of any parameter other than lambdaParam is taken as the row column.
		if (leftBin.Left is MemberExpression { Expression: ParameterExpression pLeft } ldb && pLeft != lambdaParam) {
			leftDbCol = ldb;
		} else if (leftBin.Right is MemberExpression { Expression: ParameterExpression pRight } rdb &&
		           pRight != lambdaParam) {
			leftDbCol = rdb;
		}

		// Extract right side
		if (rightBin.Left is MemberExpression rm1 && rm1.Expression == lambdaParam) {
			rightProp = rm1;
		} else if (rightBin.Right is MemberExpression rm2 && rm2.Expression == lambdaParam) {
			rightProp = rm2;
		}

		if (rightBin.Left is MemberExpression { Expression: ParameterExpression pLeft2 } rlb &&
		    pLeft2 != lambdaParam) {
			rightDbCol = rlb;
		} else if (rightBin.Right is MemberExpression { Expression: ParameterExpression pRight2 } rrb &&
		           pRight2 != lambdaParam) {
			rightDbCol = rrb;
		}

		if (leftProp != null && rightProp != null && leftDbCol != null && rightDbCol != null &&
		    leftDbCol.Member.Name == rightDbCol.Member.Name) {
			// Determine which is From and which is To based on operator
			if (leftBin.NodeType == ExpressionType.LessThanOrEqual && leftBin.Left == leftProp ||
			    leftBin.NodeType == ExpressionType.GreaterThanOrEqual && leftBin.Right == leftProp) {
				if (leftProp.Member is PropertyInfo lp) {
					fromProp = lp;
				}

				if (rightProp.Member is PropertyInfo rp) {
					toProp = rp;
				}
			} else {
				if (rightProp.Member is PropertyInfo lp) {
					fromProp = lp;
				}

				if (leftProp.Member is PropertyInfo rp) {
					toProp = rp;
				}
			}

			// The left comparison's column is reported; the name check above makes it match the
			// right one's by member name.
			dbColumn = leftDbCol;
			return fromProp != null && toProp != null;
		}

		return false;
	}
}

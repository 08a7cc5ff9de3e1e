// Stand-in for EF6's MySQL provider (not served here): the manifest and the SQL for the command trees
// this program makes EF build (a query over one table, an insert, an update), run by MySql.Data.
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Migrations.History;
using System.Data.Entity.SqlServer;
using System.Linq;

namespace MySql.Data.EntityFramework
{
    public class MySqlHistoryContext : HistoryContext
    {
        public MySqlHistoryContext(DbConnection connection, string defaultSchema) : base(connection, defaultSchema)
        {
        }
    }

    public class MySqlProviderServices : DbProviderServices
    {
        public static readonly MySqlProviderServices Instance = new MySqlProviderServices();

        // The store types only describe the model to EF; the SQL below is written for MySQL.
        protected override string GetDbProviderManifestToken(DbConnection connection) => "2008";

        /// <summary>
        /// This borrows SQL Server's manifest, under the fixed token "2008". The real MySQL
        /// provider returns a MySQL manifest for the server's version.
        /// </summary>
        protected override DbProviderManifest GetDbProviderManifest(string manifestToken) =>
            SqlProviderServices.Instance.GetProviderManifest(manifestToken);

        /// <summary>
        /// Only queries, inserts and updates become SQL. Any other tree, deletes included, throws
        /// NotSupportedException, where the real provider generates SQL.
        /// </summary>
        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest manifest, DbCommandTree tree)
        {
            MySqlCommand command = new MySqlCommand();
            foreach (var p in tree.Parameters)
            {
                command.Parameters.Add(new MySqlParameter { ParameterName = p.Key, DbType = DbTypeOf(p.Value) });
            }
            command.CommandText = tree switch
            {
                DbQueryCommandTree query => Sql(query.Query, command),
                DbUpdateCommandTree update => $"UPDATE {Table(update.Target.Expression)} AS `{update.Target.VariableName}` SET " +
                    string.Join(", ", update.SetClauses.Cast<DbSetClause>().Select(c => $"{Sql(c.Property, command)} = {Sql(c.Value, command)}")) +
                    $" WHERE {Sql(update.Predicate, command)}",
                DbInsertCommandTree insert => $"INSERT INTO {Table(insert.Target.Expression)} (" +
                    string.Join(", ", insert.SetClauses.Cast<DbSetClause>().Select(c => $"`{((DbPropertyExpression)c.Property).Property.Name}`")) +
                    ") VALUES (" + string.Join(", ", insert.SetClauses.Cast<DbSetClause>().Select(c => Sql(c.Value, command))) + ")" +
                    // The one store-generated column of these tables is the identity key.
                    (insert.Returning == null ? "" : $"; SELECT LAST_INSERT_ID() AS `{((RowType)insert.Returning.ResultType.EdmType).Properties[0].Name}`"),
                _ => throw new NotSupportedException(tree.GetType().Name)
            };
            return CreateCommandDefinition(command);
        }

        private static DbType DbTypeOf(TypeUsage type) =>
            Enum.Parse<DbType>(((PrimitiveType)type.EdmType).PrimitiveTypeKind.ToString());

        private static string Table(DbExpression scan)
        {
            EntitySet set = (EntitySet)((DbScanExpression)scan).Target;
            return $"`{set.Table ?? set.Name}`";
        }

        private static string From(DbExpressionBinding input, MySqlCommand command) =>
            $"({Sql(input.Expression, command)}) AS `{input.VariableName}`";

        /// <summary>
        /// Only scans, projections, filters, limits, equality, AND, OR, IS NULL, properties,
        /// variables, parameters, constants and NULL are translated. Anything else throws, unlike
        /// the real provider.
        /// </summary>
        private static string Sql(DbExpression e, MySqlCommand command)
        {
            switch (e)
            {
                case DbScanExpression scan:
                    return $"SELECT * FROM {Table(scan)}";
                case DbProjectExpression project:
                    DbNewInstanceExpression row = (DbNewInstanceExpression)project.Projection;
                    var names = ((RowType)row.ResultType.EdmType).Properties;
                    return "SELECT " + string.Join(", ", row.Arguments.Select((a, i) => $"{Sql(a, command)} AS `{names[i].Name}`")) + $" FROM {From(project.Input, command)}";
                case DbFilterExpression filter:
                    return $"SELECT * FROM {From(filter.Input, command)} WHERE {Sql(filter.Predicate, command)}";
                case DbLimitExpression limit:
                    return $"{Sql(limit.Argument, command)} LIMIT {Sql(limit.Limit, command)}";
                case DbPropertyExpression property:
                    return $"{Sql(property.Instance, command)}.`{property.Property.Name}`";
                case DbVariableReferenceExpression variable:
                    return $"`{variable.VariableName}`";
                case DbParameterReferenceExpression parameter:
                    return "@" + parameter.ParameterName;
                case DbConstantExpression constant:
                    MySqlParameter value = new MySqlParameter { ParameterName = $"@c{command.Parameters.Count}", DbType = DbTypeOf(constant.ResultType), Value = constant.Value };
                    command.Parameters.Add(value);
                    return value.ParameterName;
                case DbNullExpression _:
                    return "NULL";
                case DbIsNullExpression isNull:
                    return $"({Sql(isNull.Argument, command)} IS NULL)";
                case DbAndExpression and:
                    return $"({Sql(and.Left, command)} AND {Sql(and.Right, command)})";
                case DbOrExpression or:
                    return $"({Sql(or.Left, command)} OR {Sql(or.Right, command)})";
                case DbComparisonExpression comparison when comparison.ExpressionKind == DbExpressionKind.Equals:
                    return $"({Sql(comparison.Left, command)} = {Sql(comparison.Right, command)})";
            }
            throw new NotSupportedException(e.ExpressionKind.ToString());
        }
    }
}

/*
 * Builds parameterized MySQL SELECT, UPDATE and INSERT statements from an entity's table metadata,
 * over a connection opened in the constructor and closed by Dispose. Each method writes its
 * statement up to WHERE or VALUES and hands it to Command. Command binds column values as @p0, @p1
 * and so on in field order, then appends the filter's SQL. The constructor is internal, so
 * EntityHelper.Create is the way in from outside the assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MySqlConnector;

namespace QuaraNo.Orm.Entities
{
    public static class EntityHelper
    {
        /// <summary>
        /// Opens a unit of work on the database named by the environment variable ORM_CONNECTION.
        /// </summary>
        public static UnitOfWork Create()
        {
            return new UnitOfWork(Environment.GetEnvironmentVariable("ORM_CONNECTION"));
        }
    }

    /// <summary>
    /// One open connection; every statement takes its values as parameters.
    /// </summary>
    public class UnitOfWork : IDisposable
    {
        private readonly MySqlConnection connection;

        internal UnitOfWork(string connectionString)
        {
            connection = new MySqlConnection(connectionString);
            // Opening here means a wrong connection string or an unreachable server throws from
            // EntityHelper.Create, before any statement runs.
            connection.Open();
        }

        /// <summary>
        /// The first row that matches, or null.
        /// </summary>
        public T FetchEntity<T>(EntityPredicate filter) where T : EntityBase, new()
        {
            // A new instance supplies the table and field list, and the same instance is filled
            // and returned when a row matches.
            var entity = new T();
            var fields = entity.Table.Fields;
            var sql = "SELECT " + string.Join(", ", fields.Select(f => Quote(f))) + " FROM `" + entity.Table.Name + "` WHERE ";
            using (var command = Command(sql, new List<object>(), filter))
            using (var reader = command.ExecuteReader())
            {
                if (!reader.Read()) return null;
                // Reader column i is fields[i], since the SELECT lists the fields in that order;
                // rows after the first are not read.
                for (var i = 0; i < fields.Count; i++) entity.Load(fields[i], reader.GetValue(i));
                return entity;
            }
        }

        /// <summary>
        /// Writes the entity's changed fields to every row that matches; returns how many matched.
        /// </summary>
        public int UpdateDirect<T>(T entity, EntityPredicate filter) where T : EntityBase
        {
            var fields = entity.ChangedFields;
            // Example: changed fields A and B give SET `A` = @p0, `B` = @p1 WHERE, and the values
            // list below is built in the same order, so each placeholder gets its own field's
            // value.
            var sql = "UPDATE `" + entity.Table.Name + "` SET " + string.Join(", ", fields.Select((f, i) => Quote(f) + " = @p" + i)) + " WHERE ";
            using (var command = Command(sql, fields.Select(f => entity[f]).ToList(), filter))
            {
                return command.ExecuteNonQuery();
            }
        }

        internal long Insert(EntityBase entity)
        {
            var fields = entity.ChangedFields;
            // Only changed fields are listed, so columns left out take their database defaults.
            var sql = "INSERT INTO `" + entity.Table.Name + "` (" + string.Join(", ", fields.Select(f => Quote(f))) + ") VALUES (" + string.Join(", ", fields.Select((f, i) => "@p" + i)) + ")";
            using (var command = Command(sql, fields.Select(f => entity[f]).ToList(), null))
            {
                command.ExecuteNonQuery();
                return command.LastInsertedId;
            }
        }

        private MySqlCommand Command(string sql, IList<object> values, EntityPredicate filter)
        {
            var command = new MySqlCommand(sql, connection);
            for (var i = 0; i < values.Count; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
            if (filter != null)
            {
                command.CommandText += filter.Sql;
                // The filter brings its SQL text and exactly one value, bound as @w.
                command.Parameters.AddWithValue("@w", filter.Value);
            }

            return command;
        }

        private static string Quote(iEntityField field)
        {
            return "`" + field.Name + "`";
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }
}

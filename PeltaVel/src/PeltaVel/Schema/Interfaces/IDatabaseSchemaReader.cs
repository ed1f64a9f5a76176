/*
 * Declares an asynchronous read of a database schema from a connection string.
 */
using System.Threading.Tasks;
using PeltaVel.Schema.Models;

namespace PeltaVel.Schema.Interfaces;

public interface IDatabaseSchemaReader
{
    Task<DatabaseSchema> ReadSchemaAsync(
        string connectionString);
}

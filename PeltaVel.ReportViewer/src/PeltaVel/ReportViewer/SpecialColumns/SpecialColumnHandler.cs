/*
 * Classifies a column for data modification by lower-casing its name, its type name and the
 * provider name, then matching substrings. The provider name selects at most one database branch.
 * Each branch starts from an all-false SpecialColumnBehavior and replaces it through
 * with-expressions, so later checks add flags without clearing earlier ones. IsReadOnly and
 * ShouldSkipInDataModification are thin wrappers that rebuild the behavior on every call.
 */
using PeltaVel.ReportViewer.Extensions;

namespace PeltaVel.ReportViewer.SpecialColumns
{
    /// <summary>
    /// Provider-agnostic, machine-agnostic handler.
    /// All logic is pure string matching against column metadata.
    /// Returns immutable behavior records.
    /// </summary>
    public class SpecialColumnHandler : ISpecialColumnHandler
    {
        public SpecialColumnBehavior GetBehavior(DbColumnInfo column, string providerName)
        {
            var behavior = new SpecialColumnBehavior();

            var name = column.ColumnName?.ToLowerInvariant() ?? "";
            var type = column.DataTypeName?.ToLowerInvariant() ?? "";
            // providerName is dereferenced without a null check, so a null name throws
            // NullReferenceException; a null column name or type name becomes an empty string.
            var provider = providerName.ToLowerInvariant();

            // ── SQL Server ────────────────────────────────────────────────
            if ((provider.Contains("sqlclient") || provider.Contains("sql")) &&
                !provider.Contains("mysql") && !provider.Contains("sqlite") &&
                !provider.Contains("npgsql") && !provider.Contains("postgres"))
            {
                // This branch is taken for any provider containing "sql" except MySQL, SQLite and
                // PostgreSQL names, and those exclusions are needed because "mysql" and "sqlite"
                // also contain "sql"; for example, "Microsoft.Data.SqlClient" lands here.
                // Read-only, computed and rowversion columns are skipped on both insert and update
                // and are given the rowversion hint.
                if (column.IsReadOnly || column.IsComputed ||
                    name == "timestamp" || type == "rowversion" || type == "timestamp")
                {
                    behavior = behavior with
                    {
                        IsReadOnly = true,
                        SkipInInsert = true,
                        SkipInUpdate = true,
                        SpecialTypeHint = "rowversion"
                    };
                }

                // Identity columns are skipped on insert only, so an update can still include
                // them.
                if (column.IsIdentity || type.Contains("identity"))
                {
                    behavior = behavior with
                    {
                        IsIdentity = true,
                        SkipInInsert = true
                    };
                }

                // Spatial, hierarchyid and xml types become read-only without a type hint.
                if (type == "geography" || type == "geometry" ||
                    type == "hierarchyid" || type == "xml")
                {
                    behavior = behavior with
                    {
                        IsReadOnly = true,
                        SkipInInsert = true,
                        SkipInUpdate = true
                    };
                }
            }
            // ── Oracle / ODP.NET ──────────────────────────────────────────
            else if (provider.Contains("oracle"))
            {
                // An Oracle provider reaches this branch only if its name lacks "sql", because the
                // SQL Server check runs first.
                if (column.IsReadOnly || type == "virtual" || name.Contains("generated always"))
                {
                    behavior = behavior with
                    {
                        IsReadOnly = true,
                        SkipInInsert = true,
                        SkipInUpdate = true
                    };
                }

                // Large-object types only gain IsLargeObject and stay writable unless another
                // check marks them.
                if (type == "raw" || type.StartsWith("long") ||
                    type.Contains("clob") || type.Contains("blob"))
                {
                    behavior = behavior with { IsLargeObject = true };
                }

                if (type.Contains("identity"))
                {
                    behavior = behavior with
                    {
                        IsIdentity = true,
                        SkipInInsert = true
                    };
                }
            }
            // ── PostgreSQL ────────────────────────────────────────────────
            else if (provider.Contains("npgsql") || provider.Contains("postgres"))
            {
                if (column.IsReadOnly || type.Contains("generated") ||
                    name.StartsWith("generated"))
                {
                    behavior = behavior with
                    {
                        IsReadOnly = true,
                        SkipInInsert = true,
                        SkipInUpdate = true
                    };
                }

                // serial and bigserial count as identity, so inserts omit them.
                if (type == "serial" || type == "bigserial" || type.Contains("identity"))
                {
                    behavior = behavior with
                    {
                        IsIdentity = true,
                        SkipInInsert = true
                    };
                }

                if (type == "jsonb" || type == "json" ||
                    type.Contains("array") || type.Contains("geometry"))
                {
                    behavior = behavior with { IsLargeObject = true };
                }
            }
            // ── MySQL / MariaDB ───────────────────────────────────────────
            else if (provider.Contains("mysql"))
            {
                if (column.IsReadOnly || type.Contains("generated") ||
                    name.Contains("generated"))
                {
                    behavior = behavior with
                    {
                        IsReadOnly = true,
                        SkipInInsert = true,
                        SkipInUpdate = true
                    };
                }

                // Only a type name exactly equal to auto_increment counts as identity here.
                if (type == "auto_increment")
                {
                    behavior = behavior with
                    {
                        IsIdentity = true,
                        SkipInInsert = true
                    };
                }
            }
            // ── SQLite ────────────────────────────────────────────────────
            else if (provider.Contains("sqlite"))
            {
                if (column.IsReadOnly || type.Contains("generated") ||
                    name.Contains("generated"))
                {
                    behavior = behavior with
                    {
                        IsReadOnly = true,
                        SkipInInsert = true,
                        SkipInUpdate = true
                    };
                }

                // A column named rowid, or with a type name containing autoincrement, counts as
                // identity.
                if (type.Contains("autoincrement") || name == "rowid")
                {
                    behavior = behavior with
                    {
                        IsIdentity = true,
                        SkipInInsert = true
                    };
                }
            }

            // Generic fallback: always protect flagged read-only columns
            if (column.IsReadOnly && !behavior.IsReadOnly)
            {
                // Every branch above already maps column.IsReadOnly to read-only, so this step
                // only changes the result when the provider matched no branch, as with an
                // unrecognized provider name.
                behavior = behavior with
                {
                    IsReadOnly = true,
                    SkipInInsert = true,
                    SkipInUpdate = true
                };
            }

            return behavior;
        }

        public bool IsReadOnly(DbColumnInfo column, string providerName)
            => GetBehavior(column, providerName).IsReadOnly;

        public bool ShouldSkipInDataModification(DbColumnInfo column, string providerName, bool isInsert)
        {
            // For example, an identity column on SQL Server gives true for an insert and false for
            // an update.
            var b = GetBehavior(column, providerName);
            return isInsert ? b.SkipInInsert : b.SkipInUpdate;
        }
    }
}

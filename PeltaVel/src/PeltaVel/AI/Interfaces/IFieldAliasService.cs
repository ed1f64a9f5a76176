/*
 * Declares an asynchronous, cancellable contract that turns a set of field names into a
 * string-to-string alias dictionary.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PeltaVel.AI.Interfaces;

public interface IFieldAliasService
{
    Task<Dictionary<string, string>> GenerateAliasesAsync(IEnumerable<string> fieldNames, CancellationToken cancellationToken = default);
}

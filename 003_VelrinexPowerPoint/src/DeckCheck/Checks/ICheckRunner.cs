/*
 * Contract for a single deck-check rule, named by RuleId, that inspects a deck snapshot under a
 * config and yields findings while honouring cancellation.
 */
using System.Collections.Generic;
using System.Threading;
using Velrinex.PowerPoint.DeckCheck.Config;
using Velrinex.PowerPoint.DeckCheck.Snapshot;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Checks
{
    public interface ICheckRunner
    {
        string RuleId { get; }

        IEnumerable<DeckCheckResult> Run(
            DeckSnapshot snapshot,
            DeckCheckConfig config,
            CancellationToken cancellationToken);
    }
}

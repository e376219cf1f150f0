/*
 * Offers fix actions for one deck-check finding of the rule named by RuleId.
 */
using System.Collections.Generic;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Fixes
{
    public interface IFixProvider
    {
        string RuleId { get; }

        IEnumerable<FixAction> GetFixes(DeckCheckResult result);
    }
}

/*
 * Bundles a persona's archetype, display text, budget style, goals, tips and named trait scores
 * into one positional record.
 */
using System.Collections.Generic;

namespace CynoVo.Services
{
    /// <summary>
    /// Record equality compares the lists and dictionary by reference, not by their contents.
    /// </summary>
    public record PersonaResult(
        string Archetype,
        string Emoji,
        string Tagline,
        string Description,
        string BudgetStyle,
        List<string> Goals,
        List<string> Tips,
        Dictionary<string, double> Traits,
        List<string> TopTraits
    );
}

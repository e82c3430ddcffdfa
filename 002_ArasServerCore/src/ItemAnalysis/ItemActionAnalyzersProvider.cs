/*
 * Gives item analysis a single ItemActionAnalyzer built from the allowed action names. A null list
 * is rejected at construction, and each GetAnalyzers call builds a new list.
 */
using System;
using System.Collections.Generic;
using Aras.Server.Core.ItemAnalysis.Analyzers;
using Aras.Server.ItemAnalysis;

namespace Aras.Server.Core.ItemAnalysis;

internal class ItemActionAnalyzersProvider : IAnalyzersProvider
{
    private readonly IReadOnlyCollection<string> _allowedActions;

    public ItemActionAnalyzersProvider(IReadOnlyCollection<string> allowedActions)
    {
        _allowedActions = allowedActions ?? throw new ArgumentNullException(nameof(allowedActions));
    }

    public IReadOnlyCollection<IItemAnalyzer> GetAnalyzers()
    {
        return new List<IItemAnalyzer> { new ItemActionAnalyzer(_allowedActions) };
    }
}

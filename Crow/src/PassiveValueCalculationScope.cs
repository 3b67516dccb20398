using System;
using System.Collections.Generic;

/// <summary>
/// Remembers StatusManager's summed passive value per stat while at least one scope is open, so a
/// calculation that asks for the same stat many times sums it once. Scopes can nest; the values
/// are dropped when the outermost scope closes, and ClearValues drops them at once when stats
/// change. Outside a scope nothing is stored or returned.
/// </summary>
public sealed class PassiveValueCalculationScope
{
    private readonly Dictionary<Chart.Stat, double> values = new Dictionary<Chart.Stat, double>();
    private int depth = 0;

    public IDisposable Enter()
    {
        depth++;
        return new Handle(this);
    }

    public bool TryGetValue(Chart.Stat stat, out double value)
    {
        value = 0;
        return depth > 0 && values.TryGetValue(stat, out value);
    }

    public void Store(Chart.Stat stat, double value)
    {
        if (depth > 0)
            values[stat] = value;
    }

    public void ClearValues()
    {
        values.Clear();
    }

    private void Exit()
    {
        depth--;
        if (depth == 0)
            values.Clear();
    }

    /// <summary>
    /// Only the first Dispose leaves the scope.
    /// </summary>
    private sealed class Handle : IDisposable
    {
        private PassiveValueCalculationScope owner;

        public Handle(PassiveValueCalculationScope owner)
        {
            this.owner = owner;
        }

        public void Dispose()
        {
            if (owner == null)
                return;

            owner.Exit();
            owner = null;
        }
    }
}

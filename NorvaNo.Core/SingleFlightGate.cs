using System.Threading;

namespace NorvaNo.Core;

/// <summary>Lets one caller through until it calls <see cref="Exit"/>; the others are turned away.</summary>
public sealed class SingleFlightGate
{
    private int _entered;

    public bool TryEnter() => Interlocked.CompareExchange(ref _entered, 1, 0) == 0;

    public void Exit() => Volatile.Write(ref _entered, 0);
}

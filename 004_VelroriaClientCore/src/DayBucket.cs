namespace Velroria.Client;

/// <summary>One day's tally for the usage chart.</summary>
public sealed record DayBucket(DateOnly Day, int Succeeded, int Failed, int Cancelled, decimal Minutes)
{
    /// <summary>
    /// Counts the three outcomes only. Minutes is a duration, not a job count.
    /// </summary>
    public int Total => Succeeded + Failed + Cancelled;
}

/// <summary>One pipeline stage and how many completed jobs it took.</summary>
public sealed record StageCount(string Stage, int Count);

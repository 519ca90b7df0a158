using static Valsadex.Serializer;
using System.Diagnostics;

namespace Valsadex;

public sealed class TimedMruItem 
    : ICustomSerializable
{
	/// <summary>
	/// Gets when the object was created or last touched.
	/// </summary>
	public DateTimeOffset Touched { get; private set; }
	/// <summary>
	/// Gets the number of ticks it took to produce the object.
	/// </summary>
    public long ProductionTicks { get; private set; }

    /// <summary>
    /// Touches the object (updates <see cref="Touched"/> to <see cref="DateTimeOffset.UtcNow"/>)
    /// </summary>
    public TimedMruItem Touch() 
    { 
        Touched = DateTimeOffset.UtcNow;
        return this;
    }

    /// <summary>
    /// Initializes the object
    /// </summary>
    public TimedMruItem() => ProductionTicks = 1;		// initialize with 1 because of division of values

    /// <summary>
    /// Returns the time-adjusted recency, taking into account the production time which might be compensated so it's cheaper to dispose an item with a higher production effort than one with a lower effort.
    /// </summary>
    public float GetProductionTimeAdjustedRecency(DateTimeOffset now) => (float)(now - Touched).Ticks / ProductionTicks;

    /// <summary>
    /// Produces the disposable item and stores the time it took to produce (produce represents the production code).
    /// </summary>
    /// <param name="produce">The action building the proper item.</param>
    public void TimeProduction(Action produce)
    {
        Touch();
        var timer = Stopwatch.StartNew();
        produce();
        ProductionTicks = timer.ElapsedTicks;
    }

    /// <summary>
    /// Potentially asynchronously produces the disposable item and stores the time it took to produce (produceAsync represents the production code).
    /// </summary>
    /// <param name="produceAsync">The function building the proper item.</param>
    public async Task TimeProductionAsync(Func<Task> produceAsync)
    {
        Touch();
        var timer = Stopwatch.StartNew();
        await produceAsync().NoSync();
        ProductionTicks = timer.ElapsedTicks;
    }

    /// <inheritdoc/>
    public override string ToString() => ((ICustomSerializable)this).OnSerialize();

    /// <summary>
    /// Parses the given text element and returns a proper object.
    /// </summary>
    public static TimedMruItem Parse(string text)
    {
        var instance = new TimedMruItem();
        ((ICustomSerializable)instance).OnDeserialize(text);
        return instance;
    }


    string ICustomSerializable.OnSerialize() => $"{Touched:o}#{ProductionTicks}";

    void ICustomSerializable.OnDeserialize(string serialization)
    {
        var parts = serialization.Split('#', StringSplitOptions.None);
        Touched = DateTimeOffset.Parse(parts[0].Trim());
        ProductionTicks = long.Parse(parts[1].Trim());
    }
}

namespace Valsadex;

/// <summary>A structure accumulating statistics.</summary>
public struct Stats: IEquatable<Stats>
{
    /// <summary>The number of the data points.</summary>
    public uint Count;

    /// <summary>The number of the zero valued data points.</summary>
    public uint ZeroCount;

    /// <summary>The minimum value of the data points.</summary>
    public double Min;

    /// <summary>The maximum value of the data points.</summary>
    public double Max;
    
    /// <summary>The sum of the data points accumulated.</summary>
    public double Sum;

    /// <summary>The sum of the squares of the data points accumulated.</summary>
    public double SumSquare;

    /// <summary>The mean of the data points.</summary>
    public double Mean => Count == 0? 0: Sum/Count;

    /// <summary>The variance of the data points.</summary>
    public double Variance => Count <= 1? 0: (SumSquare - Sum * Sum / Count) / (Count - 1);
    
    /// <summary>The standard deviation of the data points.</summary>
    public double StandardDeviation => Math.Sqrt(Variance);

    /// <summary>Returns a string describing this statistics data.</summary>
    public override string ToString() => $"n={Count}, n₀={ZeroCount}, [{Min};{Max}], Σ={Sum}, μ={Mean}, Σ²={SumSquare}, σ={StandardDeviation}";

    public override bool Equals(object? obj) => obj is Stats stats && Equals(stats);
    public bool Equals(Stats other) =>
        Count == other.Count && ZeroCount == other.ZeroCount && Min == other.Min && Max == other.Max &&
        Math.Abs(Sum - other.Sum) / (Sum != 0? Math.Abs(Sum): 1) < 1e-10 &&
        Math.Abs(SumSquare - other.SumSquare) / (SumSquare != 0? SumSquare: 1) < 1e-10;
    public override int GetHashCode() => ((((unchecked(1260088485 * -1521134295) + Count.GetHashCode())
                                                                  * -1521134295 + ZeroCount.GetHashCode())
                                                                  * -1521134295 + Min.GetHashCode())
                                                                  * -1521134295 + Max.GetHashCode())
                                                                  * -1521134295 + Sum.GetHashCode();

    public static bool operator ==(Stats stats1, Stats stats2) => stats1.Equals(stats2);
    public static bool operator !=(Stats stats1, Stats stats2) => !(stats1 == stats2);


}
/// <summary>Constructs an values statistic over items.</summary>
/// <seealso cref="Aggregate{I,G,V,A}.Value"/>
/// <typeparam name="I">The type of the items being aggregated over.</typeparam>
/// <typeparam name="G">A type of the associates implementing the <see cref="IGetValue{I,V}.GetValue"/> interface.</typeparam>
public class Stats<I, G>: Aggregate<I, G, double, Stats>
    where I: Item
    where G: IGetValue<I, double>, new()
{
    protected override void AggregateValue(Item.Operations operation, double value, double oldValue)
    {
        switch(operation)
        {
            case Item.Operations.Add:
                Value = new Stats
                {
                    Count = Value.Count + 1,
                    ZeroCount = Value.ZeroCount + (value == 0? 1u: 0),
                    Min = value == 0? Value.Min: (Value.Count == Value.ZeroCount? value: Math.Min(Value.Min, value)),
                    Max = value == 0? Value.Max: (Value.Count == Value.ZeroCount? value: Math.Max(Value.Max, value)),
                    Sum = Value.Sum + value,
                    SumSquare = Value.SumSquare + value * value
                };
                break;
            case Item.Operations.Update:
                Value = new Stats
                {
                    Count = Value.Count,
                    ZeroCount = Value.ZeroCount + (value == 0? 1u: 0) - (oldValue == 0? 1u: 0),
                    Min = value == 0? Value.Min: (Value.Count - Value.ZeroCount == (oldValue == 0? 0u: 1u)? value: Math.Min(Value.Min, value)),
                    Max = value == 0? Value.Max: (Value.Count - Value.ZeroCount == (oldValue == 0? 0u: 1u)? value: Math.Max(Value.Max, value)),
                    Sum = Value.Sum + value - oldValue,
                    SumSquare = Value.SumSquare - oldValue * oldValue + value * value
                };
                break;
            case Item.Operations.Delete:
                Value = new Stats
                {
                    Count = Value.Count - 1,
                    ZeroCount = Value.ZeroCount - (oldValue == 0? 1u: 0),
                    Min = Value.Min,
                    Max = Value.Max,
                    Sum = Value.Sum - oldValue,
                    SumSquare = Value.SumSquare - oldValue * oldValue
                };
                break;
            default:
                break;
        }
    }
}

using static Valsadex.Item;

namespace Valsadex
{
    /// <summary>
    /// Building aggregated values by watching operations in a repository.
    /// </summary>
    /// <typeparam name="I">The item type</typeparam>
    /// <typeparam name="G">The type providing the values to be aggregated</typeparam>
    public class Sum<I, G> 
        : Aggregate<I, G, double, double>
        where I : Item
        where G : IGetValue<I, double>, new()
    {
        /// <summary>
        /// Implementation of the value aggregation algoritm.
        /// </summary>
        protected override void AggregateValue(Operations operation, double value, double oldValue)
        {
            // Any other operation leaves the total unchanged.
            switch(operation)
            {
                case Operations.Add:
                    Value += value;
                    return;
                case Operations.Update:
                    // The item's old value is swapped for its new one by adding only the
                    // difference. For example, a total of 10 with an update from 3 to 5 becomes
                    // 12.
                    Value += value - oldValue;
                    return;
                case Operations.Delete:
                    // Only the old value counts on delete, because the new value has no effect on
                    // the total.
                    Value -= oldValue;
                    return;
            }
        }
    }

    /// <summary>
    /// Building aggregated values by watching operations in a repository.
    /// </summary>
    /// <typeparam name="I">The item type</typeparam>
    /// <typeparam name="G">The type providing the values to be aggregated</typeparam>
    public class DecimalSum<I, G>
        : Aggregate<I, G, decimal, decimal>
        where I : Item
        where G : IGetValue<I, decimal>, new()
    {
        /// <summary>
        /// Implementation of the value aggregation algoritm.
        /// </summary>
        protected override void AggregateValue(Operations operation, decimal value, decimal oldValue)
        {
            switch (operation)
            {
                case Operations.Add:
                    Value += value;
                    return;
                case Operations.Update:
                    // Unlike double, decimal sums carry no binary rounding drift, but they throw
                    // on overflow.
                    Value += value - oldValue;
                    return;
                case Operations.Delete:
                    Value -= oldValue;
                    return;
            }
        }
    }
}

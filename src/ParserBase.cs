/*
 * Shared helpers for line parsers that read from a producer-fed queue: taking or peeking the next
 * line with a bounded wait. One regex splits each line into indent, token, declaration (':', '->'
 * or none), right-hand side and an optional '#' comment.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Valsadex
{
    public partial class ParserBase
    {
        protected static readonly Regex lineMatcher = GetLineMatcherRegex();
        
        /// <summary>
        /// Polls every 100 ms. After 45 failed tries, about 4.5 seconds, it throws a timeout. Null
        /// means the queue is completed and drained.
        /// </summary>
        protected static async Task<string> TakeSourceLineAsync(string sourceName, BlockingCollection<string> source)
        {
            var tries = 45;
            while (!source.IsCompleted)
            {
                if (source.TryTake(out var line))
                    return line;

                if (--tries < 0)
                    throw new TimeoutException($"Sourcelines not available from {sourceName}.");

                await Task.Delay(TimeSpan.FromMilliseconds(100));
            }
            return null;
        }

        // the next line without taking it, once the producer has queued it; null at the end of the source
        protected static string PeekSourceLine(BlockingCollection<string> source)
        {
            SpinWait.SpinUntil(() => source.Count > 0 || source.IsAddingCompleted, TimeSpan.FromSeconds(4.5));
            return source.FirstOrDefault();
        }

        protected class IssueItem : NamedItem
        {
            public IssueItem(string name)
            {
                Name = name;
                IsSynthesized = true;
            }

            public override string ToString() => Name;
        }

        [GeneratedRegex("(?<indent> *)(?<token>[_a-zA-Z][_0-9a-zA-Z\\\\]*)\\s*(?<declaration>:|->|)\\s*(?<rhs>[^#]*)((?<comment>#.*\\z)|\\s*\\z)")]
        private static partial Regex GetLineMatcherRegex();
    }
}

using System.Collections;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using static Valsadex.Serializer;

namespace Valsadex
{
    public static partial class StringExtensions
    {
        static readonly SHA1 sha1 = SHA1.Create();

        /// <summary>
        /// Pairs the given format string with the given arguments.
        /// </summary>
        /// <param name="format">The format string to be used.</param>
        /// <param name="args">The arguments belonging to the format string.</param>
        /// <returns>A tuple of the <paramref name="format"/> string and the <paramref name="args"/>.</returns>
        public static (string Format, object?[] Args) With(this string format, params object?[] args)
            => (format, default(string?), default(string?), default(string?)).With(args);

        /// <summary>
        /// Concat a format string with the second format string if the first argument is not null.
        /// </summary>
        /// <param name="format">The leading format string and the format string to be appended when the first argument is not null.</param>
        /// <param name="args">The arguments belonging to the format strings.</param>
        /// <returns>A tuple as produced by the <see cref="With(string, object?[])">With format method</see>.</returns>
        public static (string Format, object?[] Args) With(this (string Format, string? Format2) format, params object?[] args)
            => (format.Format, format.Format2, default(string?), default(string?)).With(args);

        /// <summary>
        /// Concat a format string with the second format string if the first argument is not null, and so on.
        /// </summary>
        /// <param name="format">The leading format string and the format strings to be appended when the first or second argument is not null.</param>
        /// <param name="args">The arguments belonging to the format strings.</param>
        /// <returns>A tuple as produced by the <see cref="With(string, object?[])">With format method</see>.</returns>
        public static (string Format, object?[] Args) With(this (string Format, string? Format2, string? Format3) format, params object?[] args)
            => (format.Format, format.Format2, format.Format3, default(string?)).With(args);

        /// <summary>
        /// Concat a format string with the second format string if the first argument is not null, and so on.
        /// </summary>
        /// <param name="format">The leading format string and the format strings to be appended when the first, second or third argument is not null.</param>
        /// <param name="args">The arguments belonging to the format strings.</param>
        /// <returns>A tuple of the concatenated format string and the <paramref name="args"/>.</returns>
        public static (string Format, object?[] Args) With(this (string Format, string? Format2, string? Format3, string? Format4) format, params object?[] args)
        {
            var stringBuilder = new StringBuilder(format.Format);

            if (format.Format2 != null && args.Length > 0 && args[0] != null)
                stringBuilder.Append(format.Format2);

            if (format.Format3 != null && args.Length > 1 && args[1] != null)
                stringBuilder.Append(format.Format3);

            if (format.Format4 != null && args.Length > 2 && args[2] != null)
                stringBuilder.Append(format.Format4);

            return (stringBuilder.ToString(), args);
        }

        public static (string Leading, string? Trailing) Separate(this string value, char separator = '.', bool separateAtLastOccurrence = false)
        {
            if (value is null)
                return (null!, null);

            var index = separateAtLastOccurrence ? value.LastIndexOf(separator) : value.IndexOf(separator);
            return index < 0 ? (value.Trim(), null) : (value[..index].Trim(), value[++index..].Trim());
        }

        public static string Prefix(this string value, string prefix) => $"{prefix}{value}";

        public static string? Concat(this string? value, object? other, object? tie = null)
        {
            if (string.IsNullOrWhiteSpace(value))
                return other?.ToString();

            return string.IsNullOrWhiteSpace(other?.ToString()) ? value : $"{value}{tie ?? '.'}{other}";
        }

        public static string? Dash(this string value, object? other)
            => value.Concat(other, '-');

        public static string? DashEx(this string value, object? other)
            => value.Concat(other, " - ");

        public static string? Join(this IEnumerable<string> values, string? separator = "")
            => values?.Any() == true ? string.Join(separator, values) : null;

        public static string? Join(this IEnumerable<string> values, char separator)
            => values?.Any() == true ? string.Join($"{separator}", values) : null;

        /// <summary>
        /// Compress the given string into a new byte array.
        /// </summary>
        /// <param name="text">The raw unicode string to be compressed.</param>
        /// <returns>The compressed bytes or null if the given string is null.</returns>
        public static byte[]? CompressToByteArray(this string? text, CompressionLevel compressionLevel = CompressionLevel.Fastest)
        {
            if (text is null || string.IsNullOrWhiteSpace(text))
                return null;

            using var memoryStream = new MemoryStream(text.Length);
            using (StreamWriter sw = new(new DeflateStream(memoryStream, compressionLevel)))
                sw.Write(text);
            return memoryStream.ToArray();
        }

        /// <summary>
        /// Decompresses bytes compressed by <see cref="CompressToByteArray(string?, CompressionLevel)"/>.
        /// </summary>
        /// <returns>The decompressed string or null if the given bytes are null.</returns>
        public static string? Decompress(this byte[]? bytes)
        {
            if (bytes is null)
                return null;

            using var sr = new StreamReader(new DeflateStream(new MemoryStream(bytes), CompressionMode.Decompress));
            return sr.ReadToEnd();
        }

        /// <summary>
        /// Compress the given string into a Base64 encoded string.
        /// </summary>
        /// <param name="text">The data to be compressed, which will be unicode encoded before compressing.</param>
        /// <param name="compressionLevel">The compression level to use.</param>
        /// <returns>The Base64 encoded compressed string or null if the given string is null.</returns>
        public static string? CompressToBase64String(this string? text, CompressionLevel compressionLevel = CompressionLevel.Fastest)
            => text is null ? null :
                string.IsNullOrWhiteSpace(text) ? string.Empty :
                    Convert.ToBase64String(text.CompressToByteArray(compressionLevel)!);

        /// <summary>
        /// Decompress a Base64 encoded string that has been compressed by <see cref="CompressToBase64String(string?, CompressionLevel)"/>.
        /// </summary>
        /// <param name="base64text">The Base64 encoded compressed string.</param>
        /// <returns>The decompressed string or null if the given Base64 encoded string is null.</returns>
        public static string? DecompressFromBase64String(this string? base64text)
            => base64text is null ? null :
                string.IsNullOrWhiteSpace(base64text) ? string.Empty :
                    Convert.FromBase64String(base64text).Decompress();

        public static string GetSha1HashAsBase64String(this string value)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(value);
            lock (sha1)
                bytes = sha1.ComputeHash(bytes);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Splits some data into two using a given key.
        /// </summary>
        /// <param name="key">A key with at least 4 characters.</param>
        /// <param name="value">The data to be split.</param>
        public static (string Main, string Residue) Shred(this string key, string value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (key.Length < 4) throw new ArgumentOutOfRangeException(nameof(key), "Minimum length is 4.");

            var main = new StringBuilder(value.Length);
            var residue = new StringBuilder(value.Length);
            using (var valueEnumerator = value.GetEnumerator())
                while (true)
                    foreach (var k in key)
                    {
                        for (var r = k & 3; r > 0; r--)
                            if (valueEnumerator.MoveNext())
                                main.Append(valueEnumerator.Current);
                            else return (main.ToString(), residue.ToString());

                        if (valueEnumerator.MoveNext())
                            residue.Append(valueEnumerator.Current);
                        else return (main.ToString(), residue.ToString());
                    }
        }

        /// <summary>
        /// Splices two sub strings into one.
        /// </summary>
        /// <param name="key">A key with at least 4 characters.</param>
        /// <param name="main">The main string containing all but all "fourth" residue characters.</param>
        /// <param name="residue">The residue string containing all but all "main" characters.</param>
        public static string Splice(this string key, string main, string residue)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (key.Length < 4) throw new ArgumentOutOfRangeException(nameof(key), "Minimum length is 4.");

            var value = new StringBuilder(main.Length + residue.Length);
            using (var mainEnumerator = (main ?? throw new ArgumentNullException(nameof(main))).GetEnumerator())
            using (var residueEnumerator = (residue ?? throw new ArgumentNullException(nameof(residue))).GetEnumerator())
            {
                while (Interleave()) { }

                while (mainEnumerator.MoveNext())
                    value.Append(mainEnumerator.Current);

                while (residueEnumerator.MoveNext())
                    value.Append(residueEnumerator.Current);

                bool Interleave()
                {
                    foreach (var k in key)
                    {
                        for (var r = k & 3; r > 0; r--)
                            if (mainEnumerator.MoveNext())
                                value.Append(mainEnumerator.Current);
                            else
                                return false;

                        if (!residueEnumerator.MoveNext())
                            return false;

                        value.Append(residueEnumerator.Current);
                    }
                    return true;
                }
            }

            return value.ToString();
        }

        /// <summary>
        /// Splits some data into two using a given key.
        /// </summary>
        /// <param name="key">A key with at least 4 characters.</param>
        /// <param name="value">The raw data to be split.</param>
        public static byte[][] Shred(this string key, byte[] value, int count = 2)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (key.Length < 4) throw new ArgumentOutOfRangeException(nameof(key), "Minimum key length is 4.");
            if (count < 2) throw new ArgumentOutOfRangeException(nameof(count), "Minimum count of shreds is 2.");

            var shreds = new List<byte>[count];
            var capacity = 4 * value.Length / count / 3; // allocate for ~1.333 original values (base64 ratio) per shred
            for (var c = 0; c < count; c++)
                shreds[c] = new List<byte>(capacity);

            var s = 0;                              // start with the first shred

            for (var v = 0; ; )                     // walk through all of the original values (bytes)
                foreach (var k in key)              // fetch values for each shred
                {
                    for (var i = k & 3; i >= 0; i--)    // add value i of 0 to 3 to the shred
                        if (v < value.Length)
                            shreds[s].Add(value[v++]);
                        else
                            // all original values used, return the shreds
                            return shreds.Select(shred => shred.ToArray()).ToArray();

                    if ((++s) == count)                 // if all shreds contain values, start again with the first
                        s = 0;
                }
        }

        /// <summary>
        /// Splices the shreds into a single array of bytes.
        /// </summary>
        /// <param name="key">A key with at least 4 characters.</param>
        /// <param name="shreds">The parts to be merged.</param>
        public static byte[] Splice(this string key, params byte[][] shreds)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (key.Length < 4) throw new ArgumentOutOfRangeException(nameof(key), "Minimum length is 4.");
            if (shreds.Length < 2) throw new ArgumentOutOfRangeException(nameof(shreds), "Minimum count of shreds is 2.");

            var s = 0;                                  // start with first shred
            var p = new int[shreds.Length];             // position in every shred, initialized to 0
            var count = shreds.Sum(s => s.Length);      // sum up the lengths of all shreds
            var value = new List<byte>(count);          // a list for all values in the shreds

            while (value.Count < count)                 // continue until all values in all shreds combined
                foreach (var k in key)                  // add up to "k" values of shred "s" to the list
                {
                    for (var i = k & 3; i >= 0; i--)
                        if (p[s] < shreds[s].Length)
                            value.Add(shreds[s][p[s]++]);

                    if ((++s) == shreds.Length)         // start again with the first shred
                        s = 0;
                }
            return value.ToArray();
        }
    }
}

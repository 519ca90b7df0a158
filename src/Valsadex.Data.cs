using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using static Valsadex.Serializer;
using System.Runtime.CompilerServices;
using System.Collections;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Resources;
using Valsadex;

namespace Valsadex
{
	/// <summary>
	/// Extension methods on <see cref="IEnumerable{T}"/>.
	/// </summary>
	public static class LinqExtensions
	{
		/// <summary>
		/// Concatenate two sequences together in order of <paramref name="first"/> then <paramref name="second"/>.
		/// </summary>
		/// <typeparam name="T">Type of items of the concatenated sequence.</typeparam>
		/// <param name="first">First sequence to concatenate.</param>
		/// <param name="second">Second sequence to concatenate.</param>
		/// <returns>Sequence with items consisting of all items of <paramref name="first"/> first followed by all items of <paramref name="second"/>.</returns>
		/// <remarks>Same as <see cref="Enumerable.Concat{T}(IEnumerable{T}, IEnumerable{T})"/>, except that this extension method can also deal with null <paramref name="first"/> and/or <paramref name="second"/>.</remarks>
		public static IEnumerable<T> Chain<T>(this T first, params T[] second) => first.Chain(second as IEnumerable<T>);
		/// <summary>
		/// Concatenate two sequences together in order of <paramref name="first"/> then <paramref name="second"/>.
		/// </summary>
		/// <typeparam name="T">Type of items of the concatenated sequence.</typeparam>
		/// <param name="first">First sequence to concatenate.</param>
		/// <param name="second">Second sequence to concatenate.</param>
		/// <returns>Sequence with items consisting of all items of <paramref name="first"/> first followed by all items of <paramref name="second"/>.</returns>
		/// <remarks>Same as <see cref="Enumerable.Concat{T}(IEnumerable{T}, IEnumerable{T})"/>, except that this extension method can also deal with null <paramref name="first"/> and/or <paramref name="second"/>.</remarks>
		public static IEnumerable<T> Chain<T>(this T first, IEnumerable<T> second) => first == null ?
		   (second ?? Array.Empty<T>()) :
		   new[] { first }.Chain(second);
		/// <summary>
		/// Concatenate two sequences together in order of <paramref name="first"/> then <paramref name="second"/>.
		/// </summary>
		/// <typeparam name="T">Type of items of the concatenated sequence.</typeparam>
		/// <param name="first">First sequence to concatenate.</param>
		/// <param name="second">Second sequence to concatenate.</param>
		/// <returns>Sequence with items consisting of all items of <paramref name="first"/> first followed by all items of <paramref name="second"/>.</returns>
		/// <remarks>Same as <see cref="Enumerable.Concat{T}(IEnumerable{T}, IEnumerable{T})"/>, except that this extension method can also deal with null <paramref name="first"/> and/or <paramref name="second"/>.</remarks>
		public static IEnumerable<T> Chain<T>(this IEnumerable<T> first, params T[] second) => first.Chain(second as IEnumerable<T>);
		/// <summary>
		/// Concatenate two sequences together in order of <paramref name="first"/> then <paramref name="second"/>.
		/// </summary>
		/// <typeparam name="T">Type of items of the concatenated sequence.</typeparam>
		/// <param name="first">First sequence to concatenate.</param>
		/// <param name="second">Second sequence to concatenate.</param>
		/// <returns>Sequence with items consisting of all items of <paramref name="first"/> first followed by all items of <paramref name="second"/>.</returns>
		/// <remarks>Same as <see cref="Enumerable.Concat{T}(IEnumerable{T}, IEnumerable{T})"/>, except that this extension method can also deal with null <paramref name="first"/> and/or <paramref name="second"/>.</remarks>
		public static IEnumerable<T> Chain<T>(this IEnumerable<T> first, IEnumerable<T> second) =>
			(first is null) ?
			second ?? Array.Empty<T>() :
			(second is null) ?
			first :
			first.Concat(second);

		/// <summary>
		/// Attempt to get the value of the key-value pair with the specified key.
		/// </summary>
		/// <typeparam name="K">Type of the key.</typeparam>
		/// <typeparam name="V">Type of the value.</typeparam>
		/// <param name="pairs">Sequence of key-value pairs.</param>
		/// <param name="key">Key to use to find the entry among <paramref name="pairs"/>.</param>
		/// <param name="value">When this method returns <c>true</c>, this parameter contains the value found in the key-value pair with the specified <paramref name="key"/> among the <paramref name="pairs"/>. Otherwise, the Result is the default value.</param>
		/// <returns><c>True</c> if the entry was found, <c>false</c> otherwise.</returns>
		public static bool TryGetElement<K,V>(this IEnumerable<KeyValuePair<K,V>> pairs, K key, out V value) =>
			pairs.TryGetElement(key, p => p.Key, p => p.Value, out value);
		/// <summary>
		/// Attempt to get the value of the key-value pair with the specified key.
		/// </summary>
		/// <typeparam name="K">Type of the key.</typeparam>
		/// <typeparam name="E">Type of sequence values.</typeparam>
		/// <typeparam name="V">Type of the value.</typeparam>
		/// <param name="enumerable">Sequence of sequence elements.</param>
		/// <param name="key">Key to use to find the entry among <paramref name="enumerable"/>.</param>
		/// <param name="getKey">Delegate that, given an element of <paramref name="enumerable"/>, returns it key.</param>
		/// <param name="getValue">Delegate that, given an element of <paramref name="enumerable"/>, returns it value.</param>
		/// <param name="value">When this method returns <c>true</c>, this parameter contains the value found for the given <paramref name="key"/>. Otherwise, the Result is the default value.</param>
		/// <returns><c>True</c> if the entry was found, <c>false</c> otherwise.</returns>
		public static bool TryGetElement<K,E,V>(this IEnumerable<E> enumerable, K key, Func<E,K> getKey, Func<E,V> getValue, out V value)
		{
			foreach (var element in enumerable)
				if (getKey(element).Equals(key))
				{
					value = getValue(element);
					return true;
				}
			value = default;
			return false;
		}
		/// <summary>
		/// Attempt to find the value with the specified key.
		/// </summary>
		/// <typeparam name="K">Type of the key.</typeparam>
		/// <typeparam name="V">Type of the value.</typeparam>
		/// <param name="values">Sequence of values.</param>
		/// <param name="key">Key to use to find the entry among <paramref name="values"/>.</param>
		/// <param name="getKey">Delegate that, given an element of <paramref name="values"/>, returns it key.</param>
		/// <param name="value">When this method returns <c>true</c>, this parameter contains the value found for the given <paramref name="key"/>. Otherwise, the Result is the default value.</param>
		/// <returns><c>True</c> if the entry was found, <c>false</c> otherwise.</returns>
		public static bool TryGetElement<K,V>(this IEnumerable<V> values, K key, Func<V,K> getKey, out V value) => values.TryGetElement(key, getKey, v => v, out value);
		/// <summary>
		/// Attempt to get the value of the key-value pair with the specified key.
		/// </summary>
		/// <typeparam name="K">Type of the key.</typeparam>
		/// <typeparam name="V">Type of the value.</typeparam>
		/// <param name="pairs">Sequence of key-value pairs.</param>
		/// <param name="key">Key to use to find the entry among <paramref name="pairs"/>.</param>
		/// <returns>Value of the key-value pair with matching key.</returns>
		/// <exception cref="KeyNotFoundException">Thrown if no member of <paramref name="pairs"/> has <paramref name="key"/>.</exception>
		public static V GetElement<K,V>(this IEnumerable<KeyValuePair<K,V>> pairs, K key) => pairs.GetElement(key, p => p.Key, p => p.Value);
		/// <summary>
		/// Attempt to get the value with the specified key.
		/// </summary>
		/// <typeparam name="K">Type of the key.</typeparam>
		/// <typeparam name="E">Type of sequence values.</typeparam>
		/// <typeparam name="V">Type of the value.</typeparam>
		/// <param name="enumerable">Sequence of sequence elements.</param>
		/// <param name="key">Key to use to find the entry among <paramref name="enumerable"/>.</param>
		/// <param name="getKey">Delegate that, given an element of <paramref name="enumerable"/>, returns it key.</param>
		/// <param name="getValue">Delegate that, given an element of <paramref name="enumerable"/>, returns it value.</param>
		/// <returns>The value found for the given <paramref name="key"/>.</returns>
		/// <exception cref="KeyNotFoundException">Thrown if no member of <paramref name="enumerable"/> has <paramref name="key"/>.</exception>
		public static V GetElement<K,E,V>(this IEnumerable<E> enumerable, K key, Func<E,K> getKey, Func<E,V> getValue)
		{
			if (enumerable.TryGetElement(key, getKey, getValue, out V value))
			{
				return value;
			}
			else
				throw new KeyNotFoundException($"The {typeof(K).Name} key '{key}' not found among {enumerable.Count()} instances of {typeof(E).Name}.");
		}
		/// <summary>
		/// Attempt to find the value with the specified key.
		/// </summary>
		/// <typeparam name="K">Type of the key.</typeparam>
		/// <typeparam name="V">Type of the value.</typeparam>
		/// <param name="values">Sequence of value.</param>
		/// <param name="key">Key to use to find the entry among <paramref name="values"/>.</param>
		/// <param name="getKey">Delegate that, given an element of <paramref name="values"/>, returns it key.</param>
		/// <returns>Key of the key-value pair with matching value</returns>
		/// <exception cref="KeyNotFoundException">Thrown if no member of <paramref name="values"/> has <paramref name="key"/>.</exception>
		public static V GetElement<K,V>(this IEnumerable<V> values, K key, Func<V,K> getKey) => values.GetElement(key, getKey, v => v);

		/// <summary>
		/// Return the only element in a sequence or default if it does not contain exactly one element.
		/// </summary>
		/// <typeparam name="V">Type of sequence elements.</typeparam>
		/// <param name="values">Sequence of values.</param>
		/// <returns>The single element in <paramref name="values"/> or <c>default</c> if <paramref name="values"/> does not contain exactly one element.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="values"/> is <c>null</c>.</exception>
		public static V GetSingleOrDefault<V>(this IEnumerable<V> values)
		{
			if (values is null) throw new ArgumentNullException(nameof(values));
			var enumerator = values.GetEnumerator();
			if (!enumerator.MoveNext())
				return default;
			var item = enumerator.Current;
			if (enumerator.MoveNext())
				return default;
			return item;
		}
		/// <summary>
		/// Return the one and only element in a sequence that satisfies a specified condition or default if there is no such element or if more than one such element exists.
		/// </summary>
		/// <typeparam name="V">Type of sequence elements.</typeparam>
		/// <param name="values">Sequence of values.</param>
		/// <param name="predicate">Condition on elements for element to return.</param>
		/// <returns>The single element in <paramref name="values"/> that satisfies a specified <paramref name="predicate"/> or <c>default</c> if there is no such element or if more than one such element exists.</returns>
		public static V GetSingleOrDefault<V>(this IEnumerable<V> values, Predicate<V> predicate) => values.Where(v => predicate(v)).GetSingleOrDefault();

		/// <summary>
		/// Return the only element in a sequence where sequence must contain exactly one element or a <see cref="InvalidOperationException"/> is thrown.
		/// </summary>
		/// <typeparam name="V">Type of sequence elements.</typeparam>
		/// <param name="values">Sequence of values.</param>
		/// <returns>The single element in <paramref name="values"/>.</returns>
		/// <exception cref="InvalidOperationException">Thrown when <paramref name="values"/> does not contain exactly one element.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="values"/> is <c>null</c>.</exception>
		public static V GetSingle<V>(this IEnumerable<V> values)
		{
			if (values is null) throw new ArgumentNullException(nameof(values));
			var enumerator = values.GetEnumerator();
			if (!enumerator.MoveNext())
				throw new InvalidOperationException($"Expected exactly one {typeof(V).Name}. None found.");
			var item = enumerator.Current;
			if (enumerator.MoveNext())
				throw new InvalidOperationException($"Expected exactly one {typeof(V).Name}. Found {values.Count()}.");
			return item;
		}
		/// <summary>
		/// Return the only element in a sequence that satisfies a specified condition and where the sequence must contain exactly one such element or a <see cref="InvalidOperationException"/> is thrown.
		/// </summary>
		/// <typeparam name="V">Type of sequence elements.</typeparam>
		/// <param name="values">Sequence of values.</param>
		/// <param name="predicate">Condition on elements for element to return.</param>
		/// <returns>The single element in <paramref name="values"/> that satisfies a specified <paramref name="predicate"/>.</returns>
		/// <exception cref="InvalidOperationException">Thrown when <paramref name="values"/> does not contain exactly one element.</exception>
		public static V GetSingle<V>(this IEnumerable<V> values, Predicate<V> predicate) => values.Where(v => predicate(v)).GetSingle();
		/// <summary>
		/// Return the only element in a sequence or default if it does not contain exactly one element.
		/// </summary>
		/// <typeparam name="V">Type of sequence elements.</typeparam>
		/// <param name="values">Sequence of values.</param>
		/// <returns>The only element in <paramref name="values"/> or <c>default</c> if <paramref name="values"/> does not contain exactly one element.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="values"/> is <c>null</c>.</exception>
		[Obsolete("Use GetSingleOrDefault which produces a better error message.", true)]
		public static V SingleOrDefault<V>(this IEnumerable<V> values) => throw null;
		/// <summary>
		/// Return the one and only element in a sequence that satisfies a specified condition or default if there is no such element or if more than one such element exists.
		/// </summary>
		/// <typeparam name="V">Type of sequence elements.</typeparam>
		/// <param name="values">Sequence of values.</param>
		/// <param name="predicate">Condition on elements for element to return.</param>
		/// <returns>The only element in <paramref name="values"/> that satisfies a specified <paramref name="predicate"/> or <c>default</c> if there is no such element or if more than one such element exists.</returns>
		[Obsolete("Use GetSingleOrDefault which produces a better error message.", true)]
		public static V SingleOrDefault<V>(this IEnumerable<V> values, Predicate<V> predicate) => throw null;
		/// <summary>
		/// Return the only element in a sequence where sequence must contain exactly one element or a <see cref="InvalidOperationException"/> is thrown.
		/// </summary>
		/// <typeparam name="V">Type of sequence elements.</typeparam>
		/// <param name="values">Sequence of values.</param>
		/// <returns>The only element in <paramref name="values"/>.</returns>
		/// <exception cref="InvalidOperationException">Thrown when <paramref name="values"/> does not contain exactly one element.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="values"/> is <c>null</c>.</exception>
		[Obsolete("Use GetSingle which produces a better error message.", true)]
		public static V Single<V>(this IEnumerable<V> values) => throw null;
		/// <summary>
		/// Return the only element in a sequence that satisfies a specified condition and where the sequence must contain exactly one such element or a <see cref="InvalidOperationException"/> is thrown.
		/// </summary>
		/// <typeparam name="V">Type of sequence elements.</typeparam>
		/// <param name="values">Sequence of values.</param>
		/// <param name="predicate">Condition on elements for element to return.</param>
		/// <returns>The only element in <paramref name="values"/> that satisfies a specified <paramref name="predicate"/>.</returns>
		/// <exception cref="InvalidOperationException">Thrown when <paramref name="values"/> does not contain exactly one element.</exception>
		[Obsolete("Use GetSingle which produces a better error message.", true)]
		public static V Single<V>(this IEnumerable<V> values, Predicate<V> predicate) => throw null;

		/// <summary>
		/// Return the <see cref="IGrouping{TKey, TElement}"/> in a given sequence of groupings with a matching key or <c>null</c>.
		/// </summary>
		/// <typeparam name="TKey">Type of grouping keys.</typeparam>
		/// <typeparam name="TElement">Type of grouping elements.</typeparam>
		/// <param name="groupings">Sequence of groupings.</param>
		/// <param name="key">Grouping key of the grouping to return.</param>
		/// <returns>The <see cref="IGrouping{TKey, TElement}"/> in <paramref name="groupings"/> with Key matching <paramref name="key"/> or <c>default</c> if <paramref name="groupings"/> does not contain grouping with a matching key.</returns>
		public static IGrouping<TKey, TElement> TryPick<TKey, TElement>(this IEnumerable<IGrouping<TKey, TElement>> groupings, TKey key) =>
			groupings.GetSingleOrDefault(g => g.Key.Equals(key));

		/// <summary>
		/// Composite-hash all elements of an enumerable object into a single hashCode.
		/// </summary>
		/// <typeparam name="T">The type of the sequence's elements.</typeparam>
		/// <param name="sequence">This enumerable object.</param>
		/// <returns>Composite hash code for all elements of <paramref name="sequence"/>.</returns>
		/// <remarks>
		/// For each element in <paramref name="sequence"/>, call that element's implementation of GetHashCode() and combine the result into a single hash code.
		/// </remarks>
		/// <seealso cref="Object.GetHashCode"/>
		public static int GetSequenceHashCode<T>(this IEnumerable<T> sequence) => sequence.Aggregate(487, (current, item) => current * 31 + item.GetHashCode());

		/// <summary>
		/// Determine whether two possibly null enumerations are equal.
		/// </summary>
		/// <typeparam name="T">Type of sequence elements.</typeparam>
		/// <param name="seqA">First enumeration.</param>
		/// <param name="seqB">Second enumeration.</param>
		/// <returns><c>True</c> if both <paramref name="seqA"/> and <paramref name="seqB"/> are <c>null</c> or when both are non-<c>null</c> and they <see cref="Enumerable.SequenceEqual{T}(IEnumerable{T}, IEnumerable{T})" />, <c>false</c> otherwise.</returns>
		public static bool SeqEquals<T>(this IEnumerable<T> seqA, IEnumerable<T> seqB) => seqA is null ? seqB is null : seqB != null && seqA.SequenceEqual(seqB);

		/// <summary>
		/// Return <paramref name="fallback"/> if <paramref name="source"/> is empty otherwise return <paramref name="source"/>.
		/// </summary>
		/// <typeparam name="T">Type of enumeration elements.</typeparam>
		/// <param name="source">Primary enumeration</param>
		/// <param name="fallback">Enumeration to use if primary is empty.</param>
		/// <returns><paramref name="fallback"/> if <paramref name="source"/> is empty otherwise return <paramref name="source"/>.</returns>
		public static IEnumerable<T> WithFallback<T>(this IEnumerable<T> source, IEnumerable<T> fallback) => source.Any() ? source : fallback;
	}
}
namespace Valsadex
{
	/// <summary>
	/// A folder on the local computer for storing a Valsadex site.
	/// </summary>
	public class LocalFolder : Storage, ILocalStorage, ISingleReachStorage
	{
		private FileInfo headFile;
		/// <summary>
		/// Get <see cref="Moniker"/> for <see cref="LocalFolder"/> with <paramref name="siteName"/> as <see cref="Storable.SiteName"/>.
		/// </summary>
		/// <param name="siteName">Subfolder name to use when reading and writing the head pointer.</param>
		/// <returns><see cref="Moniker"/> with the given name.</returns>
		public static Moniker GetMoniker(string siteName) =>
			new(typeof(LocalFolder), null, siteName, Moniker.Reaches.Private);
		/// <summary>
		/// Test sites must be created directly below a directory with <see cref="TestSiteExtension"/>.
		/// </summary>
		public const string TestSiteExtension = ".test";
		/// <summary>
		/// Get <see cref="Moniker"/> for a test <see cref="LocalFolder"/> with <paramref name="siteName"/> + <see cref="TestSiteExtension"/> as <see cref="Storable.SiteName"/>.
		/// </summary>
		/// <param name="siteName">Subfolder name to use when reading and writing the head pointer.</param>
		/// <returns><see cref="Moniker"/> with the given name.</returns>
		public static Moniker GetTestMoniker(string siteName) => GetMoniker(siteName + TestSiteExtension);
		/// <summary>
		/// Register this storage class to be available when connecting and enumerating sites.
		/// </summary>
		public static void Register() => RegisterStorage(typeof(LocalFolder));
		private bool inTx = false;
		/// <summary>
		/// Get the full path of the folder given as <see cref="Moniker.Query"/> of <paramref name="moniker"/>.
		/// </summary>
		/// <param name="moniker"><see cref="Moniker"/> of type <see cref="Moniker"/> whose <see cref="Moniker.Query"/> is the sub path of the folder to resolve.</param>
		/// <returns>The full path of the folder given as <see cref="Moniker.Query"/> of <paramref name="moniker"/>.</returns>
		public static string GetFolderPath(Moniker moniker) => new LocalFolder() { Moniker = moniker }.FolderPath;

		private string TxFilePath(uint tx) => FilePath(TxFilename(tx));
		private string FilePath(string name) => Path.Combine(headFile.Directory.FullName, name);
		/// <summary>
		/// String representation of this object is its path.
		/// </summary>
		public override string ToString() => headFile?.DirectoryName;
		/// <summary>
		/// System.IO.Path.DirectorySeparatorChar.
		/// </summary>
		protected internal override char FolderDelimiter => Path.DirectorySeparatorChar;
		/// <summary>
		/// No authorization within the file system.
		/// </summary>
		public override (string, string) Authorizee { get => (null, null); }
		/// <summary>
		/// Same as <see cref="Root"/>.
		/// </summary>
		protected internal override  string ValsadexPath => Root;
		/// <summary>
		/// Path of the root under which Valsadex site data are stored.
		/// </summary>
		public static string Root { get => root ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Valsadex"); }
		private static string root;
		/// <inheritdoc/>
		protected override async Task OnCreateAsync(byte[] head)
		{   // create the folder and head file, throw an exception if the folder already exists
			// await WriteAllBytesAsync and nothing else should be directly awaited in this method
			await WriteAllBytesAsync(Path.Combine((await Task.Run(() =>
			{
				var path = Path.Combine(FolderPath, SubFolder);
				if (Directory.Exists(path))
					throw new ArgumentException("Folder '" + FolderPath + "' already contains a Valsadex site.");
				return Directory.CreateDirectory(path);
			}).NoSync()).FullName, HeadFilename), head, FileMode.CreateNew).NoSync();
		}
		/// <inheritdoc/>
		protected override Task<bool> OnExistsAsync() => Task.Run(() =>
		{
			var path = Path.Combine(FolderPath, SubFolder);
			return Directory.Exists(path) && File.Exists(Path.Combine(path, HeadFilename));
		});
		/// <inheritdoc/>
		protected override Task OnConnectAsync() => Task.Run(() => headFile = new FileInfo(Path.Combine(FolderPath, SubFolder, HeadFilename)));
		/// <inheritdoc/>
		protected override Task OnRemoveAsync() => Task.Run(() => Directory.Delete(FolderPath, true));
		private static async Task<byte[]> ReadAllBytesAsync(string path)
		{
			using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true);
			using var ms = new MemoryStream();
			await fs.CopyToAsync(ms).NoSync();
			return ms.ToArray();
		}
		/// <inheritdoc/>
		protected internal override Task<byte[]> ReadHeadAsync() => ReadAllBytesAsync(headFile.FullName);
		/// <inheritdoc/>
		protected internal override async Task<byte[]> ReadTxAsync(uint tx) => await ReadAllBytesAsync(TxFilePath(tx)).NoSync();
		/// <inheritdoc/>
		protected internal override async Task<byte[]> ReadBinaryAsync(string name) => await ReadAllBytesAsync(FilePath(name)).NoSync();
		/// <inheritdoc/>
		protected internal async override Task<bool> TxBeginAsync(uint tx)
		{
			if (inTx)
				throw new InvalidOperationException("Cannot simultaneously begin multiple Tx on the same local folder instance");
			FileStream fs = null;
			try
			{
				fs = File.Open(FilePath("inTx"), FileMode.CreateNew);
				await fs.WriteAsync("D"u8.ToArray(), 0, 1).NoSync();
				fs.Close();
				inTx = true;
			}
			catch (IOException) when (fs == null) // another transaction holds the marker
			{
			}
			finally
			{
				if (!inTx && fs != null) // the marker was made but not written: remove it
				{
					fs.Dispose();
					File.Delete(FilePath("inTx"));
				}
			}
			return inTx;
		}
		private static async Task WriteAllBytesAsync(string path, byte[] content, FileMode mode = FileMode.CreateNew)
		{
			using var fs = new FileStream(path, mode, FileAccess.Write, FileShare.None, 4096, true);
			await fs.WriteAsync(content, 0, content.Length).NoSync();
		}
		/// <inheritdoc/>
		protected internal override Task TxAbortAsync(uint tx)
		{
			if (inTx)
			{
				inTx = false;
				File.Delete(TxFilePath(tx));
				File.Delete(FilePath("inTx"));
			}
			return Task.CompletedTask;
		}
		private void AssertInTx([CallerMemberName] string caller = null)
		{
			if (!inTx)
				throw new InvalidOperationException($"Cannot {caller} {ConnectionId} when not in a Tx.");
		}
		/// <inheritdoc/>
		protected internal override async Task TxWriteAsync(uint tx, byte[] data)
		{
			AssertInTx();
			await WriteAllBytesAsync(TxFilePath(tx), data, FileMode.Create).NoSync();
		}
		/// <inheritdoc/>
		protected internal override async Task TxCommitAsync(uint tx, byte[] head)
		{
			AssertInTx();
			try
			{
				await WriteAllBytesAsync(headFile.FullName, head, FileMode.Create).NoSync();
			}
			catch (IOException)
			{ // file is locked by OneDrive sync
				try
				{
					await Task.Delay(200).NoSync(); // wait for 200 ms and try one more time
					await WriteAllBytesAsync(headFile.FullName, head, FileMode.Create).NoSync();
				}
				catch (Exception e)
				{
					File.Delete(TxFilePath(tx)); // if our one retry hasn't worked, then give up
					throw new IOException($"Failed to write head file, {headFile.FullName}, when committing {tx}", e);
				}
			}
			finally
			{
				inTx = false;
				File.Delete(FilePath("inTx"));
			}
		}
		/// <inheritdoc/>
		protected internal override Task UploadAsync(string name, byte[] content, params string[] path)
		{
			if (path?.Length > 0)
				throw new NotSupportedException();
			return WriteAllBytesAsync(FilePath(name), content, FileMode.Create);
		}
		/// <inheritdoc/>
		public override void Dispose()
		{
			GC.SuppressFinalize(this);
			headFile = null;
			inTx = false;
		}

		/// <inheritdoc/>
		protected override async IAsyncEnumerable<Moniker> OnEnumerateSitesAsync(uint depth)
		{
			foreach (var result in EnumerateSiteMonikers(new DirectoryInfo(ParentFolderPath), depth, [])) yield return result;
			IEnumerable<Moniker> EnumerateSiteMonikers(DirectoryInfo directory, uint depth, string[] path)
			{
				if (depth-- > 0)
					foreach (var d in directory.EnumerateDirectories("*.*"))
					{
						if (d.Name == SubFolder)
							yield return new Moniker(GetType(), null, path[^1], Moniker.Reaches.Private, path[..^1]);
						else
							foreach (var p in EnumerateSiteMonikers(d, depth, new List<string>(path) { d.Name }.ToArray()))
								yield return p;
					}
			}
		}

		/// <inheritdoc/>
		protected internal override Task<bool> ExistsBlobAsync(string name) => Task.FromResult(File.Exists(FilePath(name)));
		/// <inheritdoc/>
		protected internal override Task<Stream> OpenBlobForUploadAsync(string name) => Task.FromResult((Stream)File.Create(FilePath(name)));
		/// <inheritdoc/>
		protected internal override Task<Stream> TryOpenBlobForDownloadAsync(string name)
		{
			var path = FilePath(name);
			return Task.FromResult(File.Exists(path) ? File.Open(path, FileMode.Open) : (Stream)null);
		}
		/// <inheritdoc/>
		protected internal override Task TryDeleteBlobAsync(string name, params string[] path)
		{
			var fileName = FilePath(Path.Combine(Path.Combine(path), name));
			if (File.Exists(fileName))
				File.Delete(fileName);
			return Task.CompletedTask;
		}
	}
}
namespace Valsadex
{
	/// <summary>
	/// <para>
	/// Base class for generated <see cref="Item"/>s that form a many-to-many relationship between two other instances.
	/// </para>
	/// <remarks>
	/// <para>
	/// Valsadex uses <see cref="Item.Identity"/> to create a hash code for link instances. Two instances share the same identity when the two instances each have the same <see cref="Link.Handle"/> value
	/// in <see cref="A"/> and each <see cref="Item.Identity"/> value in <see cref="B"/>. The <see cref="Link.Handle"/> that is filled when deserializing is a relative path (e.g., Path:/Id:4jedlmamx-oq-opg).
	/// Note that the <see cref="A"/>, <see cref="B"/> <see cref="Link.Handle"/>s never change even if the <see cref="Link.Target">Target</see> instances change or are replaced.
	/// </para>
	/// </remarks>
	/// </summary>
	public class ManyToManyLink : Item
	{
		/// <summary>
		/// A 'parent' link.
		/// </summary>
		[Link(LinkScopes.Absolute, AllowDescendants = true)]
		public Link A;
		/// <summary>
		/// Another 'parent' link.
		/// </summary>
		[Link(LinkScopes.Absolute, AllowDescendants = true)]
		public Link B;
		/// <summary>
		/// String combining the <see cref="Item.Identity"/> of the targets of <see cref="A"/> and <see cref="B"/>.
		/// </summary>
		public override string Identity => $"{A.Handle}<->{B.Handle}";
		/// <summary>
		/// Extract the handles of <see cref="A"/> and <see cref="B"/> from the given <paramref name="identity"/>.
		/// </summary>
		/// <param name="identity">String from which to parse out the handles of <see cref="A"/> and <see cref="B"/>.</param>
		protected internal override void IdentityDeserialize(string identity)
		{
			var handles = identity.Split(["<->"], 2, StringSplitOptions.RemoveEmptyEntries);
			A.OnDeserialize(handles[0]);
			B.OnDeserialize(handles[1]);
		}
		/// <summary>
		/// Construct a link binding an item A to a item B.
		/// </summary>
		/// <param name="a">The first target.</param>
		/// <param name="b">The second target.</param>
		public void Assign(Item a, Item b)
		{
			A.Target = a;
			B.Target = b;
		}
	}
}
namespace Valsadex
{
	/// <summary>
	/// Metadata of the <see cref="Site"/>, including profiles and users.
	/// </summary>
	public sealed class Metadata : Container
	{
		private string caption;
		/// <summary>
		/// The metadata of a site must reside at the path 'metadata'
		/// </summary>
		public override string ToString() => "Metadata".ToLowerInvariant();
		/// <summary>
		/// Title of the site included on some <see cref="Presentable.Content"/>.
		/// </summary>
		public string Caption { get => caption ?? Transaction?.Connection.Moniker.Name; set => caption = value; }
		/// <summary>
		/// Automatically enumerated <see cref="Profile"/>s.
		/// </summary>
		public ChildCollection<Profile> Profiles { get; private set; }
		/// <summary>
		/// Automatically enumerated <see cref="User"/>s. Consider using <see cref="Tenant.Security"/> instead, which contains user profiles and includes derivation and definition inheritance.
		/// </summary>
		public ChildCollection<User> Users { get; private set; }
		/// <inheritdoc/>
		protected internal override async Task OnAddedAsync(Item clonedFrom)
		{
			await InitializeChildCollectionsAsync().NoSync();
			await base.OnAddedAsync(clonedFrom).NoSync();
		}
		/// <inheritdoc/>
		protected internal override async Task OnReadAsync()
		{
			await InitializeChildCollectionsAsync().NoSync();
			await base.OnReadAsync().NoSync();
		}
		private async Task InitializeChildCollectionsAsync()
		{
			Profiles = new ChildCollection<Profile>(() => Transaction.Security, await Transaction.GetItemTypeAsync<Profile >().NoSync());
			Users = new ChildCollection<User>(() => Transaction.Security, await Transaction.GetItemTypeAsync<StorageUser>().NoSync(), await Transaction.GetItemTypeAsync< BasicUser>().NoSync(), await Transaction.GetItemTypeAsync<Invitee >().NoSync());
		}
	}
}
namespace Valsadex
{
	/// <summary>
	/// Base class for types of singleton objects bound to position 'metadata/name-of-type.
	/// </summary>
	/// <typeparam name="S"><see cref="Item"/> with ItemName path handle.</typeparam>
	public class MetadataSingleton<S> : Container where S : MetadataSingleton<S>, new()
	{
		/// <summary>
		/// Initialize the name to the name of <typeparamref name="S"/>.
		/// </summary>
		protected MetadataSingleton() => Name = typeof(S).Name;
		/// <summary>
		/// Get the single shared instance of this type of object, if it exists.
		/// </summary>
		/// <param name="tx">Tx from which to get <see cref="Item"/>.</param>
		public static async Task<S> FindInstanceAsync(Transaction tx) => await tx.Metadata.FindAsync<S>(typeof(S).Name).NoSync();
		/// <summary>
		/// Get the single shared instance of this type of object, creating it if necessary.
		/// </summary>
		/// <param name="tx">Tx from which to get <see cref="Item"/>.</param>
		public static async Task<S> GetInstanceAsync(Transaction tx) => await FindInstanceAsync(tx).NoSync() ?? await tx.Metadata.AddAsync(new S()).NoSync();
		/// <summary>
		/// Get the single shared instance of this type of object, if it exists.
		/// </summary>
		/// <param name="tx">Tx from which to get <see cref="Item"/>.</param>
		public static S FindInstance(Transaction tx) => FindInstanceAsync(tx).Await();
		/// <summary>
		/// Get the single shared instance of this type of object, creating it if necessary.
		/// </summary>
		/// <param name="tx">Tx from which to get <see cref="Item"/>.</param>
		public static S GetInstance(Transaction tx) => GetInstanceAsync(tx).Await();
	}
}

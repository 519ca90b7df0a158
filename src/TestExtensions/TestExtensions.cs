/*
 * Test hooks that expose internal Connection, Transaction, Item and Moniker state. They also add a
 * retrying invitation accept.
 */
using System;
using System.Threading.Tasks;

namespace Valsadex.TestExtensions;

public static class ConnectionTestExtensions
{
    /// <summary>
    /// Reads the stored transaction record, then decrypts and decompresses it.
    /// StringSplitOptions.None keeps empty entries, so text ending in a newline yields a trailing
    /// empty line.
    /// </summary>
    public static async Task<string[]> TestReadAllTxLinesAsync(this Connection connection, uint txId)
        => connection.DecryptAndDecompress(await connection.storage.ReadTxAsync(txId).NoSync(), txId)
            .Split(new[] { Environment.NewLine }, StringSplitOptions.None);

    public static Task<bool> TestBlobExistsAsync(this Connection connection, Handle blob)
        => connection.storage.ExistsBlobAsync(Storage.BlobFilename(blob));

    public static uint? TestGetTxId(this Transaction transaction) => transaction.inSyncWith;
}

public static class InvitationTestExtensions
{
    /// <summary>
    /// With the default of 2 retries there are up to three attempts, because the check happens
    /// before the decrement: 2 to 1, 1 to 0, then 0 stops.
    /// </summary>
    public static async Task BeginAcceptWithRetryAsync(this Invitation invitation, int retries = 2) {
        while (true) {
            await invitation.BeginAcceptAsync().NoSync();
            if (invitation.State != Invitation.States.FailedToAccept) break;
            // The && operators bind first, so the loop retries only for failures starting with
            // UnauthorizedAccessException, or SecurityException failures ending with " does not
            // have access.".
            if (retries-- <= 0 || !invitation.Failure.StartsWith("UnauthorizedAccessException")
                && !(invitation.Failure.StartsWith("SecurityException") && invitation.Failure.EndsWith(" does not have access.")))
                break;
            Task.Delay(TimeSpan.FromSeconds(2)).Await();
        }
    }
}

public static class ItemTestExtensions
{
    public static string GetUrl(this Item item) => $"valsadex://{item.Transaction?.Connection?.Moniker}::{item.GetExtendedIdentity()}";

    public static string TestSerializeContent(this Item item) => item.ContentSerialize();

    public static QueryLink TestGetQueryLinkWithoutTarget(this Item item) => new QueryLink(item.ReadItem);
}

public static class MonikerTestExtensions
{
    public static string[] Path { get => Moniker.TestBasePath; set => Moniker.TestBasePath = value; }
}

using System;
using System.Threading.Tasks;

namespace Valsadex.InAppPurchasing;

/// <summary>
/// minimal interface for a in-app-purchase service on a client
/// </summary>
public interface IInAppPurchasing
{
	/// <summary>
	/// hold the product prefix to filter out other possible in-app-purchases contained in apps
	/// </summary>
	string ProductIdPrefix { get; }

	/// <summary>
	/// get the prices for the products asynchronously
	/// </summary>
	Task<Purchase[]> GetPricesAsync(
		string[] productIds);

	/// <summary>
	/// start the purchase flow for the desired product
	/// </summary>
	void Buy(
		Purchase purchase,
		uint quantity,
		string accountHash);

	/// <summary>
	/// will be called whenever the purchase transaction is completed
	/// </summary>
	event Func<Receipt, Task> OnReceiptAsync;

	/// <summary>
	/// validate the store native receipt against the secure server
	/// </summary>
	Task<ValidationOutcomes> ValidateAsync(
		Receipt receipt);

	/// <summary>
	/// consume the receipt to end the transaction
	/// </summary>
	Task ConsumeAsync(
		Receipt receipt);
}

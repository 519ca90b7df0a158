namespace Valsadex.InAppPurchasing;

/// <summary>
/// struct to hold purchase information about a product
/// </summary>
public struct Purchase
{
	/// <summary>
	/// the name of the product
	/// </summary>
	public string ProductId;

	/// <summary>
	/// formatted localized string with the price
	/// </summary>
	public string Price;

	/// <summary>
	/// will hold the native information of the in-app-product-purchase implementation
	/// </summary>
	public object NativeInformation;
}

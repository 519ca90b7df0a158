namespace Valsadex.InAppPurchasing;

/// <summary>
/// OutCome of the validation, like in google.com/amazon, so client can act 
/// </summary>
public enum ValidationOutcomes
{
	/// <summary>
	/// Receipt has not been validated agian store 
	/// </summary>
	ReceiptNotValidated,
	/// <summary>
	/// Receipt is valid and can be processed
	/// </summary>
	ReceiptIsValid,
	/// <summary>
	/// Receipt could not be found for this user id and transaction id
	/// </summary>
	ReceiptNotFound,
	/// <summary>
	/// Receipt was already consumed (processed)
	/// </summary>
	ReceiptAlreadyConsumed
}

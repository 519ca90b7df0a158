using System;

namespace Valsadex.InAppPurchasing;

/// <summary>
/// struct to represent a receipt in transactions.
/// </summary>
public struct Receipt
{
	/// <summary>
	/// state of the receipt
	/// </summary>
	public States State;

	/// <summary>
	/// identifier of the product sold
	/// </summary>
	public string ProductId;

	/// <summary>
	/// quantity sold in this transaction
	/// </summary>
	public uint Quantity;

	/// <summary>
	/// arbitrary account identifier
	/// </summary>
	public string AccountHash;

	public DateTimeOffset TransactionDate;

	/// <summary>
	/// identifier of the transaction
	/// </summary>
	public string TransactionId;

	/// <summary>
	/// base64 encoded native information about the transaction, can be stored in base64 for later extraction
	/// at the backend for validation.
	/// </summary>
	public string NativeBase64Information;

	/// <summary>
	/// in case of error this will contain the apprpriate exception
	/// </summary>
	public Exception Exception;

	/// <summary>
	/// Copies every field of an existing receipt except state and exception, so the failed receipt
	/// still carries its product, account and transaction; the state is always Failed, whatever the
	/// original held.
	/// </summary>
	public Receipt(Receipt receipt, Exception ex)
	{
		State = States.Failed;
		ProductId = receipt.ProductId;
		Quantity = receipt.Quantity;
		AccountHash = receipt.AccountHash;
		TransactionDate = receipt.TransactionDate;
		TransactionId = receipt.TransactionId;
		NativeBase64Information = receipt.NativeBase64Information;
		Exception = ex;
	}

	/// <summary>
	/// state of the transaction
	/// </summary>
	public enum States
	{
		/// <summary>
		/// Listed first, so a default Receipt reports Uninitialized.
		/// </summary>
		Uninitialized,
		InProcess,
		Deferred,
		Purchased,
		Restored,
		Failed
	}
}

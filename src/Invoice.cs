/*
 * Holds one sale record as plain settable properties, with its amounts split into net, gross and
 * three payment channels and a voided flag. No value is validated or derived.
 */
namespace App.Reporting {
	
	public class Invoice {
		
		private string saleId;
		
		private string shopId;
		
		private string saleDate;
		
		private string invoiceNo;
		
		/// <summary>
		/// All amounts are doubles set independently. Nothing here checks that cash, card and
		/// online add up to the net or gross amount.
		/// </summary>
		private double netAmountPKR;
		
		private double grossAmountPKR;
		
		private double cashPKR;
		
		private double cardPKR;
		
		private double onlinePKR;
		
		/// <summary>
		/// A voided invoice stays in the record with this flag set, so any total built from
		/// invoices must test the flag itself.
		/// </summary>
		private bool isVoided;
		
		public string SaleId {
			get {
				return this.saleId;
			}
			set {
				this.saleId = value;
			}
		}
		
		public string ShopId {
			get {
				return this.shopId;
			}
			set {
				this.shopId = value;
			}
		}
		
		public string SaleDate {
			get {
				return this.saleDate;
			}
			set {
				this.saleDate = value;
			}
		}
		
		public string InvoiceNo {
			get {
				return this.invoiceNo;
			}
			set {
				this.invoiceNo = value;
			}
		}
		
		public double NetAmountPKR {
			get {
				return this.netAmountPKR;
			}
			set {
				this.netAmountPKR = value;
			}
		}
		
		public double GrossAmountPKR {
			get {
				return this.grossAmountPKR;
			}
			set {
				this.grossAmountPKR = value;
			}
		}
		
		public double CashPKR {
			get {
				return this.cashPKR;
			}
			set {
				this.cashPKR = value;
			}
		}
		
		public double CardPKR {
			get {
				return this.cardPKR;
			}
			set {
				this.cardPKR = value;
			}
		}
		
		public double OnlinePKR {
			get {
				return this.onlinePKR;
			}
			set {
				this.onlinePKR = value;
			}
		}
		
		public bool IsVoided {
			get {
				return this.isVoided;
			}
			set {
				this.isVoided = value;
			}
		}
	}
}

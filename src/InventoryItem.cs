/*
 * Plain data holders for catalogue, stock and goods-receipt records, each a set of private fields
 * with get/set properties and no logic. Records refer to one another only through string keys,
 * never object references, and nothing here checks that those keys match. Callers fill and read
 * the objects directly.
 */
namespace App.Reporting {
	
	public class Product {
		
		private string id;
		
		private string code;
		
		private string name;
		
		/// <summary>
		/// Stored exactly as set, with no range check, so zero or negative costs are kept.
		/// </summary>
		private double avgCost;
		
		public string Id {
			get {
				return this.id;
			}
			set {
				this.id = value;
			}
		}
		
		public string Code {
			get {
				return this.code;
			}
			set {
				this.code = value;
			}
		}
		
		public string Name {
			get {
				return this.name;
			}
			set {
				this.name = value;
			}
		}
		
		public double AvgCost {
			get {
				return this.avgCost;
			}
			set {
				this.avgCost = value;
			}
		}
	}
	
	/// <summary>
	/// Points at a shop and a product by their string ids, not by the Code values that a receipt
	/// uses.
	/// </summary>
	public class InventoryItem {
		
		private string inventoryId;
		
		private string shopId;
		
		private string productId;
		
		/// <summary>
		/// Quantity and ClosingInv are independent values, and nothing here keeps them consistent
		/// with each other.
		/// </summary>
		private double quantity;
		
		private double closingInv;
		
		public string InventoryId {
			get {
				return this.inventoryId;
			}
			set {
				this.inventoryId = value;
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
		
		public string ProductId {
			get {
				return this.productId;
			}
			set {
				this.productId = value;
			}
		}
		
		public double Quantity {
			get {
				return this.quantity;
			}
			set {
				this.quantity = value;
			}
		}
		
		public double ClosingInv {
			get {
				return this.closingInv;
			}
			set {
				this.closingInv = value;
			}
		}
	}
	
	/// <summary>
	/// Unlike InventoryItem, a receipt names its product and shop by code rather than by id, so
	/// joining it to a Product means matching against Product.Code.
	/// </summary>
	public class GoodsReceipt {
		
		private string refNo;
		
		/// <summary>
		/// The date is kept as free text, and no format is checked or parsed.
		/// </summary>
		private string date;
		
		private string productCode;
		
		private double amount;
		
		private string shopCode;
		
		public string RefNo {
			get {
				return this.refNo;
			}
			set {
				this.refNo = value;
			}
		}
		
		public string Date {
			get {
				return this.date;
			}
			set {
				this.date = value;
			}
		}
		
		public string ProductCode {
			get {
				return this.productCode;
			}
			set {
				this.productCode = value;
			}
		}
		
		public double Amount {
			get {
				return this.amount;
			}
			set {
				this.amount = value;
			}
		}
		
		public string ShopCode {
			get {
				return this.shopCode;
			}
			set {
				this.shopCode = value;
			}
		}
	}
}

/*
 * Bundles everything gathered in one extraction: connection status, headline sales totals, mode
 * and status text, and lists of shops, invoices, products, stock rows and goods receipts. The
 * constructor timestamps the snapshot and starts every list empty. Callers then append records and
 * set the totals. The totals are stored values, never computed from the lists, so the two can
 * disagree unless the filler keeps them in step.
 */
namespace App.Reporting {
	using System;
	using System.Collections.Generic;
	
	public class SyncSnapshot {
		
		private bool connected;
		
		private string databaseCatalog;
		
		/// <summary>
		/// TotalNetSalesPKR, TotalInvoices, TotalCashPKR and TotalCardPKR are not linked to
		/// Invoices. For example, adding three invoices leaves TotalInvoices at 0 until it is set.
		/// </summary>
		private double totalNetSalesPKR;
		
		private int totalInvoices;
		
		private double totalCashPKR;
		
		private double totalCardPKR;
		
		/// <summary>
		/// Stored as given. Nothing here derives it from the totals or guards against zero
		/// invoices.
		/// </summary>
		private double averageBasketPKR;
		
		private string extractedAt;
		
		/// <summary>
		/// Starts at the int default of 0, because the constructor does not set it.
		/// </summary>
		private int queuedBatchesCount;
		
		private string operatingMode;
		
		private string cloudStatus;
		
		/// <summary>
		/// The constructor sets each list to a new empty instance, but the public setters accept
		/// any replacement, including null.
		/// </summary>
		private System.Collections.Generic.List<App.Reporting.Shop> shops;
		
		private System.Collections.Generic.List<App.Reporting.Invoice> invoices;
		
		private System.Collections.Generic.List<App.Reporting.Product> products;
		
		private System.Collections.Generic.List<App.Reporting.InventoryItem> inventory;
		
		private System.Collections.Generic.List<App.Reporting.GoodsReceipt> grnRecords;
		
		public bool Connected {
			get {
				return this.connected;
			}
			set {
				this.connected = value;
			}
		}
		
		public string DatabaseCatalog {
			get {
				return this.databaseCatalog;
			}
			set {
				this.databaseCatalog = value;
			}
		}
		
		public double TotalNetSalesPKR {
			get {
				return this.totalNetSalesPKR;
			}
			set {
				this.totalNetSalesPKR = value;
			}
		}
		
		public int TotalInvoices {
			get {
				return this.totalInvoices;
			}
			set {
				this.totalInvoices = value;
			}
		}
		
		public double TotalCashPKR {
			get {
				return this.totalCashPKR;
			}
			set {
				this.totalCashPKR = value;
			}
		}
		
		public double TotalCardPKR {
			get {
				return this.totalCardPKR;
			}
			set {
				this.totalCardPKR = value;
			}
		}
		
		public double AverageBasketPKR {
			get {
				return this.averageBasketPKR;
			}
			set {
				this.averageBasketPKR = value;
			}
		}
		
		public string ExtractedAt {
			get {
				return this.extractedAt;
			}
			set {
				this.extractedAt = value;
			}
		}
		
		public int QueuedBatchesCount {
			get {
				return this.queuedBatchesCount;
			}
			set {
				this.queuedBatchesCount = value;
			}
		}
		
		public string OperatingMode {
			get {
				return this.operatingMode;
			}
			set {
				this.operatingMode = value;
			}
		}
		
		public string CloudStatus {
			get {
				return this.cloudStatus;
			}
			set {
				this.cloudStatus = value;
			}
		}
		
		public System.Collections.Generic.List<App.Reporting.Shop> Shops {
			get {
				return this.shops;
			}
			set {
				this.shops = value;
			}
		}
		
		public System.Collections.Generic.List<App.Reporting.Invoice> Invoices {
			get {
				return this.invoices;
			}
			set {
				this.invoices = value;
			}
		}
		
		public System.Collections.Generic.List<App.Reporting.Product> Products {
			get {
				return this.products;
			}
			set {
				this.products = value;
			}
		}
		
		public System.Collections.Generic.List<App.Reporting.InventoryItem> Inventory {
			get {
				return this.inventory;
			}
			set {
				this.inventory = value;
			}
		}
		
		public System.Collections.Generic.List<App.Reporting.GoodsReceipt> GRNRecords {
			get {
				return this.grnRecords;
			}
			set {
				this.grnRecords = value;
			}
		}
		
		/// <summary>
		/// The ExtractedAt timestamp comes from local time at construction, not when the lists are
		/// filled. The three text defaults come from TextTable, so callers wanting other values
		/// must overwrite them afterwards.
		/// </summary>
		public SyncSnapshot() {
			// The date format string comes from TextTable.TextEntry0, and the result is stored as
			// text, not as a DateTime.
			this.ExtractedAt = System.DateTime.Now.ToString(App.TextTable.TextEntry0());
			this.DatabaseCatalog = App.TextTable.TextEntry1();
			this.OperatingMode = App.TextTable.TextEntry2();
			this.CloudStatus = App.TextTable.TextEntry3();
			// Creating every list up front lets callers Add records straight away without a null
			// check.
			this.Shops = new System.Collections.Generic.List<App.Reporting.Shop>();
			this.Invoices = new System.Collections.Generic.List<App.Reporting.Invoice>();
			this.Products = new System.Collections.Generic.List<App.Reporting.Product>();
			this.Inventory = new System.Collections.Generic.List<App.Reporting.InventoryItem>();
			this.GRNRecords = new System.Collections.Generic.List<App.Reporting.GoodsReceipt>();
		}
	}
}

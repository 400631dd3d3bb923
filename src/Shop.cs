/*
 * Plain shop record with id, name and code, each freely settable and never validated.
 */
namespace App.Reporting {
	
	public class Shop {
		
		private string id;
		
		private string name;
		
		private string code;
		
		public string Id {
			get {
				return this.id;
			}
			set {
				this.id = value;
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
		
		public string Code {
			get {
				return this.code;
			}
			set {
				this.code = value;
			}
		}
	}
}

/*
 * Exposes serial number, USB vendor and product IDs and port name as typed views over one shared
 * property dictionary; tool type, connection type and tool name are separate fields.
 */
using System;
using System.Collections.Generic;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services {
	public class Connection {
		public String SerialNumber {
			get {
				// A missing key reads as an empty string, and a non-string value makes the cast
				// throw.
				if (ConnectionProperties.ContainsKey("SerialNumber")) {
					return (String)ConnectionProperties["SerialNumber"];
				} else return "";
			}
			set {
				ConnectionProperties["SerialNumber"] = value;
			}
		}
		public int VendorId {
			get {
				if (ConnectionProperties.ContainsKey("UsbVendorId")) {
					// Convert.ToInt32 accepts any convertible number, such as a long, and a
					// missing key reads as 0.
					return Convert.ToInt32(ConnectionProperties["UsbVendorId"]);
				} else return 0;
			}
			set {
				ConnectionProperties["UsbVendorId"] = value;
			}
		}
		public int ProductId {
			get {
				if (ConnectionProperties.ContainsKey("UsbProductId")) {
					return Convert.ToInt32(ConnectionProperties["UsbProductId"]);
				} else return 0;
			}
			set {
				ConnectionProperties["UsbProductId"] = value;
			}
		}
		public String PortName {
			get {
				if (ConnectionProperties.ContainsKey("PortName")) {
					return (String)ConnectionProperties["PortName"];
				} else return "";
			}
			set {
				ConnectionProperties["PortName"] = value;
			}
		}
		public String ToolType { get; set; 
		}
		public String ConnectionType { get; set; 
		}
		public String ToolName { get; set; }
		/// <summary>
		/// This must be assigned before any keyed property is used, because those properties read
		/// and write it directly.
		/// </summary>
		public Dictionary<String, Object> ConnectionProperties { get; set; }
	}
}

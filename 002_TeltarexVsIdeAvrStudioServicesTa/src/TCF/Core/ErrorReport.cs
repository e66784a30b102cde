using System;
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core
{
	/// <summary>
	/// An error a command ended with: the peer's error object ("Code", "Format", ...) or a local
	/// failure with a code.
	/// </summary>
	public partial class ErrorReport : Exception, IErrorReport
	{
		private readonly Dictionary<string, object> attrs;

		public ErrorReport(string message) : this(message, IErrorReportConstants.TCF_ERROR_OTHER) {
		}

		public ErrorReport(string message, int code) : base(message) {
			attrs = new Dictionary<string, object>();
			attrs[IErrorReportConstants.ERROR_CODE] = code;
			attrs[IErrorReportConstants.ERROR_FORMAT] = message;
		}

		/// <summary>
		/// The message is followed by the peer's format text, or is that text when empty.
		/// </summary>
		public ErrorReport(string message, Dictionary<string, object> attrs) : base(Compose(message, attrs)) {
			this.attrs = attrs;
		}

		private static string Compose(string message, Dictionary<string, object> attrs) {
			object format;
			attrs.TryGetValue(IErrorReportConstants.ERROR_FORMAT, out format);
			if (format == null) return message;
			if (string.IsNullOrEmpty(message)) return format.ToString();
			return message + " " + format;
		}

		private int GetInt(string key) {
			object o;
			attrs.TryGetValue(key, out o);
			return o == null ? 0 : Convert.ToInt32(o);
		}

		public int GetErrorCode() {
			return GetInt(IErrorReportConstants.ERROR_CODE);
		}

		public int GetAltCode() {
			return GetInt(IErrorReportConstants.ERROR_ALT_CODE);
		}

		public string GetAltOrg() {
			object o;
			attrs.TryGetValue(IErrorReportConstants.ERROR_ALT_ORG, out o);
			return o as string;
		}

		public string GetFormat() {
			object o;
			attrs.TryGetValue(IErrorReportConstants.ERROR_FORMAT, out o);
			return o == null ? Message : o.ToString();
		}

		public Dictionary<string, object> GetAttributes() {
			return attrs;
		}
	}
}

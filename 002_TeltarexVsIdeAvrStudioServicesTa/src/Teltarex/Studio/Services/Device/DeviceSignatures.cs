using System;
using System.Collections.Generic;

namespace Teltarex.Studio.Services.Device
{
	/// <summary>
	/// The signatures read from a device, one per kind.
	/// </summary>
	public class DeviceSignatures
	{
		public enum SignatureTypes
		{
			DeviceId,
			JtagId
		}

		private readonly Dictionary<SignatureTypes, uint> _signatures = new Dictionary<SignatureTypes, uint>();

		public int Count
		{
			get { return _signatures.Count; }
		}

		/// <summary>
		/// Sets the signature of the kind; a later one replaces an earlier.
		/// </summary>
		public void AddSignature(SignatureTypes type, uint signature)
		{
			_signatures[type] = signature;
		}

		/// <summary>
		/// Takes the signatures from a session start reply, which names them by kind ("DeviceId",
		/// "JtagId") as numbers or hexadecimal text. A null reply adds nothing.
		/// </summary>
		public void AddSignatures(IDictionary<string, object> reply)
		{
			if (reply == null)
				return;
			foreach (SignatureTypes type in Enum.GetValues(typeof(SignatureTypes)))
			{
				object value;
				if (!reply.TryGetValue(type.ToString(), out value) || value == null)
					continue;
				string text = value as string;
				AddSignature(type, text != null ? Convert.ToUInt32(text, 16) : Convert.ToUInt32(value));
			}
		}

		/// <summary>
		/// The signature of the kind, or 0 when none was read.
		/// </summary>
		public uint GetSignature(SignatureTypes type)
		{
			uint signature;
			return _signatures.TryGetValue(type, out signature) ? signature : 0;
		}
	}
}

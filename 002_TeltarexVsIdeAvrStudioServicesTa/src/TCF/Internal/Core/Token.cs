/*
 * Identifies a command by a string ID and its ASCII bytes: outgoing tokens take the next number
 * from a shared counter and carry the listener for the reply, while tokens built from received
 * bytes have no listener.
 */
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Core
{
    public class Token : IToken
    {
        private static int cnt = 0;
        private string id;
        private byte[] bytes;
        private ICommandListener listener;

		public Token()
		{
			id = null;
			bytes = null;
			listener = null;
		}

		public Token(ICommandListener listener) 
		{
			this.listener = listener;
			// The counter is shared by all tokens, so IDs run "0", "1", "2"; the third such token
			// gets the ID "2" and the bytes {0x32}.
			id = cnt++.ToString();
			bytes = System.Text.Encoding.ASCII.GetBytes(id);
		}

        public Token(byte[] bytes)
        {
            this.bytes = bytes;
            this.listener = null;
	        id = System.Text.Encoding.ASCII.GetString(bytes);
        }

        public bool Cancel()
        {
            return false;
        }

        public string GetID()
        {
            return id;
        }

        public byte[] GetBytes() {
            return bytes;
        }

        public ICommandListener GetListener()
        {
            return listener;
        }
        public string ToString()
        {
            return id;
        }
    }
}

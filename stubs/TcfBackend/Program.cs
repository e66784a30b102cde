// Stand-in for the backend TCF agent that the target service connects to: run it as
// `mono TcfBackend.exe <port>`; it listens on 127.0.0.1 at that port until it is killed.
using System;
using System.Threading;

namespace TcfBackend
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			int port;
			if (args.Length < 1 || !int.TryParse(args[0], out port))
			{
				Console.Error.WriteLine("usage: TcfBackend <port>");
				return 2;
			}
			using (var server = new TcfServer(port))
			{
				server.Start();
				Console.WriteLine("TCF backend listening on 127.0.0.1:" + server.Port);
				Thread.Sleep(Timeout.Infinite);
			}
			return 0;
		}
	}
}

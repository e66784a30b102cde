// Stand-in for the backend's Modules service: a module is a file the client names. Mode 0 reads
// an Intel HEX or raw binary file into address -> byte data that writeToMemory/verifyMemory move
// into or compare with simulated memory; modes 1 (HEX) and 3 (binary) are output files that
// readFromMemory fills from simulated memory and writes out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TcfBackend
{
	public class ModuleService
	{
		private class Module
		{
			public string Id;
			public string Path;
			public int Mode;
			public SortedDictionary<long, byte> Data = new SortedDictionary<long, byte>();
			public bool IsBinary;

			public Dictionary<string, object> Context()
			{
				return new Dictionary<string, object> { { "ID", Id }, { "Path", Path }, { "Mode", Mode } };
			}
		}

		private readonly SimulatedTarget _target;
		private readonly Dictionary<string, Module> _modules = new Dictionary<string, Module>();
		private int _nextId;

		public ModuleService(SimulatedTarget target)
		{
			_target = target;
		}

		public object[] Command(string name, object[] args)
		{
			switch (name)
			{
				case "add":
					return Ok(Add(SimulatedTarget.Str(args, 0), Convert.ToInt32(args[1]), args.Length > 2 ? args[2] as Dictionary<string, object> : null).Context());
				case "remove":
					_modules.Remove(SimulatedTarget.Str(args, 0));
					return Ok(true);
				case "getChildren":
					return Ok(_modules.Keys.Cast<object>().ToList());
				case "getContext":
					return Ok(Get(args).Context());
				case "getBinaryContentInfo":
					var module = Get(args);
					return Ok(Segments(module).Select(s => (object)new Dictionary<string, object> {
						{ "NativeSegmentName", module.IsBinary ? "Binary" : ".sec" + (s.Key + 1) },
						{ "NativeSegmentOffset", s.Value[0] }, { "Size", s.Value[1] },
						{ "AddressSpaceName", "" }, { "AddressSpaceOffset", s.Value[0] } }).ToList());
				case "writeToMemory":
					return Ok(WriteToMemory(Get(args), _target.RequireSession(SimulatedTarget.Str(args, 1)),
						Convert.ToInt64(args[2]), Convert.ToInt64(args[3]), Convert.ToInt32(args[4])));
				case "verifyMemory":
					return Ok(Verify(Get(args), _target.RequireSession(SimulatedTarget.Str(args, 1)), Convert.ToInt64(args[2]), Convert.ToInt64(args[3])));
				case "readFromMemory":
					return Ok(ReadFromMemory(Get(args), _target.RequireSession(SimulatedTarget.Str(args, 1)), Convert.ToInt64(args[2]), Convert.ToInt64(args[3])));
			}
			return null;
		}

		private static object[] Ok(object result)
		{
			return new[] { null, result };
		}

		private Module Get(object[] args)
		{
			Module module;
			if (!_modules.TryGetValue(SimulatedTarget.Str(args, 0) ?? "", out module))
				throw new SimulatedTarget.TcfException(SimulatedTarget.ErrInvContext, "Unknown module " + SimulatedTarget.Str(args, 0));
			return module;
		}

		private Module Add(string path, int mode, Dictionary<string, object> props)
		{
			var module = new Module { Id = "module." + ++_nextId, Path = path, Mode = mode, IsBinary = mode == 3 };
			if (mode == 0)
			{
				if (!File.Exists(path))
					throw new SimulatedTarget.TcfException(9, "File not found: " + path);
				byte[] bytes = File.ReadAllBytes(path);
				string text = Encoding.ASCII.GetString(bytes).Trim();
				if (text.StartsWith(":"))
					ReadHex(module, text);
				else
				{
					object offset;
					long start = props != null && props.TryGetValue("AddressSpaceOffset", out offset) ? Convert.ToInt64(offset) : 0;
					module.IsBinary = true;
					for (int i = 0; i < bytes.Length; i++)
						module.Data[start + i] = bytes[i];
				}
			}
			else if (mode != 1 && mode != 3)
				throw new SimulatedTarget.TcfException(SimulatedTarget.ErrUnsupported, "Module mode " + mode + " is not supported");
			_modules[module.Id] = module;
			return module;
		}

		/// <summary>Intel HEX: records 00 data, 01 end, 02 segment base (x16), 04 linear base (x65536).</summary>
		private static void ReadHex(Module module, string text)
		{
			long baseAddress = 0;
			foreach (string raw in text.Split('\n'))
			{
				string line = raw.Trim();
				if (line.Length == 0)
					continue;
				if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
					throw new SimulatedTarget.TcfException(19, "Invalid Intel HEX record: " + line);
				byte[] rec = Enumerable.Range(0, (line.Length - 1) / 2).Select(i => Convert.ToByte(line.Substring(1 + 2 * i, 2), 16)).ToArray();
				if (rec.Length != rec[0] + 5 || rec.Aggregate(0, (sum, b) => sum + b) % 256 != 0)
					throw new SimulatedTarget.TcfException(19, "Bad Intel HEX record length or checksum: " + line);
				int address = rec[1] << 8 | rec[2];
				switch (rec[3])
				{
					case 0:
						for (int i = 0; i < rec[0]; i++)
							module.Data[baseAddress + address + i] = rec[4 + i];
						break;
					case 1:
						return;
					case 2:
						baseAddress = (rec[4] << 8 | rec[5]) * 16L;
						break;
					case 4:
						baseAddress = (long)(rec[4] << 8 | rec[5]) << 16;
						break;
				}
			}
		}

		/// <summary>Contiguous runs of the module's data as [start, size], numbered.</summary>
		private static Dictionary<int, long[]> Segments(Module module)
		{
			var runs = new List<long[]>();
			foreach (long address in module.Data.Keys)
			{
				if (runs.Count > 0 && runs[runs.Count - 1][0] + runs[runs.Count - 1][1] == address)
					runs[runs.Count - 1][1]++;
				else
					runs.Add(new[] { address, 1L });
			}
			return runs.Select((r, i) => new { r, i }).ToDictionary(x => x.i, x => x.r);
		}

		/// <summary>
		/// Write modes: 0 write, 1 write and verify (the touched flash pages are erased first),
		/// 2 and 3 the same on memory assumed erased (flash bits can then only be cleared).
		/// </summary>
		private static bool WriteToMemory(Module module, SimulatedTarget.Memory mem, long offset, long size, int writeMode)
		{
			var bytes = module.Data.Where(kv => kv.Key >= offset && kv.Key < offset + size).ToList();
			CheckRange(mem, bytes.Select(kv => kv.Key));
			bool noErase = mem.IsFlash && writeMode >= 2;
			if (mem.IsFlash && !noErase)
				foreach (long page in bytes.Select(kv => kv.Key / SimulatedTarget.FlashPageSize).Distinct())
					for (int i = 0; i < SimulatedTarget.FlashPageSize; i++)
						mem.Data[page * SimulatedTarget.FlashPageSize + i] = 0xFF;
			foreach (var kv in bytes)
				SimulatedTarget.Write(mem, kv.Key, new[] { kv.Value }, 0, 1, noErase);
			if (writeMode % 2 == 1 && Verify(module, mem, offset, size).Count > 0)
				throw new SimulatedTarget.TcfException(SimulatedTarget.ErrOther, "Verification of " + mem.Name + " after writing failed");
			return true;
		}

		private static List<object> Verify(Module module, SimulatedTarget.Memory mem, long offset, long size)
		{
			var bytes = module.Data.Where(kv => kv.Key >= offset && kv.Key < offset + size).ToList();
			CheckRange(mem, bytes.Select(kv => kv.Key));
			return bytes.Where(kv => mem.Data[kv.Key] != kv.Value).Take(16)
				.Select(kv => (object)new Dictionary<string, object> {
					{ "address", kv.Key }, { "expected", (long)kv.Value }, { "actual", (long)mem.Data[kv.Key] } }).ToList();
		}

		private static bool ReadFromMemory(Module module, SimulatedTarget.Memory mem, long offset, long size)
		{
			CheckRange(mem, new[] { offset, offset + size - 1 });
			for (long a = offset; a < offset + size; a++)
				module.Data[a] = mem.Data[a];
			if (module.IsBinary)
			{
				var image = new byte[module.Data.Keys.Last() + 1];
				for (int i = 0; i < image.Length; i++)
					image[i] = 0xFF;
				foreach (var kv in module.Data)
					image[kv.Key] = kv.Value;
				File.WriteAllBytes(module.Path, image);
			}
			else
				File.WriteAllText(module.Path, WriteHex(module.Data));
			return true;
		}

		private static string WriteHex(SortedDictionary<long, byte> data)
		{
			var text = new StringBuilder();
			long upper = 0;
			var pending = new List<byte>();
			long lineStart = -1;
			Action flush = () => {
				if (pending.Count == 0)
					return;
				text.Append(Record((int)(lineStart & 0xFFFF), 0, pending.ToArray()));
				pending.Clear();
			};
			foreach (var kv in data)
			{
				if (pending.Count == 16 || (pending.Count > 0 && lineStart + pending.Count != kv.Key) || (kv.Key >> 16) != upper)
					flush();
				if ((kv.Key >> 16) != upper)
				{
					upper = kv.Key >> 16;
					text.Append(Record(0, 4, new[] { (byte)(upper >> 8), (byte)upper }));
				}
				if (pending.Count == 0)
					lineStart = kv.Key;
				pending.Add(kv.Value);
			}
			flush();
			return text.Append(":00000001FF\n").ToString();
		}

		private static string Record(int address, int type, byte[] data)
		{
			var rec = new List<byte> { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type };
			rec.AddRange(data);
			rec.Add((byte)(-rec.Sum(b => b) & 0xFF));
			return ":" + string.Concat(rec.Select(b => b.ToString("X2"))) + "\n";
		}

		private static void CheckRange(SimulatedTarget.Memory mem, IEnumerable<long> addresses)
		{
			foreach (long a in addresses)
				if (a < 0 || a >= mem.Data.Length)
					throw new SimulatedTarget.TcfException(SimulatedTarget.ErrInvAddress, string.Format("Address 0x{0:X} is outside {1}", a, mem.Name));
		}
	}
}

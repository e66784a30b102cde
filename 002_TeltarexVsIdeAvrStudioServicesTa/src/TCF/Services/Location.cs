namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	/// <summary>
	/// Supplementary class used to represent source code locations.
	/// </summary>
	unsafe public class Location
	{
		/// <summary>
		/// Source location given as an id with an offset and a size; all values are stored exactly
		/// as passed, with no checks.
		/// </summary>
		public string id;
		public int offs;
		public int size;

		public Location(string id, int offs, int size)
		{
			this.id = id;
			this.offs = offs;
			this.size = size;
		}
	}
}

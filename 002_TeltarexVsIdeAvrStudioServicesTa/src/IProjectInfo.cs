namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
	/// <summary>
	/// Represents a Project.
	/// </summary>
	public interface IProjectInfo
	{
		/// <summary>
		/// Gets the evaluated project property.
		/// </summary>
		/// <param name="propertyId">The property id.</param>
		/// <returns>Evaluated project property.</returns>
		string GetEvaluatedProjectProperty(string propertyId);

		/// <summary>
		/// Gets the unevaluated project property.
		/// </summary>
		/// <param name="propertyId">The property id.</param>
		/// <returns>Unevaluated project property.</returns>
		string GetUnevaluatedProperty(string propertyId);

		/// <summary>
		/// Sets the project property.
		/// </summary>
		/// <param name="propertyId">The property id.</param>
		/// <param name="propertyValue">The property value.</param>
		void SetProjectProperty(string propertyId, string propertyValue);

		/// <summary>
		/// Expands the macros in a string.
		/// </summary>
		/// <param name="macroString">The string holding macros.</param>
		/// <returns>The expanded string.</returns>
		string ExpandMacroString(string macroString);
	}
}

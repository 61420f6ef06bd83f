using System;

namespace Lorvinix.Sync.Patch
{
	/// <summary>
	/// Thrown when a JSON patch cannot be read or applied.
	/// </summary>
	public class JsonPatchException : Exception
	{
		/// <summary>
		/// Creates a new instance of the <see cref="JsonPatchException" />.
		/// </summary>
		/// <param name="message">The exception message.</param>
		public JsonPatchException(string message)
			: base(message)
		{
		}
	}
}

using System.IO;

namespace Eldelin
{
	/* @summary
	 * Simple utility class used for combining multiple parts of a directory path, e.g.
	 * string c = "C:\Temp\Root\Child" can be combined as 
	 * string c = PathUtils.Combine("C:", "Temp", "Root", "Child");
	 */
	public class PathUtils
	{
		/* @summary
		 * Combines the base path with addition path segments
		 *
		 * @param {string[]}	parts	Array of strings to use as the path segments
		 * 
		 * @returns {string}	the combined path with the argument terms
		 */
		public static string Combine(params string[] parts)
		{
			// An empty parts array throws here. A rooted later segment makes Path.Combine drop
			// everything before it.
			string path = parts[0];
			for (int i = 1; i < parts.Length; ++i)
			{
				path = Path.Combine(path, parts[i]);
			}
			return path;
		}
	}
}

/*
 * Resolves a file name to a local path and supplies a base URL.
 */
namespace Hermes.Forms
{
	public interface IFileHelper
	{
		string GetLocalFilePath (string filename);
		string GetBaseUrl ();
	}
}

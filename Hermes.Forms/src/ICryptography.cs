/*
 * Computes an HMAC-SHA1 hash of a base string, using a string key.
 */
namespace Hermes.Forms
{
	public interface ICryptography
	{
		byte[] GetHMACSHA1Hash(string key, string baseString);
	}
}

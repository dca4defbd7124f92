/*
 * Computes an HMAC-SHA1 of baseString keyed by key, with both encoded as UTF-8, and returns the
 * 20-byte digest.
 */
using System.Security.Cryptography;
using System.Text;
using Hermes.Forms;

namespace Hermes.Droid
{
	public class Cryptography : ICryptography
	{
		public byte[] GetHMACSHA1Hash(string key, string baseString)
		{
			using (var hash = new HMACSHA1(Encoding.UTF8.GetBytes(key)))
				return hash.ComputeHash(Encoding.UTF8.GetBytes(baseString));
		}
	}
}

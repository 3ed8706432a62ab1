/*
 * Computes a 32-bit FNV-1a hash over the string's UTF-16 chars, returning 0 for null.
 */
using System.Security;
using System.Security.Cryptography;

internal sealed class StringHasher
{
	internal static uint ComputeStringHash(string s)
	{
		uint hash = 0;

		if (s != null)
		{
			hash = 2166136261;

			for (var i = 0; i < s.Length; i++)
				hash = (s[i] ^ hash) * 16777619;
		}

		return hash;
	}
}

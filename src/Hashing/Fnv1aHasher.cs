/*
 * Hashes a string's chars with 32-bit FNV-1a; null gives 0.
 */
namespace Hashing {
	internal sealed class Fnv1aHasher {
		internal static uint ComputeHash(string value) {
			uint hash = 0;
			if (value != null) {
				hash = 2166136261u;
				for (int i = 0; i < value.Length; i++) {
					// Whole 16-bit chars are XORed in, not single bytes.
					hash = (value[i] ^ hash) * 16777619u;
				}
			}
			return hash;
		}
	}


}

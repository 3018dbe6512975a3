/*
 * Represents a 160-bit DHT key as three longs, with bit i in word i / 64 at position i % 64, so
 * bits 128..159 fill the low half of A2. Keys come from 20-byte hashes, public keys, hex prefixes
 * or randomness. Bitwise operators build keys inside a chosen bucket. Distance is the XOR metric,
 * which GetDist, CompareDists, Comparer and IsNodeInRange use to rank ids around a key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace Distropine
{
	[DataContract]
	public struct DhtAddress
	{
		private const int L = 20; // 20 bytes in hash => 160 bits
		/// <summary>
		/// one has all 160 bits set, but A2 keeps only 32 of them, so complementing with it never
		/// sets bits 160..191.
		/// </summary>
		public static DhtAddress zero = new DhtAddress(0L, 0L, 0L),
								 one = new DhtAddress(-1L, -1L, 0xFFFFFFFFL);

		[DataMember] private readonly long A0, A1, A2;

		public long this[int index]
		{
			get
			{
				switch (index)
				{
					case 0: return A0;
					case 1: return A1;
					case 2: return A2;
					// Indexes outside 0..2 read as zero instead of throwing.
					default: return 0;
				}
			}
		}

		public static DhtAddress Create(byte[] bytes)
		{
			if (bytes == null || bytes.Length != L)
				throw new ArgumentException();

			// BitConverter reads the words in machine byte order. The four zero padding bytes
			// leave the upper half of A2 empty, and ToBytes drops them again.
			byte[] padded = new byte[24];
			bytes.CopyTo(padded, 0);

			for (int i = L; i < padded.Length; i++)
				padded[i] = 0;

			long a0 = BitConverter.ToInt64(padded, 0);
			long a1 = BitConverter.ToInt64(padded, 8);
			long a2 = BitConverter.ToInt64(padded, 16);
			return new DhtAddress(a0, a1, a2);
		}

		public static DhtAddress Create(RsaPkHolder pk)
		{
			if (pk == null)
				throw new ArgumentNullException();

			byte[] bytes = pk.ToArray();
			// The address is the hash of the public key, so the hasher must produce 20 bytes or
			// Create throws ArgumentException.
			byte[] hash = CommonCrypto.hasher.ComputeHash(bytes);
			return Create(hash);
		}

		/// <summary>
		/// Exactly three
		/// </summary>
		private DhtAddress(params long[] threeLongs)
		{
			if (threeLongs == null || threeLongs.Length != 3)
				throw new ArgumentException();

			A0 = threeLongs[0];
			A1 = threeLongs[1];
			A2 = threeLongs[2];
		}

		/// <summary>
		/// Parses a hexadecimal prefix into A2, shifted left by 16 bits. A0 and A1 are zero.
		/// </summary>
		public static DhtAddress Parse(string prefix)
		{
			if (prefix == null)
				throw new ArgumentNullException();

			long parsedLong = Convert.ToInt64(prefix, 16);
			long A2 = parsedLong << 16;
			return new DhtAddress(0L, 0L, A2);
		}

		public static DhtAddress GetRandom()
		{
			byte[] bytes = new byte[L];
			CommonCrypto.RNG.GetBytes(bytes);
			return Create(bytes);
		}

		/// <summary>
		/// Creates random key from specific bucket for a specific node
		/// </summary>
		public static DhtAddress GetRandom(DhtAddress myDhtAddress, int bucketNr)
		{
			int dist = 159 - bucketNr;

			// Worked for bucketNr 5: A keeps random bits 0..4, B copies bits 6..159 from
			// myDhtAddress, and C sets bit 5 to the inverse of its bit. The result first differs
			// from the node at bit 5, so GetDist returns 5.
			DhtAddress A = GetRandom() & NullsOnes(159 - dist - 1);
			DhtAddress B = !NullsOnes(159 - dist) & myDhtAddress;
			DhtAddress C = Power2(159 - dist) & !myDhtAddress;

			return A | B | C;
		}
		
		public static int GetDist(DhtAddress id1, DhtAddress id2)
		{
			for (int i = 2; i >= 0; i--)
			{
				long x = id1[i] ^ id2[i];
				// The arithmetic shift drags set bits down with it, but those higher bits are
				// already known to be zero in x, so the test still finds the highest set bit.
				// Equal ids and ids that differ only in bit 0 both return 0.
				long mask = Int64.MinValue;

				for (int j = 63; j >= 0; j--)
				{
					if ((mask & x) != 0)
						return i * 64 + j;

					mask >>= 1;
				}
			}

			return 0;
		}

		/// <summary>
		/// Returns 1 when id1 is further away from ME. 0 => same distance, -1 => id1 is closer than id2.
		/// </summary>
		public int CompareDists(DhtAddress id1, DhtAddress id2)
		{
			for (int i = 2; i >= 0; i--)
			{
				long x = id1[i] ^ this[i];
				long y = id2[i] ^ this[i];

				if (x == y) continue;

				// XOR distances are unsigned words: a set top bit is the larger distance.
				return (ulong)x > (ulong)y ? 1 : -1;
			}

			return 0;
		}

		public static DhtAddress operator &(DhtAddress p1, DhtAddress p2)
		{
			return new DhtAddress(p1[0] & p2[0], p1[1] & p2[1], p1[2] & p2[2]);
		}

		public static DhtAddress operator |(DhtAddress p1, DhtAddress p2)
		{
			return new DhtAddress(p1[0] | p2[0], p1[1] | p2[1], p1[2] | p2[2]);
		}

		public static DhtAddress operator ^(DhtAddress p1, DhtAddress p2)
		{
			return new DhtAddress(p1[0] ^ p2[0], p1[1] ^ p2[1], p1[2] ^ p2[2]);
		}

		public static DhtAddress operator !(DhtAddress p)
		{
			return p ^ one;
		}

		public static DhtAddress Power2(int i)
		{
			int bits = i / 64, rest = i % 64;
			long[] longs = {0L, 0L, 0L};
			longs[bits] = 1L << rest;
			return new DhtAddress(longs);
		}

		public static DhtAddress NullsOnes(int onesFromIndex)
		{
			// Sets bits 0..onesFromIndex. For example, 63 gives word 1 empty and word 0 full, 159
			// gives one, and -1 gives zero.
			int bits = (onesFromIndex + 1)  / 64, rest = (onesFromIndex + 1) % 64;
			long[] longs = {0L, 0L, 0L};
			longs[bits] = (1L << rest) - 1;

			if (bits == 2) longs[1] = longs[0] = one[0];
			else if (bits == 1) longs[0] = one[0];

			return new DhtAddress(longs[0],longs[1],longs[2]);
		}

		// GetHashCode() must be overriden when overriding ==
		public static bool operator ==(DhtAddress p1, DhtAddress p2)
		{
			return p1[0] == p2[0] && p1[1] == p2[1] && p1[2] == p2[2];
		}

		public static bool operator !=(DhtAddress p1, DhtAddress p2)
		{
			return !(p1[0] == p2[0] && p1[1] == p2[1]) || !(p1[2] == p2[2]);
		}

		public override bool Equals(object obj)
		{
			return (obj is DhtAddress) && ((DhtAddress)obj) == this;
		}

		public override int GetHashCode()
		{
			// Uses the low 32 bits of A0, which equal addresses always share.
			return (int)this[0];
		}

		public byte[] ToBytes()
		{
			byte[] tmp = new byte[24];
			BitConverter.GetBytes(A0).CopyTo(tmp, 0);
			BitConverter.GetBytes(A1).CopyTo(tmp, 8);
			BitConverter.GetBytes(A2).CopyTo(tmp, 16);

			byte[] ret = new Byte[L];
			Array.Copy(tmp, ret, L);
			return ret;
		}

		public static bool IsNodeInRange(DhtAddress testedId, DhtAddress centralKey, IEnumerable<DhtAddress> nodeIds, int k = 0)
		{
			if (k <= 0) k = Consts.k;
			if (nodeIds == null) throw new ArgumentNullException();

			// testedId joins the candidates and all are sorted by XOR distance to centralKey. It
			// is in range if it lands among the first k, and a k of 0 or less means Consts.k.
			List<DhtAddress> lst = new List<DhtAddress>(nodeIds);
			lst.Add(testedId);
			lst.Sort(new Comparer(centralKey));
			bool isClosest = lst.Take(k).Contains(testedId);

			return isClosest;
		}

		// only for debug - first 16 bits, hexdecimal
		public override string ToString()
		{
			// Shows bits 144..159, the same bits Parse fills, so Parse("ABCD").ToString() gives
			// "ABCD".
			return ((ushort)(A2 >> 16)).ToString("X4");
		}

		// full 160 bits
		public string ToLongString()
		{
			return string.Format("{0} {1} {2}", A2.ToString("X16"), A1.ToString("X16"), A0.ToString("X16"));
		}

		public class Comparer : IComparer<DhtAddress>
		{
			private DhtAddress centralKey;

			public Comparer(DhtAddress centralKey)
			{
				this.centralKey = centralKey;
			}

			public int Compare(DhtAddress n1, DhtAddress n2)
			{
				return centralKey.CompareDists(n1, n2);
			}
		}
	}
}

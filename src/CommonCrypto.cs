/*
 * Provides the shared cryptographic helpers: binary DataContract serialization, SHA-1 hashing of
 * serialized objects and strings, RSA signature checks, a process-wide certificate authority
 * public key and network id, password-derived AES keys, and a hash puzzle for node ids. Signing
 * and verification both hash the bytes that Serialize produces for the static type T, so the two
 * sides must serialize under the same type. The CA fields start empty and are filled by
 * InitializeCaPk; until then CaSignValidator yields null and IsCAKey yields false. MyRsaParameters
 * and RsaPkHolder carry RSA key material in DataContract form and convert to and from
 * RSAParameters.
 */
namespace Distropine {
using System;
using System.Security.Cryptography;
using System.Linq.Expressions;
using System.Linq;
using System.Xml;
using System.Runtime.Serialization;
using System.IO;
using System.Text;
using Distropine.Layer0;
using Distropine.Layer1;
using System.Collections.Generic;


public static class CommonCrypto {
	/// <summary>
	/// After InitializeCaPk this holds only the public part, from ExportParameters(false); before
	/// that it is the default struct with null arrays, which is why IsCAKey returns false then.
	/// </summary>
	private static RSAParameters caKey;				// na spusteni se inicializuje, potom readonly
	private static DhtAddress networkId;			// na spusteni se inicializuje, potom readonly
	private static RSACryptoServiceProvider caProvider;	// na spusteni se inicializuje, potom readonly

	/// <summary>
	/// One generator is created in the static constructor and shared by GetSalt and
	/// SessionId.GetRandom.
	/// </summary>
	public static RNGCryptoServiceProvider RNG { get; private set; }

	static CommonCrypto() {
		RNG = new RNGCryptoServiceProvider();
	}


	/// <summary>Sérializuje .NET objekt pomocí DataCountractSerializeru a vrací byte[].</summary>
	/// <param name="o">Objekt k serializaci.</param>
	/// <returns>Sérializovaný objekt.</returns>
	public static byte[] Serialize<T>(this T o) {
		if (o == null)
			throw new ArgumentNullException();

		// The contract comes from the static type T, not from o.GetType(), so the bytes depend on
		// the type the caller names.
		var serializer = new DataContractSerializer( typeof (T));

		using (var stream = new MemoryStream()) {
			// The output is binary XML rather than text XML, and both Deserialize overloads read
			// it back with CreateBinaryReader.
			using (var writer = XmlDictionaryWriter.CreateBinaryWriter(stream)) {
		
				serializer.WriteObject(writer, o);
				writer.Flush();
		
				stream.Position = 0;
				// Flush pushes the writer's buffered bytes into the stream first; ToArray then
				// copies the whole buffer whatever Position is.
				return stream.ToArray();
			}
		}
	}


	/// <summary>
	/// Deserializuje .NET objekt pomocí DataCountractSerializeru z byte[].
	/// </summary>
	/// <typeparam name="T">Typ serializovaného objektu.</typeparam>
	/// <param name="serialData">Sérializovaný objekt.</param>
	/// <returns>Zpětně sestavený objekt.</returns>
	public static T Deserialize<T>(this byte[] serialData) {
		if (serialData == null)
			throw new ArgumentNullException();

		var serializer = new DataContractSerializer(typeof (T));

		// Max quotas lift the reader's size limits. T must be the type that was used in Serialize.
		using (XmlDictionaryReader reader = XmlDictionaryReader.CreateBinaryReader(serialData, XmlDictionaryReaderQuotas.Max)) {
			return (T) serializer.ReadObject(reader);
		}
	}


	/// <summary>
	/// Same as the byte[] overload, but it reads from the stream's current position.
	/// </summary>
	public static T Deserialize<T>(this Stream serialData) {
		if (serialData == null)
			throw new ArgumentNullException();

		var serializer = new DataContractSerializer(typeof (T));

		using (XmlDictionaryReader reader = XmlDictionaryReader.CreateBinaryReader(serialData, XmlDictionaryReaderQuotas.Max)) {
			return (T) serializer.ReadObject(reader);
		}
	}


	/// <summary>Jméno OID použitého hash algoritmu.</summary>
	public static string HashOID {
		// VerifyHash needs this OID to match the algorithm that hasher uses, so the two getters
		// must change together.
		get { return CryptoConfig.MapNameToOID("SHA1"); }
	}


	/// <summary>Poskytovatel zvoleného hash algoritmu.</summary>
	public static HashAlgorithm hasher {
		// Each read returns a new SHA1Managed, so no instance is shared between callers or
		// threads.
		get { return new SHA1Managed(); }
	}


	/// <summary>
	/// Spočítá 1-way hash ze sérializace.
	/// </summary>
	/// <returns>standardní hash.</returns>
	public static byte[] HashSerialized<T>(this T typedObject) {
		if (typedObject == null)
			throw new ArgumentNullException();

		// T is the serializer's contract type, so a value typed as object is refused; the signer
		// and the verifier must hash under the same T to get equal bytes.
		if (typeof (T) == typeof (object))
			throw new Exception("Typed arg is object.");

		byte[] serial = typedObject.Serialize();
		return hasher.ComputeHash(serial);
	}
		

	/// <returns>Zkrácený hash.</returns>
	public static DhtAddress HashString(string s) {
		if (s==null)
			throw new ArgumentNullException();

		byte[] bytes = Encoding.UTF8.GetBytes(s);
		// The UTF-8 bytes give a 20-byte SHA-1 digest, which DhtAddress.Create turns into an
		// address.
		byte[] hashed = hasher.ComputeHash(bytes);

		return DhtAddress.Create(hashed);
	}


	/// <summary>
	/// Pokud je inicializován PK certifikační autority, vrací Func&lt;&gt; ověřující podpis hashe tímto klíčem.
	/// 
	/// Pokud není, vrací null.
	/// </summary>
	/// <returns>Nastavenou closuru pro test CA podpisů.</returns>
	public static Func<byte[], byte[], bool> CaSignValidator {
		get {
			if (caProvider == null)
				return null;

			// The closure reads the static caProvider field when it is invoked, not when it is
			// created. The hash argument must already be a SHA-1 digest.
			return (hash, signature) => caProvider.VerifyHash(hash, HashOID, signature);
		}
	}


	public static void InitializeCaPk(RsaPkHolder pk) {
		if (pk == null || !pk.ContainsPk())
			throw new ArgumentNullException();

		// ImportParameters replaces this provider's key with pk's modulus and exponent, because pk
		// converts implicitly to RSAParameters that hold only those two fields.
		caProvider = new RSACryptoServiceProvider(Consts.RsaKeySize);
		caProvider.ImportParameters(pk);
		caKey		= caProvider.ExportParameters(false);
		// The network id is derived from the CA public key, so nodes set up with the same CA get
		// the same id.
		networkId	= DhtAddress.Create(pk);
	}

	public static bool IsCAKey(RSAParameters candidate) {
		// Before initialization caKey has a null Modulus, so the guard fails and HasEqualPks,
		// which throws on a missing key, is never reached. After initialization a candidate
		// without a valid public key makes it throw ArgumentException.
		return caKey.ContainsPK() && MyRsaParameters.HasEqualPks(candidate, caKey);
	}

	public static DhtAddress NetworkId {
		get {
			return networkId;
		}
	}
	
	public static RSAParameters GetRandomRsaKeys() {
		using (var rsa = new RSACryptoServiceProvider(Consts.RsaKeySize)) {
			// Passing true exports the private parts as well, so the result passes ContainsSK.
			return rsa.ExportParameters(true);
		}
	}


	/// <summary>Ověří podpis dat.</summary>
	/// <typeparam name="T">Podepisovaný typ dat.</typeparam>
	/// <param name="typedObject">Podepisovaná data.</param>
	/// <param name="signature">Digitální podpis k ověření.</param>
	/// <param name="pk">PK odesílatele (podepisujícího).</param>
	/// <returns>true --> platný podpis, false --> neplatný.</returns>
	public static bool VerifyDataSign<T>(T typedObject, byte[] signature, RsaPkHolder pk) {
		// Null data or a null signature throws ArgumentNullException, while a missing or malformed
		// key throws ArgumentException.
		if (signature == null || typedObject == null)
			throw new ArgumentNullException();

		if (pk == null || !pk.ContainsPk())
			throw new ArgumentException("Invalid PK.");
	
		using (var verifier = new RSACryptoServiceProvider(Consts.RsaKeySize)) {
			verifier.ImportParameters(pk);

			// The signer must have signed HashSerialized of an equal value under the same T, or
			// the check fails.
			byte[] hashed = HashSerialized(typedObject);
			if (!verifier.VerifyHash(hashed, HashOID, signature))
				return false;

			return true;
		}
	}


	public static bool ContainsPK(this RSAParameters p) {
		// The modulus must be 128 or 256 bytes and the exponent longer than one byte. For example,
		// the common exponent 65537 is {1,0,1}, three bytes, and passes, while a one-byte exponent
		// such as 3 fails.
		return	(p.Modulus			!= null)	&&
				(p.Modulus.Length	== 128 || p.Modulus.Length == 256)	&&		//pro 1024bit i 2048bit
				(p.Exponent			!= null)	&&
				(p.Exponent.Length	>  1);
	}


	public static bool ContainsSK(this RSAParameters p) {
		// Only presence is checked for the private and CRT fields, not their lengths.
		return	p.ContainsPK()	&&
				(p.D		!= null) &&
				(p.DP		!= null) &&
				(p.DQ		!= null) &&
				(p.InverseQ	!= null) &&
				(p.P		!= null) &&
				(p.Q		!= null);
	}



	internal static byte[] GetSalt() {
		// Eight bytes meet the minimum salt length that Rfc2898DeriveBytes requires.
		byte[] salt = new byte[8];
		RNG.GetBytes(salt);

		return salt;
	}


	public static AesManaged GetAes(string pwd, byte[] salt) {
		if (pwd == null || salt == null)
			throw new ArgumentNullException();

		var aes = new AesManaged();
		// Setting KeySize discards the current key, so the later read of aes.Key yields a key of
		// the new size. Its Length, for example 32 bytes at 256 bits, sets how many bytes to
		// derive.
		aes.KeySize = Consts.AesKeySize;

		// The same password, salt and 1000 iterations always give the same key. Only the Key comes
		// from the password; the IV stays as the new instance generated it.
		using (var pbkdf2 = new Rfc2898DeriveBytes(pwd, salt, 1000)) {
			aes.Key = pbkdf2.GetBytes(aes.Key.Length);
		}

		return aes;
	}
		

	/// <summary>
	/// Nalezne náhodné `puzzle` X takové, že hash(DhtAddress XOR X) má nulové bity mimo masku NullsOnes(155).
	/// Slouží jako ochrana proti sybilím útokům.
	/// </summary>
	/// <returns>X - puzzle.</returns>
	public static DhtAddress FindPuzzle(DhtAddress nodeId) {
		var ret = DhtAddress.zero;

		bool found = false;
		// There is no iteration limit: the loop draws random candidates until one passes, and the
		// expected number of tries depends on how many bits the mask keeps.
		while (!found) {
			ret = DhtAddress.GetRandom();
			found = CheckPuzzle(nodeId, ret);
		}

		return ret;
	}


	public static bool CheckPuzzle(DhtAddress nodeId, DhtAddress X) {
		// The mask is the bitwise NOT of NullsOnes(155). Only the hash bits set in this mask must
		// be zero.
		DhtAddress validationMaskForPuzzle = !DhtAddress.NullsOnes(155);
		DhtAddress xored = nodeId ^ X;

		var hashed = hasher.ComputeHash(xored.ToBytes());
		DhtAddress contHashed = DhtAddress.Create(hashed);
		// The check passes when every bit that the mask selects is zero in the hashed address.
		return (contHashed & validationMaskForPuzzle) == DhtAddress.zero;
	}
}



/// <summary>
/// A DataContract mirror of the RSAParameters fields. Both conversions copy array references, not
/// contents, so the two objects share the same arrays.
/// </summary>
[DataContract]
public class MyRsaParameters {
	[DataMember]
	public byte[] D;
	[DataMember]
	public byte[] DP;
	[DataMember]
	public byte[] DQ;
	[DataMember]
	public byte[] Exponent;
	[DataMember]
	public byte[] InverseQ;
	[DataMember]
	public byte[] Modulus;
	[DataMember]
	public byte[] P;
	[DataMember]
	public byte[] Q;

	// pro porovnani modulu a exponentu
	public static bool HasEqualPks(RSAParameters p, RSAParameters q) {
		// Either side lacking a public key throws instead of returning false.
		if (!p.ContainsPK() || !q.ContainsPK())
			throw new ArgumentException();

		// Lengths are compared first: a 128-byte modulus against a 256-byte one returns false
		// without comparing bytes.
		if (p.Modulus.Length != q.Modulus.Length)
			return false;

		if (p.Exponent.Length != q.Exponent.Length)
			return false;

		for (var i = 0; i < p.Modulus.Length; i++)
			if (p.Modulus[i] != q.Modulus[i])
				return false;

		for (var i = 0; i < p.Exponent.Length; i++)
			if (p.Exponent[i] != q.Exponent[i])
				return false;

		return true;
	}


	public static explicit operator MyRsaParameters(RSAParameters p) {		// (MyRsaParameters)
		return new MyRsaParameters {	
			D			= p.D,
			DP			= p.DP,
			DQ			= p.DQ,
			Exponent	= p.Exponent,
			InverseQ	= p.InverseQ,
			Modulus		= p.Modulus,
			P			= p.P,
			Q			= p.Q,
		};
	}


	public static implicit operator RSAParameters(MyRsaParameters p) {
		return new RSAParameters {	
			D			= p.D,
			DP			= p.DP,
			DQ			= p.DQ,
			Exponent	= p.Exponent,
			InverseQ	= p.InverseQ,
			Modulus		= p.Modulus,
			P			= p.P,
			Q			= p.Q,
		};
	}
}


/// <summary>
/// Holds only a public key. The constructor copies the arrays, so later changes to the source
/// RSAParameters do not reach the holder.
/// </summary>
[DataContract]
public class RsaPkHolder {
	/// <summary>
	/// DataContractSerializer fills these readonly fields without running the constructor, so
	/// ContainsPk is the only check that applies to a deserialized holder.
	/// </summary>
	[DataMember]
	readonly byte[] Exponent;

	[DataMember]
	readonly byte[] Modulus;

	public RsaPkHolder(RSAParameters keys) {
		if (!keys.ContainsPK())
			throw new ArgumentException("Doesn't contain PK.");

		this.Exponent = new byte[keys.Exponent.Length];
		this.Modulus = new byte[keys.Modulus.Length];
		
		keys.Exponent.CopyTo(Exponent, 0);
		keys.Modulus.CopyTo(Modulus, 0);
	}


	public bool ContainsPk() {
		return	(Modulus	!= null)	&&
				(Modulus.Length	== 128 || Modulus.Length == 256)	&&		//pro 1024bit i 2048bit
				(Exponent		!= null)	&&
				(Exponent.Length>  1);
	}


	/// <summary>
	/// The returned struct references the holder's own arrays, so changing them changes the holder.
	/// </summary>
	public static implicit operator RSAParameters(RsaPkHolder p) {
		return new RSAParameters {
			Exponent = p.Exponent,
			Modulus = p.Modulus
		};
	}


	public static explicit operator RsaPkHolder(RSAParameters p) {
		// This conversion runs the constructor, so a p without a valid public key throws
		// ArgumentException.
		return new RsaPkHolder(p);
	}


	public byte[] ToArray() {
		using (var ms = new MemoryStream()) {
			using (var writer = new BinaryWriter(ms)) {
				// Write(byte[]) emits raw bytes with no length prefix, so the modulus and exponent
				// sit back to back. A 256-byte modulus and a 3-byte exponent give 259 bytes.
				writer.Write(Modulus);
				writer.Write(Exponent);
				writer.Flush();

				return ms.ToArray();
			}
		}
	}
}



}

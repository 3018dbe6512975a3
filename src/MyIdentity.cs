/*
 * Immutable pairing of a lowercased nickname, a certificate, an RSA key pair and a password, used
 * to sign hashes and to export the private key encrypted under the password. An identity is built
 * either from a stored IdentityCard, whose keys are recovered with the password, or fresh with a
 * new key and a certificate signed by that key. ChangeCert swaps only the certificate and keeps
 * the same key object.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.IO;

namespace Distropine
{
	public class MyIdentity
	{
		private readonly string nickname;
		private readonly Certificate cert;
		private readonly RSACryptoServiceProvider keys;
		private readonly string pwd;

		public string Nickname { get { return nickname; } }

		public Certificate Cert { get { return cert; } }

		/// <summary>
		/// Private constructor, use some of the static methods for creating immutable object...
		/// </summary>
		private MyIdentity(string nicknameHuman, string pwd, Certificate cert, RSACryptoServiceProvider keys)
		{
			nickname = nicknameHuman.ToLower();
			this.pwd = pwd;
			this.cert = cert;
			this.keys = keys;
		}

		/// <summary>
		/// Expects valid IdentityCard were an inner certificate matches the nickname with the subject's public key.
		/// </summary>
		public MyIdentity(string nicknameHuman, IdentityCard idc, string pwd)
		{
			if (nicknameHuman == null || idc == null || pwd == null) throw new ArgumentNullException();
			// The nickname must hash to the certificate's NickHash, so the card must belong to
			// this nickname.
			if (DataItem.HashNickname(nicknameHuman) != idc.Cert.NickHash)
				throw new ArgumentException("Nickname and certificate do not match.");

			keys = new RSACryptoServiceProvider(Consts.RsaKeySize);
			// The password is applied here, and any exception propagates to the caller.
			keys.ImportParameters(idc.GetRsaKeys(pwd));
			nickname = nicknameHuman.ToLower();
			cert = idc.Cert;
			this.pwd = pwd;
		}

		/// <summary>
		/// Signs hash of serialized object.
		/// </summary>
		public byte[] SignObject<T>(T typedObject)
		{
			if (typedObject == null) throw new ArgumentNullException();
			// The signature covers the hash of the serialized form, so a verifier must serialize
			// the object the same way.
			byte[] hash = CommonCrypto.HashSerialized(typedObject);
			return keys.SignHash(hash, CommonCrypto.HashOID);
		}

		public byte[] SignHash(byte[] hash)
		{
			if (hash == null) throw new ArgumentNullException();
			return keys.SignHash(hash, CommonCrypto.HashOID);
		}

		/// <summary>
		/// Procudes encrypted SK with AES. Salt, IV are stored inits purpose.
		/// </summary>
		public Tuple<byte[], byte[]> GetEncryptedSK()
		{
			try
			{
				// generate salt & get AES
				byte[] salt = CommonCrypto.GetSalt();
				using (var aes = CommonCrypto.GetAes(pwd, salt))
				{
					using (MemoryStream encrypted = new MemoryStream())
					{
						// The output is the IV followed by the ciphertext of the serialized
						// private parameters. The salt is returned separately, and the salt and
						// password are needed to rebuild the AES key for decryption.
						encrypted.Write(aes.IV, 0, aes.IV.Length);
						CryptoStream encrWriter = new CryptoStream(encrypted, aes.CreateEncryptor(), CryptoStreamMode.Write);
						// Passing true includes the private parameters.
						MyRsaParameters rsaKeys = (MyRsaParameters)keys.ExportParameters(true);
						byte[] serializedSK = CommonCrypto.Serialize(rsaKeys);

						encrWriter.Write(serializedSK, 0, serializedSK.Length);
						// FlushFinalBlock writes the padded last block. Closing the CryptoStream
						// then closes encrypted as well, and MemoryStream.ToArray still works
						// after that.
						encrWriter.FlushFinalBlock();
						encrWriter.Close();

						return new Tuple<byte[], byte[]>(encrypted.ToArray(), salt);
					}
				}
			}
			catch (Exception e)
			{
				// Any failure, including key export, surfaces as IdentityCardException with the
				// cause inside.
				throw new IdentityCardException("Error during encryption of RSA SK into IdentityCard.", e);
			}
		}

		/// <summary>
		/// Creates new identity (keys & cert) with a specific nickname.
		/// </summary>
		public static MyIdentity CreateRandom(string nickname, string pwd)
		{
			if (pwd == null) throw new ArgumentNullException();
			if (!DataItem.IsValidNickname(nickname))
				throw new ArgumentException("Nickname is too long/short or contains unallowed characters.");

			var keys = new RSACryptoServiceProvider(2048);
			RSAParameters rsaParams = keys.ExportParameters(false);
			var validity = TimeSpan.MaxValue;
			var durability = Consts.CaCommentDurability;

			// The certificate is signed with the new key itself, so the identity vouches for its
			// own public key.
			Func<byte[], byte[]> signer = hash => keys.SignHash(hash, CommonCrypto.HashOID);
			
			Certificate cert = new Certificate(DataItem.HashNickname(nickname), new RsaPkHolder(rsaParams), signer, validity, durability);
			return new MyIdentity(nickname, pwd, cert, keys);
		}

		/// <summary>
		/// Expects real content changed certificate
		/// </summary>
		public static MyIdentity ChangeCert(MyIdentity oldIdentity, Certificate newcert)
		{
			if (newcert == null || oldIdentity == null) throw new ArgumentNullException();
			// The new certificate must carry the same nickname hash and subject public key and
			// pass its validity test, because the old private key is reused unchanged.
			if (newcert.NickHash != oldIdentity.Cert.NickHash || !MyRsaParameters.HasEqualPks(newcert.SubjectPk, oldIdentity.cert.SubjectPk) || !newcert.TestValidity().IsValid)
			{
				throw new ArgumentException("Old identity and new certificate do not match.");
			}
			return new MyIdentity(oldIdentity.nickname, oldIdentity.pwd, newcert, oldIdentity.keys);
		}

		public override string ToString()
		{
			return string.Format("{0} nickhash=({1}), nick=\"{2}\"", GetType().Name, Cert.NickHash, Nickname);
		}
	}
}

/*
 * Implements pairing and packet cryptography: a secret built from the name and password, random
 * seeds, a session key from both sides' seeds, IVs built from the MAC address and sequence number,
 * and command encryption with a 2-byte authentication code. Every step rests on Encrypt, a single
 * AES-128 block operation. EncryptCommand and DecryptCommand share the same tag and keystream
 * construction, so a change to one must be mirrored in the other.
 */
using System;
using System.Security.Cryptography;
using System.Linq;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace Syrivan.BradeFen
{
	public static class MeshCrypto
	{
		/// <summary>
		/// Pairing
		/// </summary>
		public static readonly byte[] DefaultLtk =
		{
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
		};

		/// <summary>
		/// Each string is ASCII-encoded into a zero-filled 16-byte buffer, and the two buffers are
		/// XORed byte by byte; a name or password longer than 16 bytes makes CopyTo throw.
		/// </summary>
		public static byte[] GenerateSecret(string meshName, string meshPassword)
		{
			byte[] paddedMeshName = new byte[16];
			byte[] paddedMeshPassword = new byte[16];
			Encoding.ASCII.GetBytes(meshName).CopyTo(paddedMeshName, 0);
			Encoding.ASCII.GetBytes(meshPassword).CopyTo(paddedMeshPassword, 0);

			byte[] secret = new byte[16];
			for (int i = 0; i < 16; i++)
			{
				secret[i] = (byte)(paddedMeshName[i] ^ paddedMeshPassword[i]);
			}
			return secret;
		}

		public static byte[] GenerateSeed()
		{
			byte[] seed = new byte[8];
			using (var rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(seed);
			}
			return seed;
		}

		/// <summary>
		/// The key, the input and the result are all byte-reversed around a single AES-ECB block
		/// operation; every caller here passes a 16-byte block.
		/// </summary>
		public static byte[] Encrypt(byte[] plaintext, byte[] key)
		{
			byte[] plaintextReversed = plaintext.Reverse().ToArray();
			byte[] keyReversed = key.Reverse().ToArray();

			var aes = new AesManaged();
			aes.Mode = CipherMode.ECB;
			aes.BlockSize = 128;
			aes.KeySize = 128;
			aes.Padding = PaddingMode.None;
			aes.Key = keyReversed;
			byte[] ciphertext = new byte[16];
			aes.CreateEncryptor().TransformBlock(plaintextReversed, 0, plaintextReversed.Length, ciphertext, 0);
			Array.Reverse(ciphertext);
			return ciphertext;
		}

		/// <summary>
		/// The 8-byte seed is zero-padded to 16 bytes and used as the key, with the secret as the
		/// plaintext.
		/// </summary>
		public static byte[] EncryptSecret(byte[] secret, byte[] seed)
		{
			byte[] paddedSeed = new byte[16];
			seed.CopyTo(paddedSeed, 0);
			return Encrypt(secret, paddedSeed);
		}

		/// <summary>
		/// The client seed fills bytes 0–7 and the server seed fills bytes 8–15; that block,
		/// encrypted under the secret, is the session key.
		/// </summary>
		public static byte[] GenerateSessionKey(byte[] secret, byte[] clientSeed, byte[] serverSeed)
		{
			byte[] sessionRandom = new byte[16];
			clientSeed.CopyTo(sessionRandom, 0);
			serverSeed.CopyTo(sessionRandom, 8);
			return Encrypt(sessionRandom, secret);
		}

        /// <summary>
        /// Returns 8 bytes: the first three MAC bytes, then the command's first five bytes, which
        /// are the sequence number and the source address.
        /// </summary>
        public static byte[] GenerateClientIV(byte[] macAddress, byte[] command)
		{
			using (var ms = new MemoryStream())
			using (var bw = new BinaryWriter(ms))
			{
				bw.Write(macAddress.Take(3).ToArray());
				bw.Write(command.Take(3).ToArray());
				bw.Write(command.Skip(3).Take(2).ToArray());
				return ms.ToArray();
			}
		}
		/// <summary>
		/// Returns 8 bytes: four MAC bytes, a constant 1, then the low three bytes of seqNumber,
		/// least significant first, so 258 gives 02 01 00.
		/// </summary>
		public static byte[] GenerateServerIV(byte[] macAddress, int seqNumber)
		{
			using (var ms = new MemoryStream())
			using (var bw = new BinaryWriter(ms))
			{
				bw.Write(macAddress.Take(4).ToArray());
				bw.Write((byte)1);

				// (1) ビットコンバーターの解釈がリトルエンディアンなのか確認する。
				var bytes = BitConverter.GetBytes(seqNumber);
				// (2) リトルエンディアンでなかった場合、アルゴリズムにより、 Byte配列を反転させる。
				if (!BitConverter.IsLittleEndian)
				{
					Array.Reverse(bytes);
				}
				bw.Write(bytes, 0, 3);

				return ms.ToArray();
			}
		}

        /// <summary>
        /// The input's bytes 3–4 (the source address) are neither encrypted nor copied; the output
        /// puts the 2-byte authentication code in their place, so the output is as long as the
        /// input.
        /// </summary>
        public static byte[] EncryptCommand(byte[] command, byte[] key, byte[] iv)
		{
			byte[] seq = command.Take(3).ToArray();
			byte[] subcommand = command.Skip(5).ToArray();

			// 暗号キーを作る。
			var encKeySrc = new byte[16];
			iv.CopyTo(encKeySrc, 0);
			encKeySrc[8] = (byte)subcommand.Length;
			byte[] encryptionKey = Encrypt(encKeySrc, key);

			for (int index = 0; index < subcommand.Length; index++)
			{
                // Each payload byte is XORed into the state, and the state is re-encrypted after
                // every 16th byte and after the last one, so a 20-byte payload costs two
                // encryptions after the first.
                encryptionKey[index % encryptionKey.Length] ^= subcommand[index];
                if (index % encryptionKey.Length == encryptionKey.Length - 1 || index == subcommand.Length - 1)
                {
                    encryptionKey = Encrypt(encryptionKey, key);
                }
            }

			// Authentication Codeを作る。
			var authCode = encryptionKey.Take(2).ToArray();

			byte[] encrypted = new byte[subcommand.Length];
			subcommand.CopyTo(encrypted, 0);

			// 暗号化する。
            // 暗号化するメモリ領域を作る
            byte[] iv1 = new byte[16];
			byte[] cvt = new byte[16];
			iv.CopyTo(iv1, 1);
            // The keystream comes from a block holding a one-byte counter at position 0 and the IV
            // at positions 1–8, encrypted once per 16 payload bytes; the counter is incremented
            // after each block.
            for (int i = 0; i < subcommand.Length; i++)
            {
				if (i % iv1.Length == 0)
                {
					cvt = Encrypt(iv1, key);
                    iv1[0]++;
                }
                encrypted[i] ^= cvt[i % cvt.Length];
            }

			return seq
					.Concat(authCode)
					.Concat(encrypted)
					.ToArray();
		}

		/// <summary>
		/// Incoming packets carry the sequence number, the source address and the authentication
		/// code ahead of the ciphertext, so here the data starts at offset 7 rather than 5. The
		/// payload is decrypted first and the tag is then recomputed over the plaintext. A mismatch
		/// returns null; otherwise the method returns the whole packet with the plaintext in place.
		/// </summary>
		public static byte[] DecryptCommand(byte[] command, byte[] key, byte[] iv)
		{
			#region // データを取得する。
			byte[] seq = command.Take(3).ToArray();
			byte[] sourceAddress = command.Skip(3).Take(2).ToArray();
			byte[] receivedAuthCode = command.Skip(5).Take(2).ToArray();
			byte[] encrypted = command.Skip(7).ToArray();
			#endregion

			byte[] subcommand = new byte[encrypted.Length];
			encrypted.CopyTo(subcommand, 0);

			#region // 復号する。
            byte[] iv1 = new byte[16];
			byte[] cvt = new byte[16];
			iv.CopyTo(iv1, 1);
			for (int index = 0; index < encrypted.Length; index++)
			{
				if (index % iv1.Length == 0)
				{
					cvt = Encrypt(iv1, key);
					iv1[0]++;
				}
				subcommand[index] ^= cvt[index % cvt.Length];
			}
			#endregion

			#region 
			var encKeySrc = new byte[16];
			iv.CopyTo(encKeySrc, 0);
			encKeySrc[8] = (byte)subcommand.Length;
			byte[] encryptionKey = Encrypt(encKeySrc, key);

			for (int index = 0; index < subcommand.Length; index++)
			{
                encryptionKey[index % encryptionKey.Length] ^= subcommand[index];
                if (index % encryptionKey.Length == encryptionKey.Length - 1 || index == subcommand.Length - 1)
                {
                    encryptionKey = Encrypt(encryptionKey, key);
                }
			}

			// Authentication Codeを作る。
			var authCode = encryptionKey.Take(2).ToArray();
			#endregion

			// コードが違ったら、復号失敗
			if (!receivedAuthCode.SequenceEqual(authCode))
			{
				return null;
			}

			return seq
						.Concat(sourceAddress)
						.Concat(receivedAuthCode)
						.Concat(subcommand)
						.ToArray();
		}
	}
}

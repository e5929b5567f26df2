/*
 * Encrypts and decrypts messages: text goes through DES as zero-padded UTF-8 and travels as
 * base64, while byte arrays go through RSA with PKCS#1 v1.5 in chunks of up to 117 bytes that each
 * become a 128-byte block. SymDecrypt undoes SymEncrypt by decoding base64, decrypting without a
 * padding mode and stripping trailing zeros with RemoveTrailingZeroes. AsymDecrypt puts the chunks
 * back together at the same 117-byte stride. Only the symmetric methods wrap failures in the
 * project's own exception types.
 */
using System;
using System.IO;
using System.Text;
using System.Security;
using System.Security.Cryptography;
using P2Pc.util;
using Mono.Security.Cryptography;


namespace P2Pc.io
{
	public class CEncryption
	{
		/// <summary>
		/// Shared by SymEncrypt and SymDecrypt so text turns into bytes and back the same way; the
		/// static constructor creates it once.
		/// </summary>
		static UTF8Encoding FUtf8Enc;
	
		static CEncryption()
		{
			FUtf8Enc = new UTF8Encoding();
		}
		
		//#### symmetrics part
		public static string SymEncrypt(String msg, DES sa)
		{
			byte[] binaryData = FUtf8Enc.GetBytes(msg);
			Logger.Log(@"SymEncrypt", 5, @"encrypting "+binaryData.Length
					+@" bytes of plain text");
			
			// Rounding up to a multiple of 64 gives whole 8-byte DES blocks with zero bytes as the
			// only filler: 100 bytes become 128, and 128 stay 128.
			if ((binaryData.Length % 64) > 0)
			{
				Logger.Log(@"SymEncrypt", 5, @"msg not mult. of 64("+
						binaryData.Length+@"), padding with 0 to c*64bytes");
				byte[] binaryDataPadded = 
					new byte[((binaryData.Length / 64)+1)*64];
				Buffer.BlockCopy(binaryData, 0, binaryDataPadded, 0, 
						 binaryData.Length);
				binaryData = binaryDataPadded;
			}
			
			// A new IV is set on sa for each call before the encryptor is created from it.
			sa.GenerateIV();
			MemoryStream ms = new MemoryStream();
			ms.SetLength(0);
			try
			{
				CryptoStream encStream = new CryptoStream(ms, sa.CreateEncryptor(),
					CryptoStreamMode.Write);
				encStream.Write(binaryData, 0, binaryData.Length);
				encStream.Flush();
				ms.Flush();
			}
			catch (System.Exception e)
			{
				Logger.Log(@"SymEncrypt", 5, @"error encrypting", e);
				throw new EEncryptingException(@"Encrypting failed:"+e);
			}
			
			Logger.Log(@"SymEncrypt", 5, @"encrypting "+binaryData.Length
					+" bytes of data");
			String s = @"";
			// The byte dump is built only when the log level is above 4, as decimal values run
			// together.
			if (Logger.PLevel > 4) //dodgy log
			{
				foreach (byte b in ms.ToArray())
					s += b.ToString();
			}
			Logger.Log(@"SymEncrypt", 5, @"encrypted to "+ms.Length
					+" bytes of data:"+s);
			
			return Convert.ToBase64String(ms.ToArray());
		}
		
		public static string SymDecrypt(String msg, DES sa)
		{
			Logger.Log(@"SymDecrypt", 5, @"decrypting """+msg+@"""");
			byte[] binaryData = null;
			byte[] binaryDataZero = null;
			try
			{
				binaryData = Convert.FromBase64String(msg);
			}
			catch(System.Exception e)
			{
				Logger.Log(@"SymDecrypt", 2, @"b64 decode error", e);
				throw new EDecryptingException(@"Decoding base64 failed->"+e+
						"\nMsg:"+msg);
			}
			String s = @"";
			if (Logger.PLevel > 4) //dodgy log
			{
				foreach (byte b in binaryData)
					s += b.ToString();
			}
			Logger.Log(@"SymDecrypt", 5, @"decrypting "+binaryData.Length
					+" bytes of data:"+s);
			
			MemoryStream ms = new MemoryStream();
			ms.SetLength(0);
			String omsg = "";
			try
			{
				// the sender pads with zeros and flushes no padding block: every block is text
				sa.Padding = PaddingMode.None;
				// Setting Padding above changes the caller's DES object, so it stays
				// PaddingMode.None for any later use of that object.
				CryptoStream encStream = new CryptoStream(ms, sa.CreateDecryptor(),
						CryptoStreamMode.Write);
				encStream.Write(binaryData, 0, binaryData.Length);
				encStream.FlushFinalBlock();
				ms.Flush();
				Logger.Log(@"SymDecrypt", 5, @"decrypted to "+ms.Length
						+" bytes of data,removing trailing zeros");
				// Removes the zero fill added by SymEncrypt; zero bytes at the end of the text
				// itself are removed too.
				binaryDataZero = RemoveTrailingZeroes(ms.ToArray());
				omsg = FUtf8Enc.GetString(binaryDataZero);
				Logger.Log(@"SymDecrypt", 5, @"zeros removed, final bytes("
						+binaryDataZero.Length+@")");
			}
			catch (System.Exception e)
			{
				Logger.Log(@"SymDecrypt", 5, @"error decrypting", e);
				throw new EDecryptingException(@"Decrypting failed:"+e);
			}
			
			return omsg;
		}
		
		
		//#### asymmetrics part
		public static byte[] AsymEncrypt(byte[] msg, RSAManaged aa)
		{
			Logger.Log(@"AsymEncrypt", 5, @"encrypting("+msg.Length+") ");
			RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
			int i=0, ll=0;
			byte[] temp;
			// Each chunk of at most 117 plaintext bytes becomes one 128-byte block: 250 bytes give
			// (250+116)/117 = 3 blocks (384 bytes) from chunks of 117, 117 and 16; empty input
			// gives an empty array.
			byte[] encData = new byte[((msg.Length+116)/117)*128];
			while (msg.Length > i*117)
			{
				ll = Math.Min(msg.Length-(i*117),117);
				temp = new byte[ll];
				Buffer.BlockCopy(msg, i*117, temp, 0, ll);
				Buffer.BlockCopy(PKCS1.Encrypt_v15(aa, rng, temp), 0, encData, i*128, 128);
				i++;
			}
			Logger.Log(@"AsymEncrypt", 5, @"encrypted to "+encData.Length
					+@" bytes");
			return encData;
		}
		
		public static byte[] AsymDecrypt(byte[] msg, RSAManaged aa)
		{
			int i=0, len=0;
			byte[] temp = new byte[128];
			// Room for a full 117-byte chunk per 128-byte block; only the last chunk can be
			// shorter.
			byte[] msgdec = new byte[(msg.Length/128)*117];
			byte[] tdecmsg = null;
			
			Logger.Log(@"AsymDecrypt", 5,@"decrypting "+msg.Length+@" bytes");
			
			while (msg.Length > i*128)
			{
				tdecmsg = null;
				Buffer.BlockCopy(msg, i*128, temp, 0, 128);
				tdecmsg = PKCS1.Decrypt_v15(aa, temp);
				Buffer.BlockCopy(tdecmsg, 0, msgdec, i*117, tdecmsg.Length);
				// len ends as the last block's offset plus its length: for 384 bytes the third
				// block sits at offset 234 and returns 16 bytes, so len is 250.
				len = i*117 + tdecmsg.Length;
				i++;
			}
			
			Logger.Log(@"AsymDecrypt", 5, @"decrypted("+msgdec.Length+@") "
					+@" with zeros");
			
			// the blocks' own bytes: binary data, such as a key, may end in zeros
			byte[] msgnolead = new byte[len];
			Buffer.BlockCopy(msgdec, 0, msgnolead, 0, len);
			Logger.Log(@"AsymDecrypt", 5, @"cut to the decrypted bytes, final bytes("+
					msgnolead.Length+@"):");

			return msgnolead;
		}
		
		
		//### helpers only
		static byte[] RemoveTrailingZeroes(byte[] input)
		{
			// Scans back from the end: an empty or all-zero input leaves i at -1 and returns an
			// empty array, while [65,66,0,0] stops at index 1 and keeps two bytes.
			int i=(input.Length)-1;
			while (i >= 0 && input[i]==0)
				i--;
			byte[] output = new byte[i+1];
			Buffer.BlockCopy(input, 0, output, 0, i+1);
			return output;
		}
	}
}

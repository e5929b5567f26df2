/*
 * Round-trips one chat message through the serializer and prints each stage. Main creates a join
 * message. build puts a local nickname, certificate and RSA key into static CConMan fields, calls
 * CSerializer.build and prints the UTF-8 XML. read parses those same bytes back and prints the
 * first result's type and channel. Either step prints and rethrows any failure.
 */
using System;
using System.Text;
using System.IO;

namespace P2Pc.io
{
	/// <summary>
	/// Summary description for CTestXML.
	/// </summary>
	public class CTestXML
	{
		private UTF8Encoding FUtf8Enc = new UTF8Encoding();
		private byte[] build(chatmessage cm){
			net.CConMan.PLocalNickName = "testuser@mail.example";
			net.CConMan.PLocalX509Cert = Load("testuser@mail.example-cert.der");
			byte[] x_key = Load("testuser@mail.example-key.pem.der");
			
			
			// The key file holds a DER PKCS#8 PrivateKeyInfo; its third element is the privateKey
			// octet string, whose bytes DecodeRSA turns into the RSA key.
			Mono.Security.ASN1 p8 = new Mono.Security.ASN1(x_key);
			System.Security.Cryptography.RSA rsa = Mono.Security.Cryptography.PKCS8.PrivateKeyInfo.DecodeRSA(p8[2].Value);
			net.CConMan.PLocalRSA = rsa;

			byte[] ret=null;
			try{
				ret = CSerializer.build(cm, true);
			}catch(Exception e){
				Console.WriteLine("Error:" + e);
				throw;
			}
			Console.WriteLine("Build XML String:\n"+FUtf8Enc.GetString(ret));
			Console.WriteLine("-------------------------");
			
			return ret;

		}
		
		private chatmessage read(byte[] ret){
			
			chatmessage[] rr = null;
			Console.WriteLine("read XML String:\n"+FUtf8Enc.GetString(ret));
			try{
				rr = CSerializer.parse(ret);
				
			}catch(Exception e){
				Console.WriteLine("Error:" + e);
				throw;
			}
			// Only the first parsed message is used, and its item is cast to JoinMessage, so any
			// other message type throws here.
			Console.WriteLine("Type:" + ((JoinMessage)(rr[0].Item)).CMType.Name);
			Console.WriteLine("chan:" + ((JoinMessage)rr[0].Item).channel);
			Console.WriteLine("-------------------------");
			Console.WriteLine("ToString:" + rr[0].ToString());
			
			return rr[0];
		}
		
		private byte[] Load(string filename){
			byte[] ret = null;
			using(FileStream fs = File.OpenRead(filename)){
				ret = new byte[fs.Length];
				fs.Read(ret, 0, ret.Length);
			}
			return ret;
		}
		
		private  void Save(string filename, byte[] data){
			using(FileStream fs = File.Create(filename)){
				fs.Write(data, 0, data.Length);
			}
		}
		
		public void Main(){
			chatmessage cm = new chatmessage(typeof(JoinMessage),32,true);
			((JoinMessage)cm.Item).channel="ficken";
			
			Console.WriteLine("CM:"+cm.ToString());
			byte[] ret = build(cm);
			chatmessage o2 = read(ret);
		}
		
	}
}

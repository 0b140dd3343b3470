/*
 * Verifies a license key: the text between two marker strings is Base64-decoded into a UTF-8 XML
 * document, whose XML signature is checked against an RSA key read from an embedded resource, and
 * the licensee name and number are read from that document. BuildKey turns each encoded literal
 * here and in Var into its plain string, so every resource name, marker, element name and message
 * goes through it. Bad key text, bad XML and signature errors give false with a message in error
 * rather than an exception.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace IxreLix
{
    // embedded class for licensing
    sealed class DisplayTools
    {
        public static string BuildKey(string str) {
			// Spaces are dropped, so a literal may be split by spaces anywhere, and '-', ',' and
			// '.' stand in for the Base64 characters '/', '+' and '=', so a literal ending in '..'
			// ends in '==' padding.
			str = str.Replace(" ", "").Replace('-', '/').Replace(',', '+').Replace('.', '=');
			byte[] ret = Convert.FromBase64String(str);
			// Each decoded byte is raised by 7 before being read as ASCII, so a decoded 58 becomes
			// 65.
			for (int i = 0; i < ret.Length; i++)
				ret[i] = (byte) (ret[i] + 7);
			return Encoding.ASCII.GetString(ret);
        }
        
		/// <summary>
		/// orig is the whole key text; name and num may already be filled when the signature check
		/// fails, so callers must go by the return value.
		/// </summary>
		public static bool Check(string orig, out string name, out string num, out string error) {
			name = "";
			num = "";
			error = "";
			
			// retrieve the public keys
			string resourceName = BuildKey("Pmdta2JaZ0JnZW JnX lB abV xhJ0 JnX2gnYGJf");
			StreamReader reader = new StreamReader(typeof(DisplayTools).Assembly.GetManifestResourceStream(resourceName));
			string XML_FILE = reader.ReadToEnd();
			reader.Close();

			RSACryptoServiceProvider key = new RSACryptoServiceProvider();
			key.FromXmlString(XML_FILE);

			// locate the license block
			string start = BuildKey("J iYmGT5nbWtiWmcZQmdlYmdeGV BabV xhGUViXF5nbF4ZO2VoX GQZJiYm");
			string end	= BuildKey("JiYm GT5n XRloXxk,Z21rYl pnGUJnZWJn XhlQWm1cYRlFYlxeZ2xeGTtlaFxkGSYmJg..");
			int posStart = orig.IndexOf(start);
			int posEnd = orig.IndexOf(end);
			
			// Both markers must be present, with the start marker before the end marker, or no
			// payload can be cut out.
			if (posStart == -1 || posEnd == -1 || posStart > posEnd) {
				error = BuildKey("U mhuax ll Ylx eZ2xeG WRec hlibBl n a G0Zb1plYl0nGR l Cb Rls YW huZ V0ZZWhoZ B lsaGZebWFiZ2AZ ZWJkXhltYWJsMwYDBgM.") + start + BuildKey("BgM6Wj tbPFw9XT5eP19AY EFhQm JDY0RkRWVG Zkdn SGhJa UpqS2tM bE1 t Tm5 P b1B wUXFS clNzBgM6WjtbPFw9X T5eP19AYEF h Q mJDY0RkRWVGZk dnSGhJ aUpqS2tMbE1tTm5Pb1BwU XFS clNzBgM 6WjtbPF w9XT 5eP 1 9AYEF hQm JDY 0Rk RWVGZ k dnSGhJaUpqS2tMbE1tTm5Pb1BwUXFSclNzBgM.") + end;
				
				return false;
			}
			
			// the signed xml document
			string xml;
			
			// The exception fallbacks make invalid bytes or unmappable characters throw instead of
			// becoming replacement characters; the catch blocks below depend on that.
			Encoding u8 = Encoding.GetEncoding( 65001, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback );		// U8
			Encoding w1 = Encoding.GetEncoding( 1252,  EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback );		// Windows 1252

			XmlDocument Doc;
			
			// extract the xml file
			try {
				// extract out the base64 encoded document
				int posSub = posStart + start.Length;
				orig = orig.Substring(posSub, posEnd - posSub).Trim();
				byte[] bytes = Convert.FromBase64String(orig);
				xml = u8.GetString(bytes, 0, bytes.Length);
			}
			catch (Exception ex) {
				error = BuildKey("RW JcXmdsXhlfWmJlXl0Zb WgZXV5ca F1eMxk.") + ex.Message;
				
				return false;
			}
			
			// stick in a document
			try {
				Doc = new XmlDocument();
				Doc.LoadXml(xml);
			}
			catch (Exception ex) {
				error = BuildKey("RWJcXm dsXhl d Xl x oXV5 d GUhEJR lbb m0ZX1p iZV 5dGW1oG Wlaa2xeGVFGRTMZ") + ex.Message;
				
				return false;
			}
			try {
				SignedXml signedXml = new SignedXml(Doc);
				// If no element has that name and namespace, the index yields null and LoadXml
				// throws, which the last catch turns into an error message.
				XmlNode node = Doc.GetElementsByTagName(BuildKey("TGJ gZ1ptbmte"), BuildKey("YW1taTMoKH B wcC dwLCdoa2Ao KykpKSg pMihxZm VdbGJgHA.."))[0];
				signedXml.LoadXml((XmlElement)node);
				name = Doc.GetElementsByTagName(BuildKey("Z1pmXg.."))[0].InnerText;
				
				// Convert back to UTF8 as it was presumably stored as Windows-1252
				try {
					// Each character is encoded to its Windows-1252 byte and the bytes are read as
					// UTF-8, so 'Ã©' (C3 A9) becomes 'é'; an unmappable character or invalid UTF-8
					// throws an ArgumentException subtype and the name stays as read.
					name = u8.GetString(w1.GetBytes(name.ToCharArray()));
				}
				catch (ArgumentException) 
				{
					// keep the name as read
				}
				
				num = Doc.GetElementsByTagName(BuildKey("b F 5rYlpl"))[0].InnerText;
				
				string upgr = Doc.GetElementsByTagName(BuildKey("XGhuZ20."))[0].InnerText;
				// Unless the upgrade element holds one particular value, its text is appended to
				// the name between two fixed pieces of text.
				if (upgr != BuildKey("Kg..")) name = name + BuildKey("G SE.") + upgr + BuildKey("G W5sXmt sIg..");
				
				Boolean result = signedXml.CheckSignature(key);
				if (!result) {
					error = BuildKey("RWJcXmdsXhlsYmBnWm 1ua14Zb1pl Yl1abWJoZxl f W mJlXl0n");
					return false;
				}
				
				return true;
			}
			catch (Exception ex) {
				error = BuildKey("RWJcXmdsXhld Xlx oXV5dGVpnX Rl RRkUZ aVp rbF5dJR lbbm0ZX1piZV5dGW1o GW 9 aZWJdWm1eMxk.") + ex.Message;
				
				return false;
			}
		}
	}
}

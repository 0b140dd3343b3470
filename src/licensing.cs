/*
 * Validates a pasted license key. The text between fixed header and footer markers is
 * base64-decoded as strict UTF-8 into XML, and its XML signature is checked against an RSA public
 * key read as XML from an embedded resource. The name, serial and user count are pulled out for
 * display. A separate helper base64-decodes a string after character substitutions and shifts each
 * byte.
 */
using System;
using System.IO;
using System.Resources;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace IxreLix
{
    class Licensing
    {
        public static string zz1af4zz(string s)
        {
            // Spaces are removed and '-', ',' and '.' are mapped to '/', '+' and '=' before base64
            // decoding. Each byte then has 7 added, wrapping past 255, and the bytes are read as
            // ASCII.
            s = s.Replace(" ", "").Replace('-', '/').Replace(',', '+').Replace('.', '=');
            Byte[] data = Convert.FromBase64String(s);
            for (int i = 0; i < data.Length; ++i)
                data[i] += 7;
            return Encoding.ASCII.GetString(data);
        }
       
        public static bool readLicense(string orig, out string name, out string num, out string error)
        {
            name = "";
            num = "";
            error = "";

            StreamReader stream = new StreamReader(typeof(Licensing).Assembly.GetManifestResourceStream("IxreLix.Info.gif"));
            string pubKeyXml = stream.ReadToEnd();
            stream.Close();
            
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(pubKeyXml);
            
            string header = "--- IxreLix License Block ---";
            string footer = "--- End of IxreLix License Block ---";
            int iHeader = orig.IndexOf(header);
            int iFooter = orig.IndexOf(footer);

            // Both markers must be present with the header first; otherwise the error shows the
            // expected layout.
            if (iHeader == -1 || iFooter == -1 || iHeader > iFooter)
            {
                error = "Your license key is not valid.  It should look something like this:\r\n\r\n" + 
                    header + "\r\nAaBbCcDdEeFfGgHhIiJjKkLlMmNnOoPpQqRrSsTtUuVvWwXxYyZz" +
                    "\r\nAaBbCcDdEeFfGgHhIiJjKkLlMmNnOoPpQqRrSsTtUuVvWwXxYyZz" +
                    "\r\nAaBbCcDdEeFfGgHhIiJjKkLlMmNnOoPpQqRrSsTtUuVvWwXxYyZz\r\n" + footer;
                return false;
            }

            string decoded;
            // Both encodings throw rather than substitute characters, so malformed bytes surface
            // as an error instead of altered text.
            Encoding utf8 = System.Text.Encoding.GetEncoding(65001, 
                System.Text.EncoderFallback.ExceptionFallback, 
                System.Text.DecoderFallback.ExceptionFallback);
            Encoding western_europe = System.Text.Encoding.GetEncoding(1252,
                System.Text.EncoderFallback.ExceptionFallback,
                System.Text.DecoderFallback.ExceptionFallback);

            XmlDocument doc;

            try
            {
                int iLicense = iHeader + header.Length;
                orig = orig.Substring(iLicense, iFooter - iLicense).Trim();
                Byte[] b24 = Convert.FromBase64String(orig);
                decoded = utf8.GetString(b24, 0, b24.Length);
            }
            catch (Exception e)
            {
                error = "License failed to decode: " + e.Message;
                return false;
            }

            try
            {
                doc = new XmlDocument();
                // A null resolver stops the XML loader from fetching external entities or DTDs.
                doc.XmlResolver = null;
                doc.LoadXml(decoded);
            }
            catch (Exception e)
            {
                error = "License decoded OK, but failed to parse XML: " + e.Message;
                return false;
            }

            try
            {
                SignedXml signed = new SignedXml(doc);
                XmlNode xmlSignature = doc.GetElementsByTagName(
                    "Signature", SignedXml.XmlDsigNamespaceUrl)[0];
                signed.LoadXml((XmlElement)xmlSignature);

                name = doc.GetElementsByTagName("name")[0].InnerText;
                try
                {
                    // Turns the name back into bytes as Windows-1252 and rereads them as UTF-8. If
                    // either step fails, the ArgumentException is swallowed and the name stays as
                    // read.
                    name = utf8.GetString(western_europe.GetBytes(name.ToCharArray()));
                }
                catch (ArgumentException) { }

                num = doc.GetElementsByTagName("serial")[0].InnerText;
                string count = doc.GetElementsByTagName("count")[0].InnerText;

                // A count other than "1", for example "5", turns the name into "X (5 users)".
                if(count != "1")
                    name = name + " (" + count + " users)";

                // name and num are already set when this check runs, so the return value alone
                // decides validity.
                if (!signed.CheckSignature(rsa))
                {
                    error = "License signature validation failed.";
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                // A missing name, serial, count or Signature element yields a null node whose use
                // throws, as does a malformed signature, and all of these end here.
                error = "License decoded and XML parsed, but failed to validate: " + e.Message;
                return false;
            }
        }
    }
}

/*
 * Adds an extension that loads an RSA key from XML only when the text begins with the RSAKeyValue
 * element.
 */
using System;
using System.Security.Cryptography;

namespace RalveNex
{
    internal static class RsaHilfe
    {
        public static void FromXmlStringInternal(this RSACryptoServiceProvider rsa, string xml)
        {
            // The ordinal prefix check is case-sensitive, so leading whitespace or an XML
            // declaration is rejected too.
            if (string.IsNullOrEmpty(xml) || !xml.StartsWith("<RSAKeyValue>", StringComparison.Ordinal))
                throw new Exception("Der Schlüssel liegt nicht im RSA-XML-Format vor.");

            rsa.FromXmlString(xml);
        }
    }
}

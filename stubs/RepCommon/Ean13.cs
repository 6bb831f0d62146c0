// Stand-in for the missing RepCommon library (barcodes): only the members this back end calls.
using System;
using System.Numerics;

namespace RepCommon
{
    public static class Ean13
    {
        /// <summary>
        /// GS1 SGTIN-96 EPC of a GTIN (padded to 14 digits) and a serial: header 0x30, filter 0, partition 5
        /// (7-digit company prefix, 24 bits; indicator + item reference, 20 bits), serial on 38 bits.
        /// </summary>
        public static byte[] GenerateEPCRFIDCode(string gtin, string serial)
        {
            string g = gtin.Trim().PadLeft(14, '0');
            if (g.Length != 14) throw new ArgumentException("GTIN invalide : " + gtin);
            BigInteger company = BigInteger.Parse(g.Substring(1, 7));
            BigInteger item = BigInteger.Parse(g.Substring(0, 1) + g.Substring(8, 5));
            BigInteger ser = BigInteger.Parse(serial) & ((BigInteger.One << 38) - 1);
            BigInteger v = (new BigInteger(0x30) << 88) | (new BigInteger(0) << 85) | (new BigInteger(5) << 82) | (company << 58) | (item << 38) | ser;
            byte[] bytes = new byte[12];
            for (int i = 11; i >= 0; i--) { bytes[i] = (byte)(v & 0xFF); v >>= 8; }
            return bytes;
        }
    }
}

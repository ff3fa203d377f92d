/*
 * Reads values defensively from parsed JSON dictionaries and computes a 512-bit sponge hash.
 * CommerceData's readers build on TryGetValue or on Text, so a null dictionary, missing key or
 * wrong type yields an empty or zero default instead of throwing. CommerceHash absorbs input in
 * 72-byte blocks into a 25-lane state, runs Permute after each block, and hex-encodes the first 64
 * bytes of the state.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;

namespace SelreRa {
    internal static class CommerceData {
        public static IDictionary<string, object> Object(IDictionary<string, object> data, string key) {
            object value;
            if (data == null || !data.TryGetValue(key, out value)) return null;
            return value as IDictionary<string, object>;
        }
        public static object[] Rows(IDictionary<string, object> data, string key) {
            object value;
            var rows = data != null && data.TryGetValue(key, out value) ? value as object[] : null;
            // A value that is not an object array, or that holds more than 10000 entries, yields
            // an empty array, so callers can loop without a null check.
            return rows != null && rows.Length <= 10000 ? rows : new object[0];
        }
        public static string Text(IDictionary<string, object> data, string key) {
            object value;
            if (data == null || !data.TryGetValue(key, out value) || value == null) return "";
            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            // Text longer than 4096 characters becomes empty; control characters other than
            // newline, such as tab and carriage return, are dropped.
            return text.Length > 4096 ? "" : new string(text.Where(c => !char.IsControl(c) || c == '\n').ToArray());
        }
        public static decimal Number(IDictionary<string, object> data, string key) {
            decimal parsed;
            // NumberStyles.Number accepts input like "1,234.50". Unparsable, negative or above
            // 10^12 values all become 0, so a real zero can't be told apart from bad input.
            return decimal.TryParse(Text(data, key), NumberStyles.Number, CultureInfo.InvariantCulture, out parsed) && parsed >= 0 && parsed <= 1000000000000m ? parsed : 0;
        }
        /// <summary>
        /// "True" is how Convert.ToString renders a boolean true.
        /// </summary>
        public static bool Flag(IDictionary<string, object> data, string key) { var text = Text(data, key); return text == "True" || text == "true" || text == "1"; }
        /// <summary>
        /// 1250 cents gives ¥12.50 and 1200 gives ¥12; fractions below a cent are rounded to two
        /// places.
        /// </summary>
        public static string Money(decimal cents) { var value = cents / 100; return "¥" + value.ToString(value % 1 == 0 ? "0" : "0.00", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Hex of that many cryptographically random bytes, two lowercase digits per byte.
        /// </summary>
        public static string HexRandom(int bytes) { var data = new byte[bytes]; using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) random.GetBytes(data); return string.Concat(data.Select(b => b.ToString("x2", CultureInfo.InvariantCulture))); }
    }

    public static class CommerceHash {
        static readonly int[] Rotation = {0,1,62,28,27,36,44,6,55,20,3,10,43,25,39,41,45,15,21,8,18,2,61,56,14};
        static readonly ulong[] Constants = {1,32898,0x800000000000808a,0x8000000080008000,32907,0x80000001,0x8000000080008081,0x8000000000008009,138,136,0x80008009,0x8000000a,0x8000808b,0x800000000000008b,0x8000000000008089,0x8000000000008003,0x8000000000008002,0x8000000000000080,32778,0x800000008000000a,0x8000000080008081,0x8000000000008080,0x80000001,0x8000000080008008};
        static ulong Rotate(ulong value, int bits) { return bits == 0 ? value : (value << bits) | (value >> (64 - bits)); }
        static void Permute(ulong[] a) {
            for (int round = 0; round < 24; round++) {
                var c = new ulong[5]; for (int x = 0; x < 5; x++) c[x] = a[x] ^ a[x+5] ^ a[x+10] ^ a[x+15] ^ a[x+20];
                var d = new ulong[5]; for (int x = 0; x < 5; x++) d[x] = c[(x+4)%5] ^ Rotate(c[(x+1)%5], 1);
                var b = new ulong[25];
                // Each lane is mixed with d for its column, rotated by its table entry, then moved
                // to a new position in b; the next step combines each lane with the two lanes to
                // its right in the same row.
                for (int y = 0; y < 5; y++) for (int x = 0; x < 5; x++) { int i = x + 5*y; b[y + 5*((2*x + 3*y)%5)] = Rotate(a[i] ^ d[x], Rotation[i]); }
                for (int y = 0; y < 5; y++) for (int x = 0; x < 5; x++) a[x + 5*y] = b[x + 5*y] ^ (~b[(x+1)%5 + 5*y] & b[(x+2)%5 + 5*y]);
                a[0] ^= Constants[round];
            }
        }
        public static string Hex(byte[] input) {
            var a = new ulong[25]; int offset = 0, i;
            // Bytes are xored into lanes little-endian, eight per lane, so only the first nine
            // lanes receive input.
            while (input.Length - offset >= 72) { for (i = 0; i < 72; i++) a[i / 8] ^= ((ulong)input[offset + i]) << ((i % 8) * 8); Permute(a); offset += 72; }
            // For a 100-byte input, one block is absorbed and 28 bytes remain, so block[28] gets
            // 0x06 and block[71] gets 0x80. With 71 bytes left, both marks land in block[71] as
            // 0x86. Empty input still absorbs one padded block.
            var block = new byte[72]; Array.Copy(input, offset, block, 0, input.Length - offset); block[input.Length - offset] = 0x06; block[71] |= 0x80;
            for (i = 0; i < 72; i++) a[i / 8] ^= ((ulong)block[i]) << ((i % 8) * 8); Permute(a);
            // The first eight lanes give 64 bytes, written low byte first as 128 lowercase hex
            // digits.
            var out_ = new System.Text.StringBuilder(128); for (i = 0; i < 64; i++) out_.Append(((byte)(a[i / 8] >> ((i % 8) * 8))).ToString("x2", CultureInfo.InvariantCulture));
            return out_.ToString();
        }
    }
}

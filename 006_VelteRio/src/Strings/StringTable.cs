/*
 * Holds 59 strings, stored as UTF-8 bytes in one byte array, and returns each through its own
 * numbered getter. The static constructor transforms the whole array in place once, before any
 * getter can run. On each call, a getter checks its slot in StringCache; if the slot is empty, it
 * calls Decode with a fixed start offset and byte length. Decode turns that slice into a string
 * and stores it, so later calls to the same getter return the stored instance. The slices sit end
 * to end: each getter's offset is the previous offset plus the previous length.
 */
using System.Runtime.InteropServices;

#pragma warning disable
namespace VelteRio.Strings
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class StringTable
    {
        /// <summary>
        /// Once the static constructor finishes, this array holds the transformed bytes rather than
        /// the literal values written below, and Decode reads slices of it by offset and byte
        /// length.
        /// </summary>
        internal static byte[] EncodedData;
        /// <summary>
        /// There is one slot per getter, indexed 0 to 58, and a null slot means that string has not
        /// been built yet. The array size must be at least the highest getter index plus one, or
        /// that getter throws IndexOutOfRangeException.
        /// </summary>
        internal static string[] StringCache;

        /// <summary>
        /// The runtime runs this once, before the first access to any static member, so no getter
        /// can see the array in its untransformed state.
        /// </summary>
        static StringTable()
        {
            // All 59 slots start as null, which sends the first call of every getter into Decode.
            StringCache = new string[59];
            EncodedData = new byte[]
            {
                209,208,136,224,202,143,145,141,217,147,221,141,134,244,208,196,206,206,203,153,131,159,199,140,207,159,144,242,217,217,210,220,238,238,230,234,235,175,177,173,249,177,253,173,166,196,236,
                228,244,245,253,245,190,162,188,230,161,238,188,177,197,227,245,231,158,203,213,201,149,219,145,193,194,166,142,133,198,218,196,158,207,134,212,217,189,144,152,152,145,211,205,209,141,
                193,137,217,234,156,161,173,186,167,236,240,226,184,247,188,234,231,140,160,179,188,176,173,254,226,252,166,234,174,252,241,147,175,160,176,68,95,91,9,19,15,87,20,95,15,0,103,79,75,65,86,
                26,6,24,66,15,15,65,17,18,99,66,94,84,91,81,88,121,43,53,41,117,62,61,112,34,126,125,122,125,39,75,99,124,104,125,109,62,34,60,102,34,110,60,49,90,114,122,114,30,3,72,84,78,20,93,16,66,30,
                29,26,29,71,34,10,8,22,25,13,94,66,92,6,66,14,92,81,48,30,24,16,106,118,104,50,127,50,96,109,0,58,52,36,53,103,121,101,33,105,37,117,126,12,52,60,96,102,102,113,107,119,47,102,215,135,136,
                231,193,219,201,141,159,131,219,149,219,135,217,216,255,195,200,214,204,203,217,217,244,218,220,212,150,204,148,243,229,249,229,232,250,175,177,173,174,163,208,224,242,239,164,184,186,183,
                184,219,231,235,249,238,178,174,176,189,182,196,252,244,216,222,222,201,211,207,192,205,172,140,148,132,198,218,196,160,130,139,151,139,138,176,137,137,145,156,157,148,164,146,151,154,184,
                175,161,167,169,134,168,237,255,227,236,225,149,179,165,177,175,168,248,228,254,243,252,155,187,191,181,162,246,234,244,249,10,123,90,70,76,67,73,64,81,3,29,1,8,74,84,17,20,86,87,79,16,94,74,
                84,28,94,64,86,105,88,70,92,109,98,102,104,98,33,97,125,54,45,116,114,40,99,101,115,52,115,42,47,42,49,116,47,36,38,62,115,127,121,87,93,90,91,55,16,23,22,21,32,47,7,4,62,46,47,9,8,9,8,55,
                11,23,24,21,19,19,31,80,4,24,5,17,20,46,42,42,37,43,111,35,35,98,55,40,36,102,52,43,48,40,56,61,117,126,37,57,47,61,126,54,56,58,59,49,49,235,199,218,204,207,203,213,141,239,243,148,142,
                235,232,242,159,154,200,217,207,219,219,156,220,193,147,194,212,213,216,194,208,248,238,236,196,222,187,205,219,203,198,248,241,233,245,240,165,233,250,238,252,250,191,253,238,178,169,176,
                189,182,217,164,181,136,146,156,140,157,195,204,190,170,162,205,211,211,209,196,203,218,152,151,137,135,223,146,146,134,211,128,158,133,132,157,151,166,174,242,233,238,224,236,237,161,162,
                174,175,169,179,228,167,191,251,170,188,243,168,174,188,162,163,181,181,246,255,167,180,92,78,76,9,71,65,12,68,86,80,0,78,84,78,67,76,84,90,84,25,88,80,78,80,18,92,94,93,79,30,26,21,122,98,
                107,125,123,125,105,126,34,113,101,44,113,117,101,117,106,126,124,57,105,118,104,117,125,102,100,49,100,114,57,112,4,8,7,13,7,1,11,86,66,67,12,4,7,3,13,11,29,91,8,16,29,11,9,15,23,91,3,88,
                86,21,17,19,37,57,45,105,58,39,41,109,36,42,50,50,50,103,47,32,35,123,62,43,63,50,57,125,62,54,54,37,118,56,33,33,138,131,198,198,218,143,200,200,193,204,196,192,196,203,193,140,154,216,
                215,201,199,159,210,210,198,147,221,208,210,210,142,149,222,227,237,169,253,224,249,255,225,230,160,228,232,227,225,225,186,254,249,235,242,230,188,234,250,250,252,244,182,244,251,229,
                147,130,134,142,206,199,142,148,150,134,192,193,137,129,196,204,212,137,157,154,145,141,152,148,156,148,175,152,146,219,135,129,171,191,189,186,226,172,163,163,164,170,164,164,168,164,
                161,233,185,179,185,183,176,186,176,241,161,167,177,163,162,251,177,187,78,7,75,70,74,74,79,1,80,70,83,78,74,82,80,76,85,85,20,74,81,74,78,94,87,108,95,87,80,68,81,65,38,120,103,124,124,
                108,105,82,103,123,116,100,104,115,119,41,124,116,106,116,127,107,48,123,123,127,117,61,116,110,96,112,25,71,27,1,15,93,89,91,78,13,15,21,3,106,110,73,3,2,1,0,83,50,49,80,22,23,80,57,62,
                77,25,24,112,56,59,105,67,69,33,44,44,42,38,36,53,51,106,38,41,45,53,56,48,54,58,56,33,39,126,59,37,56,58
            };
            // The loop must run exactly once over the whole array, because running it a second
            // time would XOR every byte with the same key again and restore the literal values.
            for (int i = 0; i < EncodedData.Length; i++)
            {
                // Each byte is XORed with its own index and with 0xAA, so the key changes along
                // the array; at index 3 the key is 3 ^ 0xAA = 0xA9. Because the cast back to byte
                // discards everything above the low eight bits, only the low byte of i matters.
                // For example, index 259 (0x103) gives the same key as index 3.
                EncodedData[i] = (byte)(EncodedData[i] ^ i ^ 0xAA);
            }
        }

        /// <summary>
        /// idx selects the cache slot, while i is the start offset and le the length, both counted
        /// in bytes of EncodedData, not in characters. A character that takes several UTF-8 bytes
        /// therefore uses several of le's units.
        /// </summary>
        private static string Decode(int idx, int i, int le)
        {
            // This throws ArgumentOutOfRangeException if i plus le runs past the end of
            // EncodedData, so every offset and length pair in the getters must stay inside the
            // array.
            string s = System.Text.Encoding.UTF8.GetString(EncodedData, i, le);
            // Storing the result makes the getter's null check succeed on later calls. If two
            // threads miss at the same time, each decodes the same bytes and writes an equal
            // string, and the last write remains.
            StringCache[idx] = s;
            return s;
        }

        /// <summary>
        /// Each getter applies ?? to its own slot, so its slice is decoded only while that slot is
        /// still null. This slice starts at offset 0 and takes 171 bytes, ending exactly where
        /// GetString1 begins at 171.
        /// </summary>
        public static string GetString0() => StringCache[0] ?? Decode(0, 0, 171);
        public static string GetString1() => StringCache[1] ?? Decode(1, 171, 32);
        public static string GetString2() => StringCache[2] ?? Decode(2, 203, 69);
        public static string GetString3() => StringCache[3] ?? Decode(3, 272, 12);
        public static string GetString4() => StringCache[4] ?? Decode(4, 284, 3);
        public static string GetString5() => StringCache[5] ?? Decode(5, 287, 9);
        public static string GetString6() => StringCache[6] ?? Decode(6, 296, 9);
        public static string GetString7() => StringCache[7] ?? Decode(7, 305, 10);
        public static string GetString8() => StringCache[8] ?? Decode(8, 315, 11);
        public static string GetString9() => StringCache[9] ?? Decode(9, 326, 9);
        public static string GetString10() => StringCache[10] ?? Decode(10, 335, 13);
        public static string GetString11() => StringCache[11] ?? Decode(11, 348, 14);
        public static string GetString12() => StringCache[12] ?? Decode(12, 362, 11);
        public static string GetString13() => StringCache[13] ?? Decode(13, 373, 10);
        public static string GetString14() => StringCache[14] ?? Decode(14, 383, 13);
        public static string GetString15() => StringCache[15] ?? Decode(15, 396, 4);
        public static string GetString16() => StringCache[16] ?? Decode(16, 400, 4);
        public static string GetString17() => StringCache[17] ?? Decode(17, 404, 4);
        public static string GetString18() => StringCache[18] ?? Decode(18, 408, 4);
        public static string GetString19() => StringCache[19] ?? Decode(19, 412, 13);
        public static string GetString20() => StringCache[20] ?? Decode(20, 425, 3);
        public static string GetString21() => StringCache[21] ?? Decode(21, 428, 4);
        public static string GetString22() => StringCache[22] ?? Decode(22, 432, 5);
        public static string GetString23() => StringCache[23] ?? Decode(23, 437, 5);
        public static string GetString24() => StringCache[24] ?? Decode(24, 442, 4);
        public static string GetString25() => StringCache[25] ?? Decode(25, 446, 2);
        public static string GetString26() => StringCache[26] ?? Decode(26, 448, 2);
        public static string GetString27() => StringCache[27] ?? Decode(27, 450, 1);
        public static string GetString28() => StringCache[28] ?? Decode(28, 451, 15);
        public static string GetString29() => StringCache[29] ?? Decode(29, 466, 8);
        public static string GetString30() => StringCache[30] ?? Decode(30, 474, 38);
        public static string GetString31() => StringCache[31] ?? Decode(31, 512, 35);
        public static string GetString32() => StringCache[32] ?? Decode(32, 547, 3);
        public static string GetString33() => StringCache[33] ?? Decode(33, 550, 3);
        public static string GetString34() => StringCache[34] ?? Decode(34, 553, 6);
        public static string GetString35() => StringCache[35] ?? Decode(35, 559, 10);
        public static string GetString36() => StringCache[36] ?? Decode(36, 569, 2);
        public static string GetString37() => StringCache[37] ?? Decode(37, 571, 2);
        public static string GetString38() => StringCache[38] ?? Decode(38, 573, 2);
        public static string GetString39() => StringCache[39] ?? Decode(39, 575, 16);
        public static string GetString40() => StringCache[40] ?? Decode(40, 591, 1);
        public static string GetString41() => StringCache[41] ?? Decode(41, 592, 20);
        public static string GetString42() => StringCache[42] ?? Decode(42, 612, 3);
        public static string GetString43() => StringCache[43] ?? Decode(43, 615, 56);
        public static string GetString44() => StringCache[44] ?? Decode(44, 671, 40);
        public static string GetString45() => StringCache[45] ?? Decode(45, 711, 2);
        public static string GetString46() => StringCache[46] ?? Decode(46, 713, 71);
        public static string GetString47() => StringCache[47] ?? Decode(47, 784, 16);
        public static string GetString48() => StringCache[48] ?? Decode(48, 800, 43);
        public static string GetString49() => StringCache[49] ?? Decode(49, 843, 4);
        public static string GetString50() => StringCache[50] ?? Decode(50, 847, 2);
        /// <summary>
        /// This slice takes 126 bytes starting at 849 and ends at 975, which is where GetString52
        /// begins.
        /// </summary>
        public static string GetString51() => StringCache[51] ?? Decode(51, 849, 126);
        public static string GetString52() => StringCache[52] ?? Decode(52, 975, 1);
        public static string GetString53() => StringCache[53] ?? Decode(53, 976, 19);
        /// <summary>
        /// A zero length makes Decode return an empty string. Because that string is not null, the
        /// cache keeps it and later calls return it without decoding again. This getter and the
        /// next both start at 995, since this one consumes no bytes.
        /// </summary>
        public static string GetString54() => StringCache[54] ?? Decode(54, 995, 0);
        public static string GetString55() => StringCache[55] ?? Decode(55, 995, 1);
        public static string GetString56() => StringCache[56] ?? Decode(56, 996, 2);
        public static string GetString57() => StringCache[57] ?? Decode(57, 998, 12);
        /// <summary>
        /// The last slice begins at 1010 and takes 13 bytes, so EncodedData needs at least 1023
        /// bytes for this getter to succeed.
        /// </summary>
        public static string GetString58() => StringCache[58] ?? Decode(58, 1010, 13);
    }
}

#pragma warning restore

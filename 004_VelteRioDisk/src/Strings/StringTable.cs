namespace Strings {
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    internal class StringTable {
        /// <summary>
        /// The bytes are stored transformed. The static constructor reverses the transform on first
        /// use of the class, before any accessor can read them.
        /// </summary>
        internal static byte[] EncodedData;
        /// <summary>
        /// The slot count must equal the number of GetString accessors, 0 through 117. Adding an
        /// accessor without growing the array makes the ?? lookup throw IndexOutOfRangeException. A
        /// null slot means not yet decoded.
        /// </summary>
        internal static string[] CachedStrings = new string[118];

        static StringTable() {
            // The array is rewritten in place during decoding. A static constructor runs only once
            // per type, so the bytes are never transformed twice. Code that reads EncodedData
            // directly sees only the transformed form.
            EncodedData = new byte[]
            {
                    233, 195, 199, 198, 221, 202, 140, 204, 204, 131, 207, 212, 210, 215, 209, 209,
                    154, 221, 215, 213, 218, 218, 206, 147, 230, 219, 213, 145, 217, 194, 192, 197,
                    255, 255, 168, 239, 225, 227, 232, 232, 240, 163, 240, 224, 242, 239, 164, 236,
                    233, 187, 246, 246, 234, 191, 234, 252, 254, 250, 244, 191, 194, 255, 241, 181,
                    133, 158, 156, 153, 155, 155, 204, 139, 141, 143, 132, 132, 148, 199, 141, 150,
                    218, 148, 150, 217, 186, 150, 143, 150, 210, 223, 208, 133, 158, 146, 212, 145,
                    163, 184, 163, 233, 172, 170, 165, 163, 165, 227, 178, 164, 165, 168, 178, 160,
                    168, 190, 188, 247, 254, 156, 180, 178, 189, 160, 181, 241, 183, 247, 178, 186,
                    70, 79, 77, 91, 14, 64, 66, 13, 67, 3, 68, 72, 64, 65, 65, 87,
                    95, 85, 76, 25, 90, 86, 79, 86, 28, 119, 89, 66, 93, 126, 90, 83,
                    101, 43, 115, 41, 64, 122, 97, 111, 103, 113, 32, 60, 38, 43, 36, 85,
                    123, 111, 112, 57, 35, 63, 48, 61, 95, 124, 116, 116, 122, 55, 41, 53,
                    70, 75, 59, 12, 28, 6, 13, 1, 66, 94, 64, 77, 70, 33, 13, 23,
                    23, 12, 25, 11, 27, 95, 65, 93, 94, 83, 50, 4, 5, 87, 73, 85,
                    102, 107, 11, 40, 62, 46, 47, 36, 54, 58, 2, 56, 50, 34, 55, 101,
                    103, 123, 116, 121, 13, 58, 63, 41, 61, 33, 3, 56, 44, 50, 116, 104,
                    138, 135, 136, 249, 198, 214, 223, 196, 193, 194, 204, 242, 195, 196, 208, 202,
                    200, 232, 209, 195, 219, 159, 129, 157, 158, 147, 226, 212, 219, 216, 194, 212,
                    232, 231, 237, 169, 179, 175, 160, 173, 198, 241, 233, 247, 227, 203, 225, 241,
                    238, 254, 234, 234, 190, 162, 188, 177, 178, 219, 255, 253, 242, 228, 195, 252,
                    132, 143, 135, 158, 157, 207, 209, 205, 206, 195, 178, 132, 135, 131, 183, 145,
                    155, 143, 141, 138, 222, 194, 220, 209, 210, 176, 145, 129, 151, 148, 157, 129,
                    179, 159, 173, 177, 186, 239, 241, 237, 144, 166, 161, 165, 167, 165, 168, 160,
                    250, 243, 170, 188, 191, 187, 241, 178, 188, 191, 169, 248, 132, 178, 181, 177,
                    10, 78, 90, 91, 65, 93, 12, 66, 76, 3, 83, 68, 69, 83, 75, 87,
                    26, 11, 2, 25, 22, 82, 83, 89, 87, 95, 16, 95, 89, 67, 20, 71,
                    111, 123, 103, 123, 122, 106, 104, 36, 56, 95, 92, 93, 90, 41, 88, 85,
                    114, 98, 107, 112, 125, 126, 112, 89, 96, 122, 102, 116, 62, 118, 119, 118,
                    15, 24, 27, 73, 10, 10, 2, 4, 7, 7, 73, 52, 8, 12, 10, 10,
                    13, 21, 57, 29, 19, 22, 18, 20, 1, 7, 2, 16, 2, 24, 6, 85,
                    56, 34, 47, 33, 58, 60, 108, 44, 48, 38, 96, 47, 35, 34, 32, 32,
                    62, 123, 44, 54, 126, 45, 57, 60, 54, 115, 32, 57, 47, 36, 61, 54,
                    203, 199, 136, 205, 199, 220, 199, 222, 254, 255, 142, 253, 228, 236, 230, 232,
                    248, 252, 250, 237, 252, 239, 254, 141, 156, 144, 147, 145, 150, 245, 253, 216,
                    235, 236, 237, 193, 239, 252, 228, 232, 241, 206, 228, 180, 166, 186, 164, 169,
                    186, 200, 240, 248, 175, 191, 161, 189, 190, 179, 195, 249, 247, 165, 161, 163,
                    202, 214, 200, 160, 131, 142, 139, 132, 140, 132, 178, 132, 149, 146, 136, 145,
                    179, 150, 153, 158, 155, 185, 149, 145, 151, 128, 208, 204, 214, 219, 212, 183,
                    179, 191, 173, 186, 135, 162, 173, 170, 167, 167, 224, 252, 230, 235, 228, 144,
                    180, 169, 189, 184, 186, 190, 190, 177, 183, 145, 169, 165, 179, 164, 244, 232,
                    10, 7, 8, 107, 79, 75, 126, 76, 76, 68, 69, 82, 6, 26, 4, 9,
                    26, 122, 91, 72, 75, 86, 79, 84, 70, 90, 95, 95, 126, 86, 71, 93,
                    111, 120, 40, 52, 46, 35, 44, 91, 103, 113, 105, 103, 111, 98, 96, 76,
                    119, 122, 127, 124, 86, 126, 111, 117, 119, 96, 48, 44, 54, 59, 52, 71,
                    15, 24, 29, 4, 11, 11, 76, 80, 66, 79, 64, 34, 9, 10, 20, 9,
                    31, 15, 29, 29, 94, 66, 92, 81, 82, 49, 17, 21, 37, 18, 23, 1,
                    37, 57, 5, 40, 62, 31, 45, 57, 42, 99, 125, 97, 106, 103, 18, 32,
                    40, 50, 62, 48, 59, 59, 124, 96, 114, 26, 61, 48, 49, 62, 58, 50,
                    250, 217, 199, 206, 220, 202, 223, 222, 230, 204, 206, 196, 134, 154, 132, 137,
                    154, 239, 215, 205, 223, 211, 156, 128, 146, 159, 144, 228, 216, 197, 209, 212,
                    238, 234, 234, 229, 235, 175, 177, 173, 174, 163, 194, 248, 242, 226, 247, 213,
                    255, 233, 203, 252, 253, 240, 242, 249, 178, 174, 176, 189, 182, 199, 252, 244,
                    153, 142, 200, 212, 206, 128, 165, 128, 131, 132, 137, 143, 129, 199, 150, 132,
                    148, 156, 157, 217, 146, 150, 153, 142, 210, 156, 133, 133, 133, 158, 144, 144,
                    234, 191, 160, 172, 238, 188, 163, 184, 176, 160, 165, 239, 232, 174, 169, 164,
                    189, 178, 182, 190, 240, 181, 175, 178, 188, 253, 178, 176, 178, 164, 177, 182,
                    94, 68, 90, 90, 0, 76, 95, 91, 118, 75, 69, 1, 73, 82, 80, 85,
                    79, 79, 24, 95, 81, 83, 88, 88, 64, 19, 88, 94, 90, 83, 71, 21,
                    107, 101, 40, 124, 96, 105, 101, 99, 107, 112, 104, 100, 98, 39, 109, 104,
                    123, 124, 125, 57, 113, 121, 60, 124, 50, 119, 121, 119, 112, 114, 102, 112,
                    4, 31, 72, 26, 1, 26, 30, 14, 7, 67, 15, 19, 70, 21, 5, 11,
                    29, 30, 86, 89, 61, 23, 19, 18, 1, 22, 80, 16, 24, 24, 0, 29,
                    47, 57, 104, 47, 33, 35, 40, 40, 48, 99, 47, 51, 102, 41, 37, 40,
                    63, 117, 12, 49, 59, 127, 53, 48, 51, 52, 53, 113, 33, 56, 33, 57,
                    206, 139, 199, 223, 203, 221, 219, 223, 203, 215, 197, 129, 210, 207, 193, 133,
                    201, 212, 205, 203, 221, 218, 156, 212, 223, 210, 215, 212, 150, 209, 221, 217,
                    239, 165, 218, 236, 163, 231, 237, 254, 234, 234, 238, 230, 166, 243, 236, 224,
                    186, 235, 249, 235, 234, 191, 253, 241, 224, 246, 241, 245, 239, 183, 253, 248,
                    139, 140, 141, 141, 186, 135, 137, 205, 145, 140, 149, 147, 133, 130, 196, 128,
                    148, 159, 157, 157, 222, 154, 157, 143, 158, 138, 208, 144, 130, 215, 150, 140,
                    190, 174, 232, 231, 135, 162, 173, 170, 171, 173, 167, 151, 163, 181, 173, 163,
                    163, 178, 182, 190, 254, 182, 177, 188, 181, 182, 254, 181, 178, 231, 228, 229,
                    126, 67, 77, 9, 94, 78, 94, 89, 75, 66, 76, 1, 79, 74, 69, 66,
                    95, 27, 81, 74, 30, 76, 84, 82, 64, 71, 85, 67, 22, 67, 92, 84,
                    100, 43, 97, 125, 125, 47, 127, 108, 116, 102, 100, 33, 118, 117, 107, 98,
                    104, 126, 107, 106, 37, 63, 117, 105, 50, 112, 113, 127, 120, 120, 96, 53,
                    8, 14, 72, 27, 11, 28, 25, 0, 7, 7, 78, 40, 11, 6, 3, 0,
                    90, 11, 25, 11, 10, 95, 92, 20, 1, 83, 29, 24, 5, 4, 29, 27,
                    45, 112, 104, 32, 58, 111, 47, 44, 44, 45, 47, 53, 102, 37, 33, 101,
                    40, 62, 43, 44, 51, 58, 56, 115, 114, 58, 35, 113, 37, 63, 59, 39,
                    222, 206, 218, 137, 218, 199, 205, 195, 130, 202, 212, 210, 134, 212, 197, 211,
                    223, 223, 152, 201, 204, 208, 219, 207, 215, 192, 195, 138, 150, 222, 192, 149,
                    233, 234, 230, 231, 225, 251, 172, 239, 231, 163, 242, 228, 245, 242, 233, 224,
                    254, 181, 204, 241, 251, 191, 245, 240, 243, 244, 245, 177, 255, 228, 180, 230,
                    130, 132, 154, 157, 139, 157, 204, 153, 138, 130, 142, 193, 131, 159, 148, 128,
                    153, 143, 157, 157, 208, 209, 136, 144, 130, 187, 145, 130, 158, 158, 154, 146,
                    234, 184, 167, 188, 188, 172, 169, 171, 171, 177, 179, 181, 153, 180, 161, 166,
                    174, 180, 170, 245, 178, 190, 175, 169, 141, 160, 181, 178, 162, 184, 166, 249,
                    89, 78, 75, 93, 65, 93, 115, 78, 77, 86, 78, 85, 10, 69, 93, 81,
                    95, 100, 87, 95, 88, 76, 89, 73, 30, 81, 73, 69, 83, 104, 88, 80,
                    100, 108, 124, 97, 34, 92, 79, 94, 75, 66, 84, 64, 86, 78, 69, 81,
                    91, 42, 43, 32, 42, 76, 79, 92, 84, 122, 114, 99, 115, 66, 71, 87,
                    56, 42, 33, 45, 7, 60, 47, 62, 43, 48, 33, 50, 53, 38, 48, 36,
                    41, 63, 53, 52, 61, 41, 21, 15, 6, 6, 17, 29, 48, 30, 24, 16,
                    103, 41, 41, 42, 37, 42, 40, 109, 52, 42, 50, 53, 51, 38, 40, 22,
                    46, 52, 42, 56, 57, 58, 124, 14, 34, 50, 51, 52, 37, 25, 2, 24,
                    207, 139, 128, 130, 142, 223, 205, 223, 214, 208, 137, 229, 207, 212, 207, 133,
                    211, 214, 217, 222, 219, 159, 210, 210, 198, 147, 214, 222, 195, 217, 208, 155,
                    249, 255, 233, 251, 250, 216, 229, 227, 230, 236, 247, 161, 234, 238, 225, 246,
                    186, 244, 237, 237, 237, 246, 248, 248, 178, 231, 248, 244, 182, 228, 251, 224,
                    152, 136, 141, 199, 206, 175, 220, 149, 186, 163, 183, 136, 136, 131, 139, 146,
                    137, 219, 156, 144, 154, 223, 146, 146, 134, 211, 130, 148, 134, 152, 134, 129,
                    234, 191, 160, 172, 238, 188, 165, 183, 167, 227, 175, 167, 230, 163, 173, 182,
                    177, 251, 156, 176, 173, 180, 252, 253, 48, 83, 68, 241, 133, 191, 187, 167,
                    94, 11, 90, 76, 79, 75, 12, 66, 76, 3, 0, 64, 82, 7, 70, 92,
                    78, 94, 24, 112, 90, 90, 82, 73, 91, 71, 73, 103, 83, 89, 80, 90,
                    120, 43, 53, 41, 34, 47, 92, 127, 109, 103, 117, 98, 114, 39, 57, 37,
                    54, 59, 74, 124, 104, 118, 111, 116, 125, 125, 48, 44, 54, 59, 52, 87,
                    31, 24, 60, 16, 30, 10, 76, 80, 66
            };
            // Each byte is XORed with the low eight bits of its own position and then with 0xAA,
            // so the key repeats every 256 bytes: position 3 and position 259 both use 3. Both
            // XORs touch one byte, so their order does not matter, but the position has to be the
            // byte's absolute index in the array. Inserting, removing or reordering bytes shifts
            // every later key and corrupts every string after that point.
            for (int i = 0; i < EncodedData.Length; i++)
            {
                EncodedData[i] ^= (byte)i;
                EncodedData[i] ^= (byte)0xAA;
            }
        }

        /// <summary>
        /// Every slice is read as UTF-8 from the transformed array, so offset and length count
        /// bytes, not characters. A length that splits a multi-byte sequence yields replacement
        /// characters instead of an exception. A slice that runs past the end of the array throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static string DecodeString(int index, int offset, int length)
        {
            // Offset and length are never checked against the slot, so a wrong pair quietly
            // returns another slot's bytes.
            var str = System.Text.Encoding.UTF8.GetString(EncodedData, offset, length);
            // The cache check and this write are not locked. If two threads ask for the same
            // uncached string, both decode the same bytes and both store equal strings, so the
            // race only costs duplicate work. Each index is written only by its own accessor.
            CachedStrings[index] = str;
            // The freshly decoded value is returned rather than read back from the cache, so the
            // caller gets its own result even if another thread writes the same slot.
            return str;
        }

        /// <summary>
        /// Each accessor hard-codes its slot, byte offset and byte length. The slices are
        /// contiguous: each offset is the previous offset plus the previous length, for example 0 +
        /// 24 = 24 and 24 + 36 = 60. Changing one string's byte length means shifting the offset of
        /// every accessor after it.
        /// </summary>
        public static string GetString0() { return CachedStrings[0] ?? DecodeString(0, 0, 24); }
        public static string GetString1() { return CachedStrings[1] ?? DecodeString(1, 24, 36); }
        public static string GetString2() { return CachedStrings[2] ?? DecodeString(2, 60, 29); }
        public static string GetString3() { return CachedStrings[3] ?? DecodeString(3, 89, 64); }
        public static string GetString4() { return CachedStrings[4] ?? DecodeString(4, 153, 8); }
        public static string GetString5() { return CachedStrings[5] ?? DecodeString(5, 161, 3); }
        public static string GetString6() { return CachedStrings[6] ?? DecodeString(6, 164, 9); }
        public static string GetString7() { return CachedStrings[7] ?? DecodeString(7, 173, 9); }
        public static string GetString8() { return CachedStrings[8] ?? DecodeString(8, 182, 10); }
        public static string GetString9() { return CachedStrings[9] ?? DecodeString(9, 192, 11); }
        public static string GetString10() { return CachedStrings[10] ?? DecodeString(10, 203, 13); }
        public static string GetString11() { return CachedStrings[11] ?? DecodeString(11, 216, 8); }
        public static string GetString12() { return CachedStrings[12] ?? DecodeString(12, 224, 18); }
        public static string GetString13() { return CachedStrings[13] ?? DecodeString(13, 242, 15); }
        /// <summary>
        /// This is the first slice past byte 255. Its bytes were transformed with positions that
        /// wrap, so byte 257 used 257 &amp; 0xFF = 1.
        /// </summary>
        public static string GetString14() { return CachedStrings[14] ?? DecodeString(14, 257, 23); }
        public static string GetString15() { return CachedStrings[15] ?? DecodeString(15, 280, 14); }
        public static string GetString16() { return CachedStrings[16] ?? DecodeString(16, 294, 17); }
        public static string GetString17() { return CachedStrings[17] ?? DecodeString(17, 311, 17); }
        public static string GetString18() { return CachedStrings[18] ?? DecodeString(18, 328, 15); }
        public static string GetString19() { return CachedStrings[19] ?? DecodeString(19, 343, 17); }
        public static string GetString20() { return CachedStrings[20] ?? DecodeString(20, 360, 20); }
        public static string GetString21() { return CachedStrings[21] ?? DecodeString(21, 380, 24); }
        public static string GetString22() { return CachedStrings[22] ?? DecodeString(22, 404, 20); }
        /// <summary>
        /// A one-byte slice, 424 + 1 = 425, can hold only a single-byte UTF-8 character; anything
        /// else decodes as a replacement character.
        /// </summary>
        public static string GetString23() { return CachedStrings[23] ?? DecodeString(23, 424, 1); }
        public static string GetString24() { return CachedStrings[24] ?? DecodeString(24, 425, 2); }
        public static string GetString25() { return CachedStrings[25] ?? DecodeString(25, 427, 17); }
        public static string GetString26() { return CachedStrings[26] ?? DecodeString(26, 444, 15); }
        /// <summary>
        /// DiskQuery.BusTypeName also returns this slot for any bus code outside 1 to 17.
        /// </summary>
        public static string GetString27() { return CachedStrings[27] ?? DecodeString(27, 459, 7); }
        public static string GetString28() { return CachedStrings[28] ?? DecodeString(28, 466, 54); }
        public static string GetString29() { return CachedStrings[29] ?? DecodeString(29, 520, 4); }
        public static string GetString30() { return CachedStrings[30] ?? DecodeString(30, 524, 1); }
        public static string GetString31() { return CachedStrings[31] ?? DecodeString(31, 525, 2); }
        public static string GetString32() { return CachedStrings[32] ?? DecodeString(32, 527, 2); }
        public static string GetString33() { return CachedStrings[33] ?? DecodeString(33, 529, 2); }
        public static string GetString34() { return CachedStrings[34] ?? DecodeString(34, 531, 2); }
        public static string GetString35() { return CachedStrings[35] ?? DecodeString(35, 533, 2); }
        public static string GetString36() { return CachedStrings[36] ?? DecodeString(36, 535, 4); }
        public static string GetString37() { return CachedStrings[37] ?? DecodeString(37, 539, 1); }
        public static string GetString38() { return CachedStrings[38] ?? DecodeString(38, 540, 2); }
        public static string GetString39() { return CachedStrings[39] ?? DecodeString(39, 542, 11); }
        public static string GetString40() { return CachedStrings[40] ?? DecodeString(40, 553, 6); }
        public static string GetString41() { return CachedStrings[41] ?? DecodeString(41, 559, 9); }
        public static string GetString42() { return CachedStrings[42] ?? DecodeString(42, 568, 11); }
        public static string GetString43() { return CachedStrings[43] ?? DecodeString(43, 579, 13); }
        public static string GetString44() { return CachedStrings[44] ?? DecodeString(44, 592, 13); }
        public static string GetString45() { return CachedStrings[45] ?? DecodeString(45, 605, 16); }
        public static string GetString46() { return CachedStrings[46] ?? DecodeString(46, 621, 20); }
        public static string GetString47() { return CachedStrings[47] ?? DecodeString(47, 641, 14); }
        public static string GetString48() { return CachedStrings[48] ?? DecodeString(48, 655, 22); }
        public static string GetString49() { return CachedStrings[49] ?? DecodeString(49, 677, 24); }
        public static string GetString50() { return CachedStrings[50] ?? DecodeString(50, 701, 12); }
        public static string GetString51() { return CachedStrings[51] ?? DecodeString(51, 713, 14); }
        public static string GetString52() { return CachedStrings[52] ?? DecodeString(52, 727, 21); }
        public static string GetString53() { return CachedStrings[53] ?? DecodeString(53, 748, 13); }
        public static string GetString54() { return CachedStrings[54] ?? DecodeString(54, 761, 15); }
        public static string GetString55() { return CachedStrings[55] ?? DecodeString(55, 776, 7); }
        public static string GetString56() { return CachedStrings[56] ?? DecodeString(56, 783, 10); }
        public static string GetString57() { return CachedStrings[57] ?? DecodeString(57, 793, 15); }
        public static string GetString58() { return CachedStrings[58] ?? DecodeString(58, 808, 19); }
        public static string GetString59() { return CachedStrings[59] ?? DecodeString(59, 827, 10); }
        public static string GetString60() { return CachedStrings[60] ?? DecodeString(60, 837, 1); }
        public static string GetString61() { return CachedStrings[61] ?? DecodeString(61, 838, 38); }
        public static string GetString62() { return CachedStrings[62] ?? DecodeString(62, 876, 13); }
        public static string GetString63() { return CachedStrings[63] ?? DecodeString(63, 889, 15); }
        /// <summary>
        /// At 106 bytes this is the longest slice, and 904 + 106 = 1010 is where slot 65 starts.
        /// </summary>
        public static string GetString64() { return CachedStrings[64] ?? DecodeString(64, 904, 106); }
        public static string GetString65() { return CachedStrings[65] ?? DecodeString(65, 1010, 48); }
        public static string GetString66() { return CachedStrings[66] ?? DecodeString(66, 1058, 34); }
        public static string GetString67() { return CachedStrings[67] ?? DecodeString(67, 1092, 31); }
        public static string GetString68() { return CachedStrings[68] ?? DecodeString(68, 1123, 1); }
        public static string GetString69() { return CachedStrings[69] ?? DecodeString(69, 1124, 7); }
        public static string GetString70() { return CachedStrings[70] ?? DecodeString(70, 1131, 15); }
        public static string GetString71() { return CachedStrings[71] ?? DecodeString(71, 1146, 3); }
        public static string GetString72() { return CachedStrings[72] ?? DecodeString(72, 1149, 3); }
        /// <summary>
        /// 1152 + 75 = 1227 is the offset of slot 74, so changing this length moves every slot from
        /// 74 on.
        /// </summary>
        public static string GetString73() { return CachedStrings[73] ?? DecodeString(73, 1152, 75); }
        public static string GetString74() { return CachedStrings[74] ?? DecodeString(74, 1227, 11); }
        public static string GetString75() { return CachedStrings[75] ?? DecodeString(75, 1238, 34); }
        public static string GetString76() { return CachedStrings[76] ?? DecodeString(76, 1272, 58); }
        public static string GetString77() { return CachedStrings[77] ?? DecodeString(77, 1330, 35); }
        public static string GetString78() { return CachedStrings[78] ?? DecodeString(78, 1365, 4); }
        public static string GetString79() { return CachedStrings[79] ?? DecodeString(79, 1369, 14); }
        public static string GetString80() { return CachedStrings[80] ?? DecodeString(80, 1383, 61); }
        public static string GetString81() { return CachedStrings[81] ?? DecodeString(81, 1444, 1); }
        /// <summary>
        /// Slots 82 to 98 are the labels that DiskQuery.BusTypeName returns for bus codes 1 to 17,
        /// in that order.
        /// </summary>
        public static string GetString82() { return CachedStrings[82] ?? DecodeString(82, 1445, 4); }
        public static string GetString83() { return CachedStrings[83] ?? DecodeString(83, 1449, 5); }
        public static string GetString84() { return CachedStrings[84] ?? DecodeString(84, 1454, 3); }
        public static string GetString85() { return CachedStrings[85] ?? DecodeString(85, 1457, 4); }
        public static string GetString86() { return CachedStrings[86] ?? DecodeString(86, 1461, 3); }
        public static string GetString87() { return CachedStrings[87] ?? DecodeString(87, 1464, 5); }
        public static string GetString88() { return CachedStrings[88] ?? DecodeString(88, 1469, 3); }
        public static string GetString89() { return CachedStrings[89] ?? DecodeString(89, 1472, 4); }
        public static string GetString90() { return CachedStrings[90] ?? DecodeString(90, 1476, 5); }
        public static string GetString91() { return CachedStrings[91] ?? DecodeString(91, 1481, 3); }
        public static string GetString92() { return CachedStrings[92] ?? DecodeString(92, 1484, 4); }
        public static string GetString93() { return CachedStrings[93] ?? DecodeString(93, 1488, 2); }
        public static string GetString94() { return CachedStrings[94] ?? DecodeString(94, 1490, 3); }
        public static string GetString95() { return CachedStrings[95] ?? DecodeString(95, 1493, 7); }
        public static string GetString96() { return CachedStrings[96] ?? DecodeString(96, 1500, 19); }
        public static string GetString97() { return CachedStrings[97] ?? DecodeString(97, 1519, 14); }
        /// <summary>
        /// This is the label for bus code 17. It ends at 1533 + 4 = 1537, where the zero-length
        /// slot 99 sits.
        /// </summary>
        public static string GetString98() { return CachedStrings[98] ?? DecodeString(98, 1533, 4); }
        /// <summary>
        /// A length of zero returns an empty string. The empty string is not null, so it is cached
        /// like any other value and the ?? check skips decoding on later calls. Its offset equals
        /// the next entry's offset, and it uses no bytes.
        /// </summary>
        public static string GetString99() { return CachedStrings[99] ?? DecodeString(99, 1537, 0); }
        /// <summary>
        /// This slot shares offset 1537 with slot 99, and the slices stay contiguous only because
        /// slot 99 is zero bytes long.
        /// </summary>
        public static string GetString100() { return CachedStrings[100] ?? DecodeString(100, 1537, 3); }
        public static string GetString101() { return CachedStrings[101] ?? DecodeString(101, 1540, 7); }
        public static string GetString102() { return CachedStrings[102] ?? DecodeString(102, 1547, 21); }
        public static string GetString103() { return CachedStrings[103] ?? DecodeString(103, 1568, 5); }
        public static string GetString104() { return CachedStrings[104] ?? DecodeString(104, 1573, 31); }
        public static string GetString105() { return CachedStrings[105] ?? DecodeString(105, 1604, 4); }
        public static string GetString106() { return CachedStrings[106] ?? DecodeString(106, 1608, 1); }
        public static string GetString107() { return CachedStrings[107] ?? DecodeString(107, 1609, 1); }
        public static string GetString108() { return CachedStrings[108] ?? DecodeString(108, 1610, 40); }
        public static string GetString109() { return CachedStrings[109] ?? DecodeString(109, 1650, 5); }
        public static string GetString110() { return CachedStrings[110] ?? DecodeString(110, 1655, 5); }
        public static string GetString111() { return CachedStrings[111] ?? DecodeString(111, 1660, 14); }
        public static string GetString112() { return CachedStrings[112] ?? DecodeString(112, 1674, 9); }
        public static string GetString113() { return CachedStrings[113] ?? DecodeString(113, 1683, 8); }
        public static string GetString114() { return CachedStrings[114] ?? DecodeString(114, 1691, 9); }
        public static string GetString115() { return CachedStrings[115] ?? DecodeString(115, 1700, 12); }
        public static string GetString116() { return CachedStrings[116] ?? DecodeString(116, 1712, 13); }
        /// <summary>
        /// The last slice ends at byte 1725 + 12 = 1737. That end has to stay within EncodedData's
        /// length, or the first call here throws.
        /// </summary>
        public static string GetString117() { return CachedStrings[117] ?? DecodeString(117, 1725, 12); }
    }
}

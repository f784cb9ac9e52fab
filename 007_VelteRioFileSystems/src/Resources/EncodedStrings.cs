/*
 * Holds 109 text constants in one byte array, which the static constructor transforms in place by
 * XOR-ing each byte with its own position and with 170. Each numbered getter owns one slot in
 * cache and one contiguous byte slice. On a getter's first call, Decode reads that slice as UTF-8,
 * stores the string in the slot and returns it. Later calls return the stored string. The slices
 * run back to back from offset 0 up to byte 2078, so each getter's offset equals the previous
 * getter's offset plus its length. The constructor must finish before any getter reads the bytes,
 * and runtime type initialization ensures this.
 */
using System.Runtime.InteropServices;
using System.Text;
namespace VelteRio.FileSystems.Resources
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class EncodedStrings
    {
        /// <summary>
        /// After the static constructor this array holds the transformed bytes rather than the
        /// literal values. Decode only reads from it and never writes it back.
        /// </summary>
        internal static byte[] encodedData;
        /// <summary>
        /// Has one slot per getter, indices 0 to 108. A null slot means that getter has not decoded
        /// yet. Any stored string, even a zero-length one, is non-null, so that slot is never
        /// decoded again.
        /// </summary>
        internal static string[] cache;
        static EncodedStrings()
        {
            // Sized 109 to match Get0 through Get108. A getter using slot 109 or higher would
            // throw IndexOutOfRangeException.
            cache = new string[109];
            encodedData = new byte[] { 250, 202, 218, 221, 199, 219, 197, 194, 204, 230, 206, 213, 212, 222, 132, 222, 154, 242, 214, 221, 219, 199, 156, 128, 146, 159, 144, 229, 215, 213, 216, 208, 170, 182, 168, 165, 174, 220, 248, 236, 240, 247, 207, 231, 224, 244, 225, 241, 186, 166, 184, 181, 190, 211, 249, 243, 245, 231, 248, 177, 171, 183, 184, 181, 190, 146, 152, 140, 173, 128, 136, 136, 194, 222, 192, 205, 198, 179, 157, 149, 159, 181, 153, 148, 155, 223, 193, 221, 222, 211, 190, 144, 155, 146, 212, 200, 234, 231, 232, 159, 161, 163, 185, 160, 167, 227, 253, 225, 234, 231, 130, 170, 175, 181, 188, 155, 167, 140, 191, 188, 188, 243, 237, 241, 250, 247, 145, 187, 78, 100, 78, 79, 93, 74, 88, 13, 31, 3, 100, 72, 85, 76, 104, 68, 67, 84, 77, 77, 106, 94, 94, 81, 87, 19, 13, 17, 26, 23, 100, 84, 120, 127, 97, 125, 103, 96, 98, 126, 34, 62, 32, 45, 38, 65, 109, 107, 126, 114, 118, 126, 109, 63, 33, 61, 62, 51, 67, 116, 117, 99, 123, 103, 57, 2, 18, 12, 78, 82, 76, 62, 7, 0, 20, 14, 20, 71, 84, 69, 25, 20, 13, 21, 26, 95, 18, 18, 6, 83, 18, 20, 86, 5, 17, 20, 46, 101, 24, 59, 33, 59, 41, 46, 54, 42, 54, 36, 102, 10, 6, 23, 122, 43, 42, 60, 45, 58, 50, 41, 114, 49, 37, 37, 118, 57, 49, 60, 222, 195, 205, 219, 142, 232, 252, 249, 130, 203, 197, 192, 194, 194, 214, 133, 211, 200, 152, 207, 223, 211, 213, 217, 156, 131, 200, 233, 132, 249, 219, 149, 250, 234, 250, 253, 231, 251, 229, 226, 236, 163, 244, 224, 228, 235, 225, 190, 186, 250, 184, 255, 247, 243, 249, 238, 235, 224, 228, 244, 251, 183, 231, 225, 139, 153, 156, 154, 206, 142, 152, 205, 145, 134, 131, 149, 137, 149, 196, 213, 212, 172, 144, 150, 146, 154, 220, 153, 155, 128, 155, 191, 153, 215, 132, 148, 184, 191, 161, 189, 167, 160, 162, 237, 182, 162, 162, 173, 163, 231, 162, 170, 175, 181, 188, 249, 246, 172, 185, 190, 166, 188, 162, 241, 230, 247, 188, 180, 89, 11, 70, 70, 14, 77, 67, 66, 86, 3, 83, 72, 65, 73, 69, 81, 79, 73, 93, 16, 16, 108, 89, 94, 70, 92, 66, 17, 6, 23, 92, 84, 121, 43, 105, 41, 108, 96, 99, 121, 34, 112, 105, 102, 104, 102, 112, 112, 104, 126, 56, 123, 107, 107, 60, 115, 125, 51, 101, 98, 119, 117, 120, 112, 74, 27, 9, 27, 26, 6, 24, 4, 13, 13, 64, 4, 8, 19, 22, 12, 31, 8, 86, 55, 42, 57, 47, 93, 82, 83, 80, 52, 46, 49, 53, 33, 106, 107, 104, 15, 15, 27, 127, 127, 4, 2, 20, 112, 3, 63, 48, 32, 52, 63, 61, 61, 126, 61, 51, 50, 38, 115, 34, 52, 53, 56, 38, 49, 138, 202, 220, 137, 221, 202, 207, 217, 205, 209, 128, 129, 207, 212, 132, 208, 212, 201, 221, 216, 218, 222, 222, 209, 215, 147, 223, 195, 150, 222, 218, 195, 235, 231, 225, 237, 160, 175, 164, 225, 237, 228, 233, 226, 231, 235, 173, 213, 232, 242, 245, 248, 236, 230, 188, 218, 194, 199, 176, 249, 243, 246, 240, 240, 152, 203, 129, 154, 206, 139, 141, 128, 131, 132, 133, 133, 221, 199, 144, 141, 159, 219, 154, 152, 157, 148, 137, 141, 210, 180, 160, 165, 214, 159, 145, 148, 174, 174, 186, 233, 175, 187, 236, 185, 170, 166, 224, 164, 168, 163, 228, 170, 188, 251, 172, 177, 187, 255, 184, 180, 161, 184, 240, 166, 183, 164, 244, 160, 89, 78, 76, 7, 105, 127, 120, 13, 82, 66, 82, 85, 79, 83, 77, 74, 84, 27, 93, 87, 74, 77, 69, 29, 83, 65, 66, 80, 79, 23, 119, 103, 73, 43, 108, 102, 107, 124, 44, 99, 109, 119, 32, 108, 103, 115, 103, 109, 33, 59, 125, 119, 106, 109, 117, 120, 97, 51, 103, 116, 100, 114, 52, 103, 15, 10, 12, 73, 15, 1, 21, 26, 3, 26, 78, 36, 32, 46, 68, 53, 59, 41, 44, 41, 31, 13, 8, 20, 6, 26, 31, 31, 86, 87, 7, 1, 43, 57, 60, 58, 110, 45, 41, 52, 45, 45, 36, 97, 50, 47, 33, 101, 63, 53, 60, 121, 49, 57, 124, 41, 58, 54, 112, 53, 63, 36, 63, 123, 138, 206, 208, 221, 203, 193, 200, 222, 130, 193, 197, 216, 201, 201, 192, 133, 206, 211, 221, 153, 219, 209, 216, 157, 221, 213, 144, 197, 222, 210, 148, 209, 227, 248, 227, 178, 174, 230, 248, 173, 245, 226, 243, 161, 229, 242, 240, 165, 238, 244, 184, 237, 246, 250, 188, 249, 251, 224, 251, 177, 229, 254, 238, 240, 196, 173, 169, 189, 223, 221, 170, 172, 182, 210, 214, 175, 178, 161, 183, 197, 213, 219, 157, 129, 184, 190, 168, 184, 138, 135, 149, 159, 146, 146, 144, 185, 163, 165, 189, 177, 238, 188, 187, 172, 178, 143, 169, 175, 179, 191, 136, 172, 180, 174, 160, 249, 146, 137, 145, 145, 187, 189, 165, 169, 246, 133, 149, 156, 110, 108, 120, 125, 14, 95, 94, 66, 86, 70, 67, 85, 79, 81, 65, 96, 124, 114, 24, 74, 71, 76, 72, 88, 95, 103, 73, 65, 83, 23, 4, 77, 79, 73, 76, 57, 79, 63, 77, 63, 47, 65, 57, 68, 51, 42, 48, 49, 41, 40, 53, 33, 41, 92, 44, 48, 36, 43, 82, 39, 84, 32, 38, 35, 83, 82, 43, 94, 94, 41, 47, 91, 81, 39, 33, 39, 75, 95, 80, 93, 73, 86, 76, 78, 73, 77, 81, 69, 55, 68, 73, 92, 69, 51, 66, 76, 14, 115, 124, 126, 121, 11, 9, 121, 1, 114, 114, 0, 113, 116, 118, 125, 119, 29, 96, 104, 24, 114, 109, 108, 22, 97, 125, 19, 23, 99, 22, 120, 154, 155, 233, 153, 237, 150, 159, 232, 225, 154, 147, 227, 227, 148, 231, 156, 255, 136, 137, 143, 147, 143, 254, 136, 241, 158, 132, 245, 244, 143, 153, 141, 187, 188, 204, 164, 200, 182, 190, 201, 196, 179, 176, 179, 183, 178, 197, 192, 222, 222, 161, 173, 220, 221, 221, 169, 191, 163, 166, 213, 167, 186, 160, 209, 222, 219, 197, 168, 223, 217, 173, 192, 160, 165, 164, 212, 214, 214, 211, 220, 190, 205, 185, 186, 206, 201, 201, 202, 180, 183, 198, 181, 219, 182, 192, 180, 136, 230, 252, 250, 141, 251, 225, 245, 246, 134, 245, 236, 246, 254, 247, 246, 153, 227, 236, 155, 234, 153, 232, 155, 147, 226, 233, 149, 238, 239, 228, 147, 7, 27, 29, 111, 109, 2, 24, 105, 17, 97, 13, 96, 22, 23, 18, 8, 13, 15, 11, 127, 14, 121, 4, 9, 11, 2, 1, 116, 115, 1, 112, 3, 78, 56, 63, 48, 35, 73, 57, 61, 53, 46, 52, 53, 69, 53, 41, 68, 40, 40, 91, 52, 44, 44, 36, 91, 32, 82, 35, 85, 80, 46, 38, 45, 40, 10, 27, 0, 13, 79, 8, 12, 22, 2, 44, 8, 8, 18, 28, 69, 28, 18, 20, 28, 13, 6, 15, 9, 23, 30, 61, 24, 21, 5, 27, 6, 37, 45, 60, 105, 60, 42, 63, 40, 48, 53, 37, 37, 17, 46, 42, 33, 53, 44, 43, 121, 44, 58, 63, 50, 36, 54, 34, 40, 3, 57, 63, 59, 197, 220, 198, 137, 218, 214, 220, 200, 247, 205, 203, 207, 201, 208, 202, 133, 149, 155, 234, 248, 233, 218, 196, 251, 243, 231, 254, 229, 240, 228, 226, 218, 230, 254, 229, 236, 199, 225, 234, 226, 201, 234, 238, 229, 166, 186, 164, 169, 186, 215, 249, 251, 251, 243, 188, 160, 178, 191, 176, 210, 250, 226, 231, 225, 143, 153, 170, 144, 154, 138, 159, 205, 223, 195, 204, 193, 181, 142, 158, 128, 184, 130, 140, 156, 141, 223, 193, 221, 222, 211, 180, 148, 130, 150, 157, 153, 234, 246, 232, 229, 238, 132, 165, 163, 166, 141, 161, 172, 163, 231, 249, 229, 148, 180, 248, 178, 176, 176, 171, 179, 242, 181, 185, 189, 179, 164, 173, 166, 94, 78, 69, 9, 93, 70, 75, 67, 67, 87, 85, 83, 67, 105, 112, 99, 105, 23, 24, 25, 124, 31, 95, 81, 71, 64, 68, 84, 68, 68, 81, 77, 76, 74, 92, 37, 46, 73, 77, 89, 49, 49, 44, 33, 42, 39, 92, 67, 73, 89, 64, 95, 77, 63, 94, 61, 112, 127, 127, 114, 125, 100, 75, 87, 34, 57, 14, 58, 49, 34, 46, 25, 16, 5, 19, 47, 41, 71, 42, 36, 55, 62, 86, 87, 80, 35, 58, 60, 38, 83, 19, 25, 23, 30, 26, 85, 98, 56, 32, 38, 60, 59, 41, 63, 98, 55, 40, 32, 40, 103, 48, 45, 63, 123, 43, 48, 36, 58, 102, 125, 38, 33, 37, 63, 53, 54, 32, 48, 206, 130, 238, 232, 250, 143, 207, 197, 195, 202, 206, 197, 195, 203, 193, 209, 223, 223, 130, 153, 248, 254, 232, 157, 209, 219, 209, 216, 216, 151, 215, 217, 239, 234, 250, 236, 234, 163, 172, 233, 227, 247, 225, 161, 231, 244, 247, 240, 247, 254, 252, 185, 253, 240, 242, 233, 251, 244, 229, 254, 227, 228, 180, 243, 152, 132, 133, 201, 154, 135, 137, 205, 145, 151, 129, 147, 146, 199, 135, 137, 143, 136, 140, 156, 140, 160, 159, 146, 156, 135, 153, 150, 131, 152, 129, 134, 234, 227, 134, 166, 136, 174, 184, 142, 170, 162, 169, 175, 239, 163, 161, 169, 191, 175, 189, 189, 228, 255, 191, 178, 188, 167, 185, 182, 163, 184, 161, 166, 10, 77, 65, 69, 75, 15, 4, 72, 90, 101, 97, 117, 6, 105, 75, 99, 91, 79, 123, 81, 95, 86, 82, 20, 18, 209, 176, 165, 22, 91, 91, 86, 107, 127, 97, 102, 96, 47, 105, 117, 99, 96, 116, 101, 99, 107, 97, 113, 127, 127, 34, 57, 88, 94, 72, 61, 113, 123, 113, 120, 120, 55, 119, 121, 15, 10, 26, 12, 10, 67, 76, 9, 3, 23, 1, 65, 7, 20, 23, 16, 23, 30, 28, 89, 29, 16, 18, 9, 27, 20, 5, 30, 3, 4, 16, 16, 38, 46, 60, 44, 42, 117, 108, 0, 4, 23, 96, 51, 35, 36, 43, 55, 62, 123, 43, 45, 55, 51, 48, 125, 58, 60, 60, 53, 37, 119, 32, 61, 207, 139, 218, 220, 192, 143, 192, 196, 209, 215, 128, 67, 38, 51, 132, 201, 213, 216, 217, 205, 215, 208, 210, 157, 215, 203, 209, 210, 194, 250, 242, 225, 170, 249, 253, 231, 174, 227, 229, 254, 246, 241, 229, 242, 239, 227, 225, 235, 238, 187, 241, 247, 190, 235, 244, 248, 178, 222, 214, 197, 182, 229, 241, 246, 133, 153, 140, 201, 198, 155, 133, 131, 155, 195, 134, 136, 138, 130, 205, 222, 218, 181, 172, 191, 173, 210, 159, 146, 159, 131, 130, 148, 133, 132, 145, 145, 234, 227, 187, 189, 161, 189, 169, 169, 226, 160, 175, 172, 182, 181, 161, 182, 169, 190, 188, 227, 254, 173, 185, 190, 189, 165, 181, 163, 179, 179, 244, 180, 89, 11, 91, 93, 65, 93, 73, 73, 14, 3, 78, 78, 82, 7, 64, 64, 89, 84, 85, 73, 76, 90, 79, 78, 87, 87, 25, 10, 22, 114, 114, 102, 39, 110, 102, 106, 124, 118, 124, 121, 103, 103, 32, 41, 101, 102, 106, 107, 117, 111, 56, 123, 123, 63, 120, 120, 113, 97, 105, 97, 98, 114, 112, 60, 49, 4, 26, 25, 6, 14, 2, 48, 35, 23, 20, 19, 50, 30, 20, 0, 90, 70, 88, 85, 94, 45, 25, 14, 27, 23, 21, 31, 2, 87, 73, 85, 102, 107, 26, 44, 61, 38, 40, 40, 44, 55, 4, 32, 50, 38, 100, 120, 122, 119, 120, 11, 43, 49, 47, 125, 111, 115, 124, 113, 4, 50, 53, 57, 249, 194, 210, 204, 142, 146, 140, 129, 130, 229, 204, 192, 193, 212, 132, 152, 154, 151, 152, 234, 202, 222, 206, 201, 228, 208, 222, 145, 139, 151 };
            // Runs once, before any getter, so every slice Decode reads is already transformed.
            // Running this loop a second time would apply the same XOR again and give back the
            // literal bytes.
            for (int index = 0; index < encodedData.Length; index++)
            {
                // The expression byte ^ int ^ int is computed as an int, and the cast keeps only
                // the low 8 bits, so only index mod 256 matters: at index 300 the mask is 44 ^
                // 170. XOR with a fixed mask is its own inverse. A value v at index 5 becomes v ^
                // 5 ^ 170, and XOR-ing that result with 5 ^ 170 again yields v.
                encodedData[index] = (byte)(encodedData[index] ^ index ^ 170);
            }
        }
        /// <summary>
        /// Shared by every getter: slot picks the cache entry, while offset and length pick the
        /// byte slice. It always decodes and overwrites the slot, so the null check that prevents
        /// repeat work lives in each caller's ?? expression.
        /// </summary>
        private static string Decode(int slot, int offset, int length)
        {
            // The length counts bytes, not characters, so a slice holding multibyte UTF-8
            // sequences yields a shorter string. GetString throws ArgumentOutOfRangeException if
            // offset plus length passes the array end. Invalid byte sequences become replacement
            // characters rather than throwing.
            string value = Encoding.UTF8.GetString(encodedData, offset, length);
            // Stored before returning so the caller's ?? finds a non-null value next time. Two
            // threads making the first call together may both decode and both write the slot.
            cache[slot] = value;
            return value;
        }
        public static string Get0()
        {
            // Decodes a zero-length slice at offset 0. The result is non-null, so it is cached
            // like the others and Decode runs for this slot only once.
            return cache[0] ?? Decode(0, 0, 0);
        }
        public static string Get1()
        {
            // Covers bytes 0 to 13 (offset 0, length 14). Get0's zero-length slice at the same
            // offset takes no bytes, so the two do not overlap.
            return cache[1] ?? Decode(1, 0, 14);
        }
        public static string Get2()
        {
            // Offset 14 is 0 plus Get1's length of 14, so this slice covers bytes 14 to 16.
            return cache[2] ?? Decode(2, 14, 3);
        }
        public static string Get3()
        {
            // Starts at 17 = 14 + 3, Get2's end, and covers bytes 17 to 24.
            return cache[3] ?? Decode(3, 17, 8);
        }
        public static string Get4()
        {
            return cache[4] ?? Decode(4, 25, 10);
        }
        public static string Get5()
        {
            // Starts at 35 = 25 + 10 and covers 16 bytes, 35 to 50. The next getter therefore
            // begins at 51.
            return cache[5] ?? Decode(5, 35, 16);
        }
        public static string Get6()
        {
            return cache[6] ?? Decode(6, 51, 11);
        }
        public static string Get7()
        {
            return cache[7] ?? Decode(7, 62, 13);
        }
        public static string Get8()
        {
            return cache[8] ?? Decode(8, 75, 13);
        }
        public static string Get9()
        {
            return cache[9] ?? Decode(9, 88, 9);
        }
        public static string Get10()
        {
            return cache[10] ?? Decode(10, 97, 11);
        }
        public static string Get11()
        {
            // Covers bytes 108 to 123, and Get12 starts at 124 = 108 + 16.
            return cache[11] ?? Decode(11, 108, 16);
        }
        public static string Get12()
        {
            return cache[12] ?? Decode(12, 124, 14);
        }
        public static string Get13()
        {
            return cache[13] ?? Decode(13, 138, 10);
        }
        public static string Get14()
        {
            return cache[14] ?? Decode(14, 148, 8);
        }
        public static string Get15()
        {
            return cache[15] ?? Decode(15, 156, 15);
        }
        public static string Get16()
        {
            return cache[16] ?? Decode(16, 171, 13);
        }
        public static string Get17()
        {
            return cache[17] ?? Decode(17, 184, 15);
        }
        public static string Get18()
        {
            // Covers 27 bytes, 199 to 225. Get19 then begins at 226 = 199 + 27.
            return cache[18] ?? Decode(18, 199, 27);
        }
        public static string Get19()
        {
            // Covers 55 bytes, 226 to 280, one of the longer slices. The string may hold fewer
            // than 55 characters if any UTF-8 sequence spans several bytes.
            return cache[19] ?? Decode(19, 226, 55);
        }
        public static string Get20()
        {
            // Covers a two-byte slice, 281 and 282. Two bytes decode to one or two characters
            // depending on whether they form a single UTF-8 sequence.
            return cache[20] ?? Decode(20, 281, 2);
        }
        public static string Get21()
        {
            // Covers the two bytes 283 and 284, directly after Get20's slice.
            return cache[21] ?? Decode(21, 283, 2);
        }
        public static string Get22()
        {
            // Covers 52 bytes from 285 to 336. Get23 therefore starts at 337.
            return cache[22] ?? Decode(22, 285, 52);
        }
        public static string Get23()
        {
            return cache[23] ?? Decode(23, 337, 10);
        }
        public static string Get24()
        {
            // Covers 58 bytes, 347 to 404. Get25 begins at 405 = 347 + 58.
            return cache[24] ?? Decode(24, 347, 58);
        }
        public static string Get25()
        {
            // Covers 62 bytes, 405 to 466, ending where Get26 starts at 467.
            return cache[25] ?? Decode(25, 405, 62);
        }
        public static string Get26()
        {
            return cache[26] ?? Decode(26, 467, 8);
        }
        public static string Get27()
        {
            return cache[27] ?? Decode(27, 475, 8);
        }
        public static string Get28()
        {
            return cache[28] ?? Decode(28, 483, 5);
        }
        public static string Get29()
        {
            return cache[29] ?? Decode(29, 488, 4);
        }
        public static string Get30()
        {
            // Covers 31 bytes, 492 to 522, so Get31 starts at 523.
            return cache[30] ?? Decode(30, 492, 31);
        }
        public static string Get31()
        {
            return cache[31] ?? Decode(31, 523, 26);
        }
        public static string Get32()
        {
            return cache[32] ?? Decode(32, 549, 10);
        }
        public static string Get33()
        {
            // At 85 bytes (559 to 643), this is the largest slice of all 109. Get34 starts at 644
            // = 559 + 85.
            return cache[33] ?? Decode(33, 559, 85);
        }
        public static string Get34()
        {
            // Covers 71 bytes, 644 to 714, so Get35 starts at 715.
            return cache[34] ?? Decode(34, 644, 71);
        }
        public static string Get35()
        {
            return cache[35] ?? Decode(35, 715, 8);
        }
        public static string Get36()
        {
            return cache[36] ?? Decode(36, 723, 10);
        }
        public static string Get37()
        {
            // Covers 35 bytes, 733 to 767, so Get38 starts at 768.
            return cache[37] ?? Decode(37, 733, 35);
        }
        public static string Get38()
        {
            // Covers 65 bytes, 768 to 832, so Get39 starts at 833.
            return cache[38] ?? Decode(38, 768, 65);
        }
        public static string Get39()
        {
            return cache[39] ?? Decode(39, 833, 5);
        }
        public static string Get40()
        {
            return cache[40] ?? Decode(40, 838, 5);
        }
        public static string Get41()
        {
            return cache[41] ?? Decode(41, 843, 12);
        }
        public static string Get42()
        {
            return cache[42] ?? Decode(42, 855, 8);
        }
        public static string Get43()
        {
            return cache[43] ?? Decode(43, 863, 10);
        }
        public static string Get44()
        {
            return cache[44] ?? Decode(44, 873, 5);
        }
        public static string Get45()
        {
            return cache[45] ?? Decode(45, 878, 9);
        }
        public static string Get46()
        {
            return cache[46] ?? Decode(46, 887, 10);
        }
        public static string Get47()
        {
            return cache[47] ?? Decode(47, 897, 14);
        }
        public static string Get48()
        {
            return cache[48] ?? Decode(48, 911, 10);
        }
        public static string Get49()
        {
            return cache[49] ?? Decode(49, 921, 7);
        }
        public static string Get50()
        {
            // First of eight consecutive 36-byte slices, Get50 through Get57. They start at 928,
            // 964 and so on, and the last ends at byte 1215, since 928 + 8 × 36 = 1216. Get58
            // begins at 1216.
            return cache[50] ?? Decode(50, 928, 36);
        }
        public static string Get51()
        {
            return cache[51] ?? Decode(51, 964, 36);
        }
        public static string Get52()
        {
            return cache[52] ?? Decode(52, 1000, 36);
        }
        public static string Get53()
        {
            return cache[53] ?? Decode(53, 1036, 36);
        }
        public static string Get54()
        {
            return cache[54] ?? Decode(54, 1072, 36);
        }
        public static string Get55()
        {
            return cache[55] ?? Decode(55, 1108, 36);
        }
        public static string Get56()
        {
            return cache[56] ?? Decode(56, 1144, 36);
        }
        public static string Get57()
        {
            // Last of the eight 36-byte slices, covering 1180 to 1215, since 1180 + 36 = 1216.
            return cache[57] ?? Decode(57, 1180, 36);
        }
        public static string Get58()
        {
            // Resumes varying lengths at 1216 with 10 bytes. Get59 starts at 1226.
            return cache[58] ?? Decode(58, 1216, 10);
        }
        public static string Get59()
        {
            return cache[59] ?? Decode(59, 1226, 16);
        }
        public static string Get60()
        {
            // Covers 18 bytes, 1242 to 1259, so Get61 starts at 1260.
            return cache[60] ?? Decode(60, 1242, 18);
        }
        public static string Get61()
        {
            return cache[61] ?? Decode(61, 1260, 16);
        }
        public static string Get62()
        {
            return cache[62] ?? Decode(62, 1276, 12);
        }
        public static string Get63()
        {
            return cache[63] ?? Decode(63, 1288, 13);
        }
        public static string Get64()
        {
            return cache[64] ?? Decode(64, 1301, 5);
        }
        public static string Get65()
        {
            return cache[65] ?? Decode(65, 1306, 4);
        }
        public static string Get66()
        {
            return cache[66] ?? Decode(66, 1310, 10);
        }
        public static string Get67()
        {
            return cache[67] ?? Decode(67, 1320, 7);
        }
        public static string Get68()
        {
            return cache[68] ?? Decode(68, 1327, 10);
        }
        public static string Get69()
        {
            // Covers 17 bytes, 1337 to 1353, so Get70 starts at 1354.
            return cache[69] ?? Decode(69, 1337, 17);
        }
        public static string Get70()
        {
            return cache[70] ?? Decode(70, 1354, 14);
        }
        public static string Get71()
        {
            return cache[71] ?? Decode(71, 1368, 11);
        }
        public static string Get72()
        {
            return cache[72] ?? Decode(72, 1379, 13);
        }
        public static string Get73()
        {
            // Covers 29 bytes, 1392 to 1420, so Get74 starts at 1421.
            return cache[73] ?? Decode(73, 1392, 29);
        }
        public static string Get74()
        {
            return cache[74] ?? Decode(74, 1421, 6);
        }
        public static string Get75()
        {
            return cache[75] ?? Decode(75, 1427, 11);
        }
        public static string Get76()
        {
            return cache[76] ?? Decode(76, 1438, 7);
        }
        public static string Get77()
        {
            return cache[77] ?? Decode(77, 1445, 7);
        }
        public static string Get78()
        {
            // Covers two bytes, 1452 and 1453, so Get79 starts at 1454.
            return cache[78] ?? Decode(78, 1452, 2);
        }
        public static string Get79()
        {
            return cache[79] ?? Decode(79, 1454, 4);
        }
        public static string Get80()
        {
            // Covers three bytes, 1458 to 1460, so Get81 starts at 1461.
            return cache[80] ?? Decode(80, 1458, 3);
        }
        public static string Get81()
        {
            return cache[81] ?? Decode(81, 1461, 9);
        }
        public static string Get82()
        {
            return cache[82] ?? Decode(82, 1470, 8);
        }
        public static string Get83()
        {
            return cache[83] ?? Decode(83, 1478, 5);
        }
        public static string Get84()
        {
            return cache[84] ?? Decode(84, 1483, 7);
        }
        public static string Get85()
        {
            // A single byte at 1490 decodes to exactly one character. That character is a
            // replacement character if the byte is not a complete UTF-8 sequence on its own.
            return cache[85] ?? Decode(85, 1490, 1);
        }
        public static string Get86()
        {
            // Covers bytes 1491 and 1492, between the one-byte slices of Get85 and Get87.
            return cache[86] ?? Decode(86, 1491, 2);
        }
        public static string Get87()
        {
            // Another single-byte slice, at 1493. Get88 then starts at 1494.
            return cache[87] ?? Decode(87, 1493, 1);
        }
        public static string Get88()
        {
            // Covers 44 bytes, 1494 to 1537, so Get89 starts at 1538.
            return cache[88] ?? Decode(88, 1494, 44);
        }
        public static string Get89()
        {
            return cache[89] ?? Decode(89, 1538, 9);
        }
        public static string Get90()
        {
            // Covers 74 bytes, 1547 to 1620. The one-byte Get91 sits at 1621.
            return cache[90] ?? Decode(90, 1547, 74);
        }
        public static string Get91()
        {
            return cache[91] ?? Decode(91, 1621, 1);
        }
        public static string Get92()
        {
            // Covers 23 bytes, 1622 to 1644, so Get93 starts at 1645.
            return cache[92] ?? Decode(92, 1622, 23);
        }
        public static string Get93()
        {
            // Covers 62 bytes, 1645 to 1706, so Get94 starts at 1707.
            return cache[93] ?? Decode(93, 1645, 62);
        }
        public static string Get94()
        {
            // Covers 51 bytes, 1707 to 1757, so Get95 starts at 1758.
            return cache[94] ?? Decode(94, 1707, 51);
        }
        public static string Get95()
        {
            // Covers 63 bytes, 1758 to 1820, so Get96 starts at 1821.
            return cache[95] ?? Decode(95, 1758, 63);
        }
        public static string Get96()
        {
            return cache[96] ?? Decode(96, 1821, 12);
        }
        public static string Get97()
        {
            return cache[97] ?? Decode(97, 1833, 38);
        }
        public static string Get98()
        {
            // Covers 76 bytes, 1871 to 1946, the second-largest slice. Get99 starts at 1947.
            return cache[98] ?? Decode(98, 1871, 76);
        }
        public static string Get99()
        {
            // Covers 37 bytes, 1947 to 1983, so Get100 starts at 1984.
            return cache[99] ?? Decode(99, 1947, 37);
        }
        public static string Get100()
        {
            return cache[100] ?? Decode(100, 1984, 8);
        }
        public static string Get101()
        {
            return cache[101] ?? Decode(101, 1992, 4);
        }
        public static string Get102()
        {
            return cache[102] ?? Decode(102, 1996, 7);
        }
        public static string Get103()
        {
            return cache[103] ?? Decode(103, 2003, 13);
        }
        public static string Get104()
        {
            // Covers 17 bytes, 2016 to 2032, so Get105 starts at 2033.
            return cache[104] ?? Decode(104, 2016, 17);
        }
        public static string Get105()
        {
            return cache[105] ?? Decode(105, 2033, 9);
        }
        public static string Get106()
        {
            return cache[106] ?? Decode(106, 2042, 13);
        }
        public static string Get107()
        {
            return cache[107] ?? Decode(107, 2055, 10);
        }
        public static string Get108()
        {
            // The final slice covers 2065 to 2077. At 2065 + 13 = 2078 the slices end, so
            // encodedData must hold at least 2078 bytes or this call throws.
            return cache[108] ?? Decode(108, 2065, 13);
        }
    }
}

using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace ba
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class bg
    {
        public static string A() => (cache[0]) ?? Load(0, 0, 45);
        public static string a() => (cache[1]) ?? Load(1, 45, 1);
        public static string B() => (cache[2]) ?? Load(2, 46, 4);
        public static string b() => (cache[3]) ?? Load(3, 50, 4);
        public static string C() => (cache[4]) ?? Load(4, 54, 61);
        public static string c() => (cache[5]) ?? Load(5, 115, 4);
        public static string D() => (cache[6]) ?? Load(6, 119, 4);
        public static string d() => (cache[7]) ?? Load(7, 123, 4);
        public static string E() => (cache[8]) ?? Load(8, 127, 4);
        public static string e() => (cache[9]) ?? Load(9, 131, 4);
        public static string F() => (cache[10]) ?? Load(10, 135, 4);
        public static string f() => (cache[11]) ?? Load(11, 139, 4);
        public static string G() => (cache[12]) ?? Load(12, 143, 4);
        public static string g() => (cache[13]) ?? Load(13, 147, 4);
        public static string H() => (cache[14]) ?? Load(14, 151, 4);
        public static string h() => (cache[15]) ?? Load(15, 155, 4);
        public static string I() => (cache[16]) ?? Load(16, 159, 4);
        public static string i() => (cache[17]) ?? Load(17, 163, 7);
        public static string J() => (cache[18]) ?? Load(18, 170, 3);
        public static string j() => (cache[19]) ?? Load(19, 173, 7);
        public static string K() => (cache[20]) ?? Load(20, 180, 8);
        public static string k() => (cache[21]) ?? Load(21, 188, 53);
        public static string L() => (cache[22]) ?? Load(22, 241, 11);
        public static string l() => (cache[23]) ?? Load(23, 252, 7);
        public static string M() => (cache[24]) ?? Load(24, 259, 11);
        public static string m() => (cache[25]) ?? Load(25, 270, 14);
        public static string N() => (cache[26]) ?? Load(26, 284, 13);
        public static string n() => (cache[27]) ?? Load(27, 297, 10);
        public static string O() => (cache[28]) ?? Load(28, 307, 11);
        public static string o() => (cache[29]) ?? Load(29, 318, 25);
        public static string P() => (cache[30]) ?? Load(30, 343, 16);
        public static string p() => (cache[31]) ?? Load(31, 359, 45);
        public static string Q() => (cache[32]) ?? Load(32, 404, 85);
        public static string q() => (cache[33]) ?? Load(33, 489, 4);
        public static string R() => (cache[34]) ?? Load(34, 493, 4);
        public static string r() => (cache[35]) ?? Load(35, 497, 4);
        public static string S() => (cache[36]) ?? Load(36, 501, 4);
        public static string s() => (cache[37]) ?? Load(37, 505, 4);
        public static string T() => (cache[38]) ?? Load(38, 509, 4);
        public static string t() => (cache[39]) ?? Load(39, 513, 4);
        public static string U() => (cache[40]) ?? Load(40, 517, 4);
        public static string u() => (cache[41]) ?? Load(41, 521, 4);
        public static string V() => (cache[42]) ?? Load(42, 525, 4);
        public static string v() => (cache[43]) ?? Load(43, 529, 4);
        public static string W() => (cache[44]) ?? Load(44, 533, 4);
        public static string w() => (cache[45]) ?? Load(45, 537, 4);
        public static string X() => (cache[46]) ?? Load(46, 541, 4);
        public static string x() => (cache[47]) ?? Load(47, 545, 21);
        public static string Y() => (cache[48]) ?? Load(48, 566, 4);
        public static string y() => (cache[49]) ?? Load(49, 570, 4);
        public static string Z() => (cache[50]) ?? Load(50, 574, 4);
        public static string z() => (cache[51]) ?? Load(51, 578, 4);
        public static string aA() => (cache[52]) ?? Load(52, 582, 4);
        public static string aa() => (cache[53]) ?? Load(53, 586, 4);
        public static string aB() => (cache[54]) ?? Load(54, 590, 4);
        public static string ab() => (cache[55]) ?? Load(55, 594, 4);
        public static string aC() => (cache[56]) ?? Load(56, 598, 4);
        public static string ac() => (cache[57]) ?? Load(57, 602, 4);
        public static string aD() => (cache[58]) ?? Load(58, 606, 4);
        public static string ad() => (cache[59]) ?? Load(59, 610, 4);
        public static string aE() => (cache[60]) ?? Load(60, 614, 4);
        public static string ae() => (cache[61]) ?? Load(61, 618, 4);
        public static string aF() => (cache[62]) ?? Load(62, 622, 4);
        public static string af() => (cache[63]) ?? Load(63, 626, 4);
        public static string aG() => (cache[64]) ?? Load(64, 630, 4);
        public static string ag() => (cache[65]) ?? Load(65, 634, 4);
        public static string aH() => (cache[66]) ?? Load(66, 638, 9);
        public static string ah() => (cache[67]) ?? Load(67, 647, 9);
        public static string aI() => (cache[68]) ?? Load(68, 656, 11);
        public static string ai() => (cache[69]) ?? Load(69, 667, 9);
        public static string aJ() => (cache[70]) ?? Load(70, 676, 12);
        public static string aj() => (cache[71]) ?? Load(71, 688, 13);
        public static string aK() => (cache[72]) ?? Load(72, 701, 9);
        public static string ak() => (cache[73]) ?? Load(73, 710, 18);
        public static string aL() => (cache[74]) ?? Load(74, 728, 18);
        public static string al() => (cache[75]) ?? Load(75, 746, 12);
        public static string aM() => (cache[76]) ?? Load(76, 758, 10);
        public static string am() => (cache[77]) ?? Load(77, 768, 12);
        public static string aN() => (cache[78]) ?? Load(78, 780, 22);
        public static string an() => (cache[79]) ?? Load(79, 802, 24);
        public static string aO() => (cache[80]) ?? Load(80, 826, 12);
        public static string ao() => (cache[81]) ?? Load(81, 838, 8);
        public static string aP() => (cache[82]) ?? Load(82, 846, 8);
        public static string ap() => (cache[83]) ?? Load(83, 854, 12);
        public static string aQ() => (cache[84]) ?? Load(84, 866, 10);
        public static string aq() => (cache[85]) ?? Load(85, 876, 16);
        public static string aR() => (cache[86]) ?? Load(86, 892, 4);
        public static string ar() => (cache[87]) ?? Load(87, 896, 7);
        public static string aS() => (cache[88]) ?? Load(88, 903, 10);
        public static string @as() => (cache[89]) ?? Load(89, 913, 8);
        public static string aT() => (cache[90]) ?? Load(90, 921, 8);
        public static string at() => (cache[91]) ?? Load(91, 929, 8);
        public static string aU() => (cache[92]) ?? Load(92, 937, 4);
        public static string au() => (cache[93]) ?? Load(93, 941, 7);
        public static string aV() => (cache[94]) ?? Load(94, 948, 10);
        public static string av() => (cache[95]) ?? Load(95, 958, 10);
        public static string aW() => (cache[96]) ?? Load(96, 968, 101);
        public static string aw() => (cache[97]) ?? Load(97, 1069, 21);
        public static string aX() => (cache[98]) ?? Load(98, 1090, 16);
        public static string ax() => (cache[99]) ?? Load(99, 1106, 41);
        public static string aY() => (cache[100]) ?? Load(100, 1147, 4);
        public static string ay() => (cache[101]) ?? Load(101, 1151, 37);
        public static string aZ() => (cache[102]) ?? Load(102, 1188, 0);
        public static string az() => (cache[103]) ?? Load(103, 1188, 4);
        public static string BA() => (cache[104]) ?? Load(104, 1192, 4);
        public static string Ba() => (cache[105]) ?? Load(105, 1196, 4);
        public static string BB() => (cache[106]) ?? Load(106, 1200, 4);
        public static string Bb() => (cache[107]) ?? Load(107, 1204, 4);
        public static string BC() => (cache[108]) ?? Load(108, 1208, 4);
        public static string Bc() => (cache[109]) ?? Load(109, 1212, 4);
        public static string BD() => (cache[110]) ?? Load(110, 1216, 4);
        public static string Bd() => (cache[111]) ?? Load(111, 1220, 4);
        public static string BE() => (cache[112]) ?? Load(112, 1224, 4);
        public static string Be() => (cache[113]) ?? Load(113, 1228, 4);
        public static string BF() => (cache[114]) ?? Load(114, 1232, 2);
        public static string Bf() => (cache[115]) ?? Load(115, 1234, 2);
        public static string BG() => (cache[116]) ?? Load(116, 1236, 26);
        public static string Bg() => (cache[117]) ?? Load(117, 1262, 8);
        public static string BH() => (cache[118]) ?? Load(118, 1270, 21);
        public static string Bh() => (cache[119]) ?? Load(119, 1291, 1);
        public static string BI() => (cache[120]) ?? Load(120, 1292, 38);
        public static string Bi() => (cache[121]) ?? Load(121, 1330, 36);
        public static string BJ() => (cache[122]) ?? Load(122, 1366, 4);
        public static string Bj() => (cache[123]) ?? Load(123, 1370, 1);
        public static string BK() => (cache[124]) ?? Load(124, 1371, 13);
        public static string Bk() => (cache[125]) ?? Load(125, 1384, 15);
        public static string BL() => (cache[126]) ?? Load(126, 1399, 4);
        public static string Bl() => (cache[127]) ?? Load(127, 1403, 4);
        public static string BM() => (cache[128]) ?? Load(128, 1407, 107);
        public static string Bm() => (cache[129]) ?? Load(129, 1514, 4);
        public static string BN() => (cache[130]) ?? Load(130, 1518, 4);
        public static string Bn() => (cache[131]) ?? Load(131, 1522, 4);
        public static string BO() => (cache[132]) ?? Load(132, 1526, 4);
        public static string Bo() => (cache[133]) ?? Load(133, 1530, 102);
        public static string BP() => (cache[134]) ?? Load(134, 1632, 4);
        public static string Bp() => (cache[135]) ?? Load(135, 1636, 4);
        public static string BQ() => (cache[136]) ?? Load(136, 1640, 4);
        public static string Bq() => (cache[137]) ?? Load(137, 1644, 4);
        public static string BR() => (cache[138]) ?? Load(138, 1648, 4);
        public static string Br() => (cache[139]) ?? Load(139, 1652, 4);
        public static string BS() => (cache[140]) ?? Load(140, 1656, 4);
        public static string Bs() => (cache[141]) ?? Load(141, 1660, 4);
        public static string BT() => (cache[142]) ?? Load(142, 1664, 4);
        public static string Bt() => (cache[143]) ?? Load(143, 1668, 4);
        public static string BU() => (cache[144]) ?? Load(144, 1672, 4);
        public static string Bu() => (cache[145]) ?? Load(145, 1676, 4);
        public static string BV() => (cache[146]) ?? Load(146, 1680, 4);
        public static string Bv() => (cache[147]) ?? Load(147, 1684, 4);
        public static string BW() => (cache[148]) ?? Load(148, 1688, 4);
        public static string Bw() => (cache[149]) ?? Load(149, 1692, 4);
        public static string BX() => (cache[150]) ?? Load(150, 1696, 4);
        public static string Bx() => (cache[151]) ?? Load(151, 1700, 4);
        public static string BY() => (cache[152]) ?? Load(152, 1704, 24);
        public static string By() => (cache[153]) ?? Load(153, 1728, 23);
        public static string BZ() => (cache[154]) ?? Load(154, 1751, 30);

        private static string Load(int index, int offset, int length)
        {
            var value = Encoding.UTF8.GetString(data, offset, length);
            cache[index] = value;
            return value;
        }

        static bg()
        {
            cache = new string[155];
            data = new byte[] { 235, 253, 225, 137, 220, 202, 206, 216, 203, 207, 196, 200, 200, 192, 132, 214, 207, 203, 200, 214, 204, 203, 207, 157, 250, 157, 130, 135, 130, 151, 213, 219, 238, 171, 192, 167, 188, 185, 185, 161, 162, 237, 239, 245, 166, 169, 200, 204, 201, 207, 245, 246, 232, 246, 210, 242, 178, 247, 245, 242, 249, 243, 245, 247, 134, 142, 200, 153, 135, 140, 152, 152, 144, 134, 192, 150, 135, 148, 196, 131, 149, 142, 150, 157, 222, 215, 136, 149, 151, 211, 131, 133, 132, 146, 149, 152, 234, 163, 169, 186, 238, 161, 163, 237, 169, 166, 185, 225, 160, 181, 165, 168, 191, 242, 246, 176, 186, 167, 237, 237, 226, 183, 179, 153, 147, 129, 151, 157, 24, 29, 28, 123, 103, 105, 106, 108, 116, 106, 0, 73, 66, 85, 72, 68, 76, 82, 80, 74, 74, 77, 80, 78, 70, 65, 88, 71, 95, 83, 71, 70, 126, 121, 110, 76, 125, 76, 100, 120, 108, 104, 32, 122, 38, 67, 101, 113, 123, 59, 37, 57, 50, 63, 76, 105, 97, 51, 45, 49, 54, 101, 113, 118, 5, 25, 12, 0, 0, 8, 31, 77, 3, 17, 5, 65, 3, 31, 20, 10, 8, 15, 29, 29, 94, 22, 18, 93, 6, 27, 21, 24, 4, 87, 27, 7, 35, 44, 33, 39, 47, 35, 108, 43, 45, 49, 45, 97, 41, 41, 40, 60, 116, 9, 61, 52, 43, 39, 14, 56, 33, 38, 60, 37, 6, 54, 32, 61, 138, 150, 136, 133, 142, 233, 222, 204, 207, 198, 211, 129, 155, 135, 136, 133, 241, 222, 193, 255, 204, 222, 209, 216, 193, 147, 141, 145, 154, 151, 240, 192, 248, 234, 252, 224, 225, 225, 172, 176, 162, 175, 160, 214, 239, 227, 240, 237, 186, 166, 184, 181, 190, 215, 249, 244, 245, 251, 228, 177, 171, 183, 184, 181, 185, 128, 129, 153, 158, 138, 136, 161, 135, 130, 132, 136, 136, 128, 162, 151, 155, 150, 157, 138, 222, 194, 220, 209, 210, 186, 158, 135, 151, 155, 157, 145, 132, 170, 164, 186, 238, 242, 236, 128, 146, 247, 224, 179, 163, 165, 177, 172, 182, 191, 177, 183, 185, 255, 175, 168, 162, 163, 191, 163, 162, 164, 244, 157, 4, 25, 30, 29, 14, 78, 66, 73, 2, 107, 14, 19, 16, 18, 8, 5, 84, 84, 76, 25, 106, 87, 89, 29, 65, 71, 66, 84, 87, 90, 19, 70, 42, 123, 105, 123, 111, 98, 105, 121, 103, 113, 32, 114, 99, 115, 119, 37, 50, 72, 72, 74, 49, 79, 76, 78, 59, 51, 113, 99, 115, 55, 121, 124, 25, 24, 1, 7, 9, 67, 76, 30, 13, 67, 20, 9, 3, 71, 20, 12, 25, 15, 13, 11, 27, 12, 92, 30, 19, 29, 30, 30, 2, 87, 22, 16, 106, 47, 45, 42, 33, 43, 41, 41, 108, 37, 52, 56, 54, 46, 55, 42, 55, 50, 43, 54, 108, 55, 42, 62, 99, 50, 38, 50, 103, 58, 36, 97, 155, 198, 199, 198, 216, 194, 218, 197, 198, 215, 210, 192, 205, 211, 207, 205, 222, 214, 220, 208, 223, 210, 216, 213, 214, 219, 212, 221, 196, 193, 221, 209, 239, 202, 219, 169, 205, 204, 216, 219, 162, 199, 214, 211, 166, 213, 225, 230, 245, 237, 253, 235, 231, 159, 241, 244, 252, 245, 230, 252, 254, 243, 240, 252, 132, 141, 140, 155, 139, 137, 153, 159, 142, 195, 147, 149, 132, 139, 151, 145, 137, 159, 144, 156, 136, 206, 157, 139, 145, 192, 131, 133, 130, 132, 151, 129, 190, 184, 187, 189, 189, 188, 191, 185, 177, 160, 179, 181, 181, 189, 183, 177, 185, 180, 187, 182, 232, 235, 189, 171, 177, 144, 184, 167, 181, 148, 144, 189, 75, 93, 110, 91, 79, 66, 73, 98, 68, 69, 83, 68, 82, 7, 25, 5, 22, 27, 116, 92, 80, 88, 72, 85, 18, 14, 16, 29, 22, 99, 77, 69, 111, 43, 53, 41, 34, 47, 79, 101, 99, 109, 110, 100, 106, 39, 57, 37, 54, 59, 75, 124, 111, 106, 121, 115, 113, 118, 48, 44, 54, 59, 52, 65, 3, 6, 13, 73, 83, 79, 64, 77, 50, 2, 25, 13, 9, 6, 0, 42, 28, 29, 11, 28, 10, 95, 65, 93, 94, 83, 32, 16, 15, 27, 27, 20, 46, 7, 45, 39, 41, 59, 36, 109, 127, 99, 108, 97, 15, 52, 18, 44, 62, 62, 55, 121, 99, 127, 112, 125, 27, 32, 27, 52, 47, 119, 105, 117, 134, 139, 225, 218, 239, 218, 200, 196, 205, 131, 157, 129, 228, 206, 208, 214, 206, 201, 221, 216, 211, 159, 217, 211, 214, 214, 212, 145, 211, 214, 198, 217, 243, 165, 193, 231, 248, 238, 224, 228, 230, 163, 197, 249, 246, 170, 195, 234, 246, 244, 245, 251, 190, 252, 243, 249, 247, 189, 195, 244, 231, 226, 241, 251, 137, 142, 161, 135, 136, 128, 175, 130, 134, 134, 131, 193, 219, 199, 200, 197, 188, 139, 139, 217, 195, 223, 208, 221, 162, 129, 159, 151, 159, 155, 145, 213, 247, 235, 228, 233, 130, 170, 186, 168, 174, 227, 253, 225, 234, 231, 148, 183, 181, 189, 177, 181, 187, 145, 189, 176, 183, 243, 237, 241, 155, 182, 189, 187, 103, 74, 65, 71, 14, 30, 28, 96, 67, 74, 78, 1, 117, 83, 77, 73, 86, 107, 74, 86, 88, 86, 80, 88, 18, 113, 81, 66, 83, 91, 93, 91, 111, 78, 112, 125, 107, 97, 104, 104, 102, 75, 105, 102, 110, 79, 109, 98, 114, 59, 41, 41, 86, 118, 123, 117, 50, 39, 42, 35, 44, 37, 92, 124, 13, 3, 72, 93, 84, 91, 86, 89, 54, 11, 5, 65, 20, 2, 7, 10, 8, 31, 17, 23, 25, 95, 21, 14, 82, 31, 17, 3, 17, 18, 6, 85, 62, 35, 41, 39, 110, 46, 34, 109, 3, 21, 9, 97, 32, 46, 40, 32, 122, 56, 57, 55, 126, 55, 51, 49, 54, 115, 120, 101, 118, 16, 22, 124, 132, 139, 237, 209, 222, 192, 222, 217, 130, 202, 212, 129, 199, 212, 132, 232, 234, 143, 152, 214, 204, 159, 213, 211, 146, 218, 196, 194, 150, 216, 198, 220, 237, 226, 230, 232, 226, 175, 234, 226, 240, 238, 225, 245, 168, 213, 205, 195, 220, 187, 240, 252, 255, 251, 249, 239, 178, 247, 245, 242, 250, 246, 230, 240, 153, 203, 200, 139, 151, 155, 137, 158, 194, 129, 149, 149, 198, 136, 138, 137, 131, 219, 216, 159, 145, 147, 144, 146, 133, 201, 208, 146, 131, 131, 212, 134, 162, 164, 186, 189, 238, 160, 190, 237, 164, 177, 161, 166, 171, 162, 170, 177, 191, 191, 248, 182, 176, 255, 184, 180, 161, 184, 254, 144, 128, 158, 140, 148, 68, 11, 105, 127, 103, 119, 12, 72, 90, 87, 69, 79, 85, 78, 75, 75, 26, 88, 80, 76, 80, 84, 28, 84, 65, 19, 83, 68, 66, 23, 71, 93, 101, 121, 124, 39, 111, 122, 104, 126, 90, 49, 54, 53, 78, 53, 50, 48, 91, 77, 91, 40, 86, 73, 95, 44, 74, 69, 89, 85, 82, 86, 66, 86, 39, 33, 56, 46, 42, 38, 58, 53, 36, 46, 48, 85, 43, 55, 80, 51, 30, 24, 28, 27, 58, 30, 20, 8, 19, 94, 22, 16, 27, 30, 24, 12, 106, 99, 12, 1, 15, 25, 108, 43, 48, 34, 45, 36, 53, 110, 23, 46, 51, 43, 40, 60, 58, 127, 124, 57, 51, 62, 49, 54, 51, 51, 116, 55, 211, 223, 205, 218, 142, 206, 216, 141, 137, 147, 216, 249, 232, 200, 132, 213, 219, 201, 217, 212, 219, 203, 217, 207, 146, 192, 213, 197, 150, 222, 218, 149, 254, 227, 225, 250, 174, 255, 229, 232, 225, 230, 186, 161, 229, 232, 224, 224, 249, 187, 184, 240, 240, 249, 249, 239, 224, 246, 244, 177, 240, 229, 251, 248, 202, 159, 128, 140, 206, 161, 173, 161, 194, 150, 142, 136, 146, 199, 140, 128, 155, 159, 157, 139, 141, 209, 141, 137, 210, 211, 215, 214, 214, 149, 155, 141, 234, 168, 164, 168, 167, 162, 191, 237, 226, 162, 178, 164, 230, 166, 178, 164, 179, 183, 185, 187, 178, 186, 242, 176, 182, 178, 164, 188, 185, 184, 178, 155, 69, 11, 15, 68, 65, 64, 90, 10, 2, 74, 78, 69, 67, 95, 30, 5, 78, 83, 93, 25, 76, 90, 95, 82, 64, 87, 89, 95, 81, 23, 67, 84, 121, 43, 102, 102, 122, 47, 111, 97, 109, 112, 101, 101, 38, 119, 118, 106, 106, 126, 106, 117, 103, 49, 60, 75, 123, 119, 117, 126, 54, 115, 117, 97, 11, 75, 1, 26, 78, 31, 30, 8, 17, 6, 14, 21, 70, 5, 17, 17, 90, 21, 29, 28, 26, 12, 92, 15, 23, 17, 5, 24, 26, 19, 29, 27, 45, 107, 60, 38, 110, 63, 32, 44, 59, 109, 45, 49, 114, 49, 46, 53, 63, 60, 53, 51, 46, 62, 49, 55, 34, 49, 4, 57, 51, 119, 61, 59, 206, 206, 208, 137, 222, 192, 197, 195, 214, 208, 128, 213, 201, 135, 192, 196, 206, 218, 152, 219, 219, 198, 211, 211, 214, 147, 196, 217, 211, 151, 215, 212, 248, 253, 237, 237, 174, 237, 245, 249, 231, 240, 186, 161, 242, 239, 225, 165, 252, 242, 244, 252, 190, 246, 239, 189, 244, 225, 241, 246, 251, 242, 250, 225, 143, 143, 200, 134, 128, 207, 152, 133, 135, 195, 132, 136, 149, 140, 196, 138, 136, 219, 143, 152, 141, 223, 159, 136, 134, 211, 131, 153, 153, 133, 128, 219, 185, 164, 189, 167, 163, 191, 248, 172, 163, 175, 161, 182, 179, 171, 165, 178, 169, 180, 175, 173, 170, 168, 179, 174, 190, 163, 179, 188, 176, 165, 177, 176, 89, 64, 65, 89, 89, 70, 72, 72, 87, 86, 73, 69, 75, 65, 86, 68, 73, 79, 65, 73, 77, 86, 88, 69, 66, 87, 89, 95, 91, 82, 64, 84, 122, 101, 103, 125, 100, 122, 98, 102, 34, 118, 110, 115, 99, 102, 96, 100, 120, 119, 125, 57, 124, 102, 104, 120, 97, 51, 113, 101, 54, 60, 36, 109, 58, 25, 7, 14, 28, 14, 1, 77, 7, 13, 4, 65, 5, 8, 0, 0, 90, 29, 23, 12, 16, 27, 82, 53, 27, 24, 6, 24, 5, 30, 27, 27, 103, 45, 41, 36, 39, 35, 53, 109, 106, 10, 13, 10, 14, 103, 44, 32, 59, 63, 61, 43, 119 };
            for (var i = 0; i < data.Length; i++)
            {
                data[i] = (byte)(data[i] ^ i ^ 170);
            }
        }

        internal static byte[] data;

        internal static string[] cache;
    }
}

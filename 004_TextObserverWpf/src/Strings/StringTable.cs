/*
 * Serves 355 strings out of one shared UTF-8 byte buffer. Each StringN accessor names a fixed
 * slice of EncodedData and turns it into a string only the first time it is asked for. Every
 * accessor sends a miss to Decode, which converts the slice and stores the result in Cache under
 * the accessor's own index, so later calls return that same instance without reading the bytes
 * again. The slices are laid end to end: each offset equals the previous accessor's offset plus
 * its length, running from byte 0 to byte 6388 with no gap or overlap. Both static arrays must be
 * assigned before the first accessor runs, with Cache holding at least 355 slots and EncodedData
 * at least 6388 bytes; a slot that is already non-null is returned as is, without decoding.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace TextObserver.Wpf
{
    [StructLayout(LayoutKind.Auto, CharSet=CharSet.Auto)]
    internal partial class StringTable
    {
        /// <summary>
        /// Concatenated UTF-8 bytes for every string, read only by Decode through an offset and a
        /// byte count. The highest slice is String354's (6310 plus 78), so the array must hold at
        /// least 6388 bytes or GetString throws ArgumentOutOfRangeException for that accessor. If
        /// the field is still null when a slot is first decoded, GetString throws
        /// ArgumentNullException.
        /// </summary>
        internal static byte[] EncodedData;
        /// <summary>
        /// Memo of decoded strings, where slot n belongs to StringN and stays null until that
        /// accessor first misses. Indexes run up to 354, so the array needs at least 355 entries.
        /// If Cache itself is null, every accessor throws NullReferenceException at its read.
        /// Because the field is static, one decoded string is shared by all callers.
        /// </summary>
        internal static string[] Cache;
        /// <summary>
        /// Decodes length bytes starting at offset and stores the result under index before
        /// returning it, so the caller's next null-coalescing read finds it. The index must be the
        /// same slot the accessor reads; otherwise that read keeps missing, every call decodes
        /// again, and another string's slot gets overwritten.
        /// </summary>
        private static string Decode(int index, int offset, int length)
        {
            // Length counts bytes, not characters. A slice holding multi-byte UTF-8 sequences
            // yields fewer characters than its length. Encoding.UTF8 replaces invalid sequences
            // with U+FFFD instead of throwing.
            string value = Encoding.UTF8.GetString(EncodedData, offset, length);
            // Stored before returning, so the value is cached even if the caller discards it.
            // There is no lock: concurrent first calls can both reach this store, and the later
            // write replaces a string with equal content.
            Cache[index] = value;
            // On a first call this result is also the value of the accessor's ?? expression; every
            // later call returns the stored reference.
            return value;
        }
        /// <summary>
        /// Read-through pattern used by every accessor: the ?? operator returns the cached slot
        /// when it is set, and otherwise Decode fills it. String0 covers bytes 0 through 74 (offset
        /// 0, length 75), so String1 starts at 75.
        /// </summary>
        public static string String0() => Cache[0] ?? Decode(0, 0, 75);
        /// <summary>
        /// 75 plus 35 gives 110, the offset of String2. Adding or resizing an entry must keep this
        /// offset-plus-length chain, or every later slice shifts onto the wrong bytes.
        /// </summary>
        public static string String1() => Cache[1] ?? Decode(1, 75, 35);
        /// <summary>
        /// 113 bytes, among the longer slices; 110 plus 113 puts String3 at 223.
        /// </summary>
        public static string String2() => Cache[2] ?? Decode(2, 110, 113);
        public static string String3() => Cache[3] ?? Decode(3, 223, 18);
        public static string String4() => Cache[4] ?? Decode(4, 241, 25);
        /// <summary>
        /// A one-byte slice always gives a one-character string: either the ASCII character or
        /// U+FFFD when the byte is not valid alone. String6 starts right after it at 267, then
        /// String7 at 268.
        /// </summary>
        public static string String5() => Cache[5] ?? Decode(5, 266, 1);
        public static string String6() => Cache[6] ?? Decode(6, 267, 1);
        public static string String7() => Cache[7] ?? Decode(7, 268, 7);
        public static string String8() => Cache[8] ?? Decode(8, 275, 1);
        public static string String9() => Cache[9] ?? Decode(9, 276, 24);
        /// <summary>
        /// 300 plus 6 gives 306 for String11, and 306 plus 10 gives 316 for String12.
        /// </summary>
        public static string String10() => Cache[10] ?? Decode(10, 300, 6);
        public static string String11() => Cache[11] ?? Decode(11, 306, 10);
        public static string String12() => Cache[12] ?? Decode(12, 316, 11);
        public static string String13() => Cache[13] ?? Decode(13, 327, 14);
        public static string String14() => Cache[14] ?? Decode(14, 341, 13);
        public static string String15() => Cache[15] ?? Decode(15, 354, 16);
        public static string String16() => Cache[16] ?? Decode(16, 370, 9);
        public static string String17() => Cache[17] ?? Decode(17, 379, 15);
        public static string String18() => Cache[18] ?? Decode(18, 394, 16);
        public static string String19() => Cache[19] ?? Decode(19, 410, 5);
        public static string String20() => Cache[20] ?? Decode(20, 415, 6);
        public static string String21() => Cache[21] ?? Decode(21, 421, 29);
        public static string String22() => Cache[22] ?? Decode(22, 450, 38);
        public static string String23() => Cache[23] ?? Decode(23, 488, 53);
        /// <summary>
        /// Two-byte slices at 541 and 543 can decode to two ASCII characters or to one character
        /// from a two-byte sequence, so the character count may be 1 or 2.
        /// </summary>
        public static string String24() => Cache[24] ?? Decode(24, 541, 2);
        public static string String25() => Cache[25] ?? Decode(25, 543, 2);
        public static string String26() => Cache[26] ?? Decode(26, 545, 15);
        public static string String27() => Cache[27] ?? Decode(27, 560, 24);
        public static string String28() => Cache[28] ?? Decode(28, 584, 12);
        public static string String29() => Cache[29] ?? Decode(29, 596, 23);
        public static string String30() => Cache[30] ?? Decode(30, 619, 5);
        public static string String31() => Cache[31] ?? Decode(31, 624, 6);
        /// <summary>
        /// 630 plus 6 is 636, where String33 begins.
        /// </summary>
        public static string String32() => Cache[32] ?? Decode(32, 630, 6);
        public static string String33() => Cache[33] ?? Decode(33, 636, 8);
        public static string String34() => Cache[34] ?? Decode(34, 644, 17);
        public static string String35() => Cache[35] ?? Decode(35, 661, 12);
        public static string String36() => Cache[36] ?? Decode(36, 673, 12);
        public static string String37() => Cache[37] ?? Decode(37, 685, 5);
        public static string String38() => Cache[38] ?? Decode(38, 690, 6);
        public static string String39() => Cache[39] ?? Decode(39, 696, 7);
        public static string String40() => Cache[40] ?? Decode(40, 703, 9);
        public static string String41() => Cache[41] ?? Decode(41, 712, 7);
        public static string String42() => Cache[42] ?? Decode(42, 719, 10);
        /// <summary>
        /// 67 bytes starting at 729 end at 795, so String44 starts at 796.
        /// </summary>
        public static string String43() => Cache[43] ?? Decode(43, 729, 67);
        public static string String44() => Cache[44] ?? Decode(44, 796, 18);
        public static string String45() => Cache[45] ?? Decode(45, 814, 21);
        public static string String46() => Cache[46] ?? Decode(46, 835, 7);
        public static string String47() => Cache[47] ?? Decode(47, 842, 11);
        public static string String48() => Cache[48] ?? Decode(48, 853, 8);
        public static string String49() => Cache[49] ?? Decode(49, 861, 11);
        public static string String50() => Cache[50] ?? Decode(50, 872, 11);
        public static string String51() => Cache[51] ?? Decode(51, 883, 14);
        public static string String52() => Cache[52] ?? Decode(52, 897, 7);
        public static string String53() => Cache[53] ?? Decode(53, 904, 18);
        public static string String54() => Cache[54] ?? Decode(54, 922, 25);
        /// <summary>
        /// 947 plus 43 gives 990, and String56's 49 bytes then reach 1039.
        /// </summary>
        public static string String55() => Cache[55] ?? Decode(55, 947, 43);
        public static string String56() => Cache[56] ?? Decode(56, 990, 49);
        public static string String57() => Cache[57] ?? Decode(57, 1039, 8);
        public static string String58() => Cache[58] ?? Decode(58, 1047, 4);
        public static string String59() => Cache[59] ?? Decode(59, 1051, 5);
        public static string String60() => Cache[60] ?? Decode(60, 1056, 10);
        public static string String61() => Cache[61] ?? Decode(61, 1066, 14);
        public static string String62() => Cache[62] ?? Decode(62, 1080, 34);
        public static string String63() => Cache[63] ?? Decode(63, 1114, 35);
        public static string String64() => Cache[64] ?? Decode(64, 1149, 2);
        public static string String65() => Cache[65] ?? Decode(65, 1151, 7);
        public static string String66() => Cache[66] ?? Decode(66, 1158, 12);
        public static string String67() => Cache[67] ?? Decode(67, 1170, 18);
        public static string String68() => Cache[68] ?? Decode(68, 1188, 24);
        public static string String69() => Cache[69] ?? Decode(69, 1212, 17);
        public static string String70() => Cache[70] ?? Decode(70, 1229, 15);
        public static string String71() => Cache[71] ?? Decode(71, 1244, 24);
        /// <summary>
        /// 1268 plus 25 is 1293, the offset of String73.
        /// </summary>
        public static string String72() => Cache[72] ?? Decode(72, 1268, 25);
        public static string String73() => Cache[73] ?? Decode(73, 1293, 10);
        public static string String74() => Cache[74] ?? Decode(74, 1303, 11);
        public static string String75() => Cache[75] ?? Decode(75, 1314, 5);
        public static string String76() => Cache[76] ?? Decode(76, 1319, 6);
        public static string String77() => Cache[77] ?? Decode(77, 1325, 1);
        public static string String78() => Cache[78] ?? Decode(78, 1326, 2);
        public static string String79() => Cache[79] ?? Decode(79, 1328, 59);
        public static string String80() => Cache[80] ?? Decode(80, 1387, 1);
        public static string String81() => Cache[81] ?? Decode(81, 1388, 46);
        /// <summary>
        /// 1434 plus 22 gives 1456 for String83.
        /// </summary>
        public static string String82() => Cache[82] ?? Decode(82, 1434, 22);
        public static string String83() => Cache[83] ?? Decode(83, 1456, 33);
        public static string String84() => Cache[84] ?? Decode(84, 1489, 5);
        public static string String85() => Cache[85] ?? Decode(85, 1494, 67);
        public static string String86() => Cache[86] ?? Decode(86, 1561, 38);
        public static string String87() => Cache[87] ?? Decode(87, 1599, 30);
        public static string String88() => Cache[88] ?? Decode(88, 1629, 25);
        public static string String89() => Cache[89] ?? Decode(89, 1654, 33);
        public static string String90() => Cache[90] ?? Decode(90, 1687, 25);
        public static string String91() => Cache[91] ?? Decode(91, 1712, 2);
        public static string String92() => Cache[92] ?? Decode(92, 1714, 45);
        public static string String93() => Cache[93] ?? Decode(93, 1759, 5);
        public static string String94() => Cache[94] ?? Decode(94, 1764, 9);
        /// <summary>
        /// Length 0 yields an empty string without reading any byte. An empty string is not null,
        /// so it is cached and later calls skip Decode. String96 starts at the same offset, 1773,
        /// because this slice takes up no room.
        /// </summary>
        public static string String95() => Cache[95] ?? Decode(95, 1773, 0);
        public static string String96() => Cache[96] ?? Decode(96, 1773, 8);
        public static string String97() => Cache[97] ?? Decode(97, 1781, 11);
        public static string String98() => Cache[98] ?? Decode(98, 1792, 16);
        public static string String99() => Cache[99] ?? Decode(99, 1808, 31);
        /// <summary>
        /// 1839 plus 27 is 1866, where String101 starts.
        /// </summary>
        public static string String100() => Cache[100] ?? Decode(100, 1839, 27);
        public static string String101() => Cache[101] ?? Decode(101, 1866, 26);
        public static string String102() => Cache[102] ?? Decode(102, 1892, 4);
        public static string String103() => Cache[103] ?? Decode(103, 1896, 23);
        public static string String104() => Cache[104] ?? Decode(104, 1919, 4);
        public static string String105() => Cache[105] ?? Decode(105, 1923, 27);
        public static string String106() => Cache[106] ?? Decode(106, 1950, 19);
        public static string String107() => Cache[107] ?? Decode(107, 1969, 28);
        public static string String108() => Cache[108] ?? Decode(108, 1997, 13);
        public static string String109() => Cache[109] ?? Decode(109, 2010, 18);
        public static string String110() => Cache[110] ?? Decode(110, 2028, 15);
        public static string String111() => Cache[111] ?? Decode(111, 2043, 20);
        /// <summary>
        /// 2063 plus 53 gives 2116 for String113.
        /// </summary>
        public static string String112() => Cache[112] ?? Decode(112, 2063, 53);
        public static string String113() => Cache[113] ?? Decode(113, 2116, 7);
        public static string String114() => Cache[114] ?? Decode(114, 2123, 9);
        public static string String115() => Cache[115] ?? Decode(115, 2132, 17);
        public static string String116() => Cache[116] ?? Decode(116, 2149, 23);
        public static string String117() => Cache[117] ?? Decode(117, 2172, 6);
        public static string String118() => Cache[118] ?? Decode(118, 2178, 9);
        public static string String119() => Cache[119] ?? Decode(119, 2187, 7);
        public static string String120() => Cache[120] ?? Decode(120, 2194, 8);
        public static string String121() => Cache[121] ?? Decode(121, 2202, 9);
        /// <summary>
        /// 2211 plus 10 gives 2221, where String123 starts.
        /// </summary>
        public static string String122() => Cache[122] ?? Decode(122, 2211, 10);
        public static string String123() => Cache[123] ?? Decode(123, 2221, 12);
        public static string String124() => Cache[124] ?? Decode(124, 2233, 17);
        public static string String125() => Cache[125] ?? Decode(125, 2250, 4);
        public static string String126() => Cache[126] ?? Decode(126, 2254, 7);
        public static string String127() => Cache[127] ?? Decode(127, 2261, 4);
        public static string String128() => Cache[128] ?? Decode(128, 2265, 5);
        public static string String129() => Cache[129] ?? Decode(129, 2270, 6);
        public static string String130() => Cache[130] ?? Decode(130, 2276, 5);
        public static string String131() => Cache[131] ?? Decode(131, 2281, 6);
        /// <summary>
        /// 2287 plus 9 is 2296, the start of String133.
        /// </summary>
        public static string String132() => Cache[132] ?? Decode(132, 2287, 9);
        public static string String133() => Cache[133] ?? Decode(133, 2296, 23);
        public static string String134() => Cache[134] ?? Decode(134, 2319, 25);
        public static string String135() => Cache[135] ?? Decode(135, 2344, 36);
        public static string String136() => Cache[136] ?? Decode(136, 2380, 9);
        public static string String137() => Cache[137] ?? Decode(137, 2389, 15);
        public static string String138() => Cache[138] ?? Decode(138, 2404, 17);
        public static string String139() => Cache[139] ?? Decode(139, 2421, 21);
        public static string String140() => Cache[140] ?? Decode(140, 2442, 24);
        public static string String141() => Cache[141] ?? Decode(141, 2466, 42);
        public static string String142() => Cache[142] ?? Decode(142, 2508, 51);
        public static string String143() => Cache[143] ?? Decode(143, 2559, 5);
        /// <summary>
        /// 55 bytes from 2564 end at 2618, so String145 starts at 2619.
        /// </summary>
        public static string String144() => Cache[144] ?? Decode(144, 2564, 55);
        public static string String145() => Cache[145] ?? Decode(145, 2619, 2);
        public static string String146() => Cache[146] ?? Decode(146, 2621, 3);
        /// <summary>
        /// One byte at 2624 sits between a three-byte slice ending at 2623 and String148 starting
        /// at 2625.
        /// </summary>
        public static string String147() => Cache[147] ?? Decode(147, 2624, 1);
        public static string String148() => Cache[148] ?? Decode(148, 2625, 11);
        public static string String149() => Cache[149] ?? Decode(149, 2636, 18);
        public static string String150() => Cache[150] ?? Decode(150, 2654, 22);
        public static string String151() => Cache[151] ?? Decode(151, 2676, 20);
        /// <summary>
        /// 2696 plus 11 gives 2707 for String153.
        /// </summary>
        public static string String152() => Cache[152] ?? Decode(152, 2696, 11);
        public static string String153() => Cache[153] ?? Decode(153, 2707, 15);
        public static string String154() => Cache[154] ?? Decode(154, 2722, 7);
        public static string String155() => Cache[155] ?? Decode(155, 2729, 8);
        public static string String156() => Cache[156] ?? Decode(156, 2737, 12);
        public static string String157() => Cache[157] ?? Decode(157, 2749, 6);
        public static string String158() => Cache[158] ?? Decode(158, 2755, 8);
        public static string String159() => Cache[159] ?? Decode(159, 2763, 10);
        public static string String160() => Cache[160] ?? Decode(160, 2773, 19);
        public static string String161() => Cache[161] ?? Decode(161, 2792, 14);
        public static string String162() => Cache[162] ?? Decode(162, 2806, 23);
        public static string String163() => Cache[163] ?? Decode(163, 2829, 17);
        public static string String164() => Cache[164] ?? Decode(164, 2846, 21);
        public static string String165() => Cache[165] ?? Decode(165, 2867, 20);
        public static string String166() => Cache[166] ?? Decode(166, 2887, 24);
        public static string String167() => Cache[167] ?? Decode(167, 2911, 16);
        public static string String168() => Cache[168] ?? Decode(168, 2927, 20);
        public static string String169() => Cache[169] ?? Decode(169, 2947, 16);
        public static string String170() => Cache[170] ?? Decode(170, 2963, 21);
        public static string String171() => Cache[171] ?? Decode(171, 2984, 26);
        /// <summary>
        /// 3010 plus 31 gives 3041 for String173.
        /// </summary>
        public static string String172() => Cache[172] ?? Decode(172, 3010, 31);
        public static string String173() => Cache[173] ?? Decode(173, 3041, 24);
        public static string String174() => Cache[174] ?? Decode(174, 3065, 31);
        public static string String175() => Cache[175] ?? Decode(175, 3096, 8);
        public static string String176() => Cache[176] ?? Decode(176, 3104, 7);
        public static string String177() => Cache[177] ?? Decode(177, 3111, 9);
        public static string String178() => Cache[178] ?? Decode(178, 3120, 3);
        public static string String179() => Cache[179] ?? Decode(179, 3123, 5);
        public static string String180() => Cache[180] ?? Decode(180, 3128, 5);
        public static string String181() => Cache[181] ?? Decode(181, 3133, 12);
        public static string String182() => Cache[182] ?? Decode(182, 3145, 4);
        public static string String183() => Cache[183] ?? Decode(183, 3149, 3);
        public static string String184() => Cache[184] ?? Decode(184, 3152, 3);
        public static string String185() => Cache[185] ?? Decode(185, 3155, 29);
        public static string String186() => Cache[186] ?? Decode(186, 3184, 3);
        /// <summary>
        /// 3187 plus 31 reaches 3218, the offset of String188.
        /// </summary>
        public static string String187() => Cache[187] ?? Decode(187, 3187, 31);
        public static string String188() => Cache[188] ?? Decode(188, 3218, 11);
        public static string String189() => Cache[189] ?? Decode(189, 3229, 1);
        public static string String190() => Cache[190] ?? Decode(190, 3230, 15);
        public static string String191() => Cache[191] ?? Decode(191, 3245, 63);
        public static string String192() => Cache[192] ?? Decode(192, 3308, 7);
        public static string String193() => Cache[193] ?? Decode(193, 3315, 7);
        public static string String194() => Cache[194] ?? Decode(194, 3322, 18);
        public static string String195() => Cache[195] ?? Decode(195, 3340, 34);
        public static string String196() => Cache[196] ?? Decode(196, 3374, 17);
        public static string String197() => Cache[197] ?? Decode(197, 3391, 29);
        /// <summary>
        /// String198 covers 70 bytes, 3420 through 3489, so String199 begins at 3490.
        /// </summary>
        public static string String198() => Cache[198] ?? Decode(198, 3420, 70);
        public static string String199() => Cache[199] ?? Decode(199, 3490, 21);
        public static string String200() => Cache[200] ?? Decode(200, 3511, 60);
        public static string String201() => Cache[201] ?? Decode(201, 3571, 8);
        public static string String202() => Cache[202] ?? Decode(202, 3579, 20);
        public static string String203() => Cache[203] ?? Decode(203, 3599, 28);
        public static string String204() => Cache[204] ?? Decode(204, 3627, 30);
        public static string String205() => Cache[205] ?? Decode(205, 3657, 4);
        public static string String206() => Cache[206] ?? Decode(206, 3661, 58);
        public static string String207() => Cache[207] ?? Decode(207, 3719, 8);
        public static string String208() => Cache[208] ?? Decode(208, 3727, 63);
        public static string String209() => Cache[209] ?? Decode(209, 3790, 9);
        public static string String210() => Cache[210] ?? Decode(210, 3799, 62);
        public static string String211() => Cache[211] ?? Decode(211, 3861, 20);
        /// <summary>
        /// 3881 plus 19 gives 3900 for String213.
        /// </summary>
        public static string String212() => Cache[212] ?? Decode(212, 3881, 19);
        public static string String213() => Cache[213] ?? Decode(213, 3900, 27);
        public static string String214() => Cache[214] ?? Decode(214, 3927, 34);
        public static string String215() => Cache[215] ?? Decode(215, 3961, 15);
        public static string String216() => Cache[216] ?? Decode(216, 3976, 15);
        public static string String217() => Cache[217] ?? Decode(217, 3991, 4);
        public static string String218() => Cache[218] ?? Decode(218, 3995, 5);
        public static string String219() => Cache[219] ?? Decode(219, 4000, 5);
        public static string String220() => Cache[220] ?? Decode(220, 4005, 2);
        public static string String221() => Cache[221] ?? Decode(221, 4007, 10);
        public static string String222() => Cache[222] ?? Decode(222, 4017, 16);
        public static string String223() => Cache[223] ?? Decode(223, 4033, 22);
        public static string String224() => Cache[224] ?? Decode(224, 4055, 23);
        public static string String225() => Cache[225] ?? Decode(225, 4078, 27);
        public static string String226() => Cache[226] ?? Decode(226, 4105, 7);
        public static string String227() => Cache[227] ?? Decode(227, 4112, 23);
        public static string String228() => Cache[228] ?? Decode(228, 4135, 20);
        public static string String229() => Cache[229] ?? Decode(229, 4155, 6);
        public static string String230() => Cache[230] ?? Decode(230, 4161, 18);
        /// <summary>
        /// Two consecutive one-byte slices at 4179 and 4180 put String233 at 4181.
        /// </summary>
        public static string String231() => Cache[231] ?? Decode(231, 4179, 1);
        public static string String232() => Cache[232] ?? Decode(232, 4180, 1);
        public static string String233() => Cache[233] ?? Decode(233, 4181, 14);
        public static string String234() => Cache[234] ?? Decode(234, 4195, 14);
        public static string String235() => Cache[235] ?? Decode(235, 4209, 13);
        public static string String236() => Cache[236] ?? Decode(236, 4222, 16);
        public static string String237() => Cache[237] ?? Decode(237, 4238, 9);
        public static string String238() => Cache[238] ?? Decode(238, 4247, 2);
        public static string String239() => Cache[239] ?? Decode(239, 4249, 3);
        public static string String240() => Cache[240] ?? Decode(240, 4252, 1);
        public static string String241() => Cache[241] ?? Decode(241, 4253, 4);
        /// <summary>
        /// 4257 plus 11 gives 4268 for String243.
        /// </summary>
        public static string String242() => Cache[242] ?? Decode(242, 4257, 11);
        public static string String243() => Cache[243] ?? Decode(243, 4268, 12);
        public static string String244() => Cache[244] ?? Decode(244, 4280, 7);
        public static string String245() => Cache[245] ?? Decode(245, 4287, 6);
        public static string String246() => Cache[246] ?? Decode(246, 4293, 10);
        public static string String247() => Cache[247] ?? Decode(247, 4303, 10);
        public static string String248() => Cache[248] ?? Decode(248, 4313, 12);
        public static string String249() => Cache[249] ?? Decode(249, 4325, 15);
        public static string String250() => Cache[250] ?? Decode(250, 4340, 5);
        public static string String251() => Cache[251] ?? Decode(251, 4345, 6);
        public static string String252() => Cache[252] ?? Decode(252, 4351, 9);
        public static string String253() => Cache[253] ?? Decode(253, 4360, 10);
        public static string String254() => Cache[254] ?? Decode(254, 4370, 7);
        public static string String255() => Cache[255] ?? Decode(255, 4377, 13);
        public static string String256() => Cache[256] ?? Decode(256, 4390, 6);
        public static string String257() => Cache[257] ?? Decode(257, 4396, 8);
        public static string String258() => Cache[258] ?? Decode(258, 4404, 11);
        public static string String259() => Cache[259] ?? Decode(259, 4415, 14);
        public static string String260() => Cache[260] ?? Decode(260, 4429, 6);
        public static string String261() => Cache[261] ?? Decode(261, 4435, 7);
        /// <summary>
        /// 66 bytes from 4442 end at 4507; String263 then takes 79 bytes from 4508, reaching 4587.
        /// </summary>
        public static string String262() => Cache[262] ?? Decode(262, 4442, 66);
        public static string String263() => Cache[263] ?? Decode(263, 4508, 79);
        public static string String264() => Cache[264] ?? Decode(264, 4587, 9);
        public static string String265() => Cache[265] ?? Decode(265, 4596, 6);
        public static string String266() => Cache[266] ?? Decode(266, 4602, 20);
        public static string String267() => Cache[267] ?? Decode(267, 4622, 5);
        public static string String268() => Cache[268] ?? Decode(268, 4627, 16);
        public static string String269() => Cache[269] ?? Decode(269, 4643, 18);
        public static string String270() => Cache[270] ?? Decode(270, 4661, 21);
        public static string String271() => Cache[271] ?? Decode(271, 4682, 5);
        /// <summary>
        /// 4687 plus 14 is 4701, the offset of String273.
        /// </summary>
        public static string String272() => Cache[272] ?? Decode(272, 4687, 14);
        public static string String273() => Cache[273] ?? Decode(273, 4701, 8);
        public static string String274() => Cache[274] ?? Decode(274, 4709, 6);
        public static string String275() => Cache[275] ?? Decode(275, 4715, 9);
        public static string String276() => Cache[276] ?? Decode(276, 4724, 17);
        public static string String277() => Cache[277] ?? Decode(277, 4741, 22);
        public static string String278() => Cache[278] ?? Decode(278, 4763, 27);
        public static string String279() => Cache[279] ?? Decode(279, 4790, 24);
        public static string String280() => Cache[280] ?? Decode(280, 4814, 30);
        public static string String281() => Cache[281] ?? Decode(281, 4844, 10);
        public static string String282() => Cache[282] ?? Decode(282, 4854, 18);
        /// <summary>
        /// Three two-byte slices back to back at 4872, 4874 and 4876 put String286 at 4878.
        /// </summary>
        public static string String283() => Cache[283] ?? Decode(283, 4872, 2);
        public static string String284() => Cache[284] ?? Decode(284, 4874, 2);
        public static string String285() => Cache[285] ?? Decode(285, 4876, 2);
        public static string String286() => Cache[286] ?? Decode(286, 4878, 8);
        public static string String287() => Cache[287] ?? Decode(287, 4886, 4);
        public static string String288() => Cache[288] ?? Decode(288, 4890, 3);
        /// <summary>
        /// String289 and String290 hold the two longest slices, 114 and 121 bytes. 4893 plus 114 is
        /// 5007, and 5007 plus 121 is 5128.
        /// </summary>
        public static string String289() => Cache[289] ?? Decode(289, 4893, 114);
        public static string String290() => Cache[290] ?? Decode(290, 5007, 121);
        public static string String291() => Cache[291] ?? Decode(291, 5128, 10);
        public static string String292() => Cache[292] ?? Decode(292, 5138, 4);
        public static string String293() => Cache[293] ?? Decode(293, 5142, 5);
        public static string String294() => Cache[294] ?? Decode(294, 5147, 7);
        public static string String295() => Cache[295] ?? Decode(295, 5154, 11);
        public static string String296() => Cache[296] ?? Decode(296, 5165, 6);
        public static string String297() => Cache[297] ?? Decode(297, 5171, 16);
        public static string String298() => Cache[298] ?? Decode(298, 5187, 17);
        public static string String299() => Cache[299] ?? Decode(299, 5204, 2);
        public static string String300() => Cache[300] ?? Decode(300, 5206, 18);
        public static string String301() => Cache[301] ?? Decode(301, 5224, 29);
        public static string String302() => Cache[302] ?? Decode(302, 5253, 26);
        public static string String303() => Cache[303] ?? Decode(303, 5279, 22);
        public static string String304() => Cache[304] ?? Decode(304, 5301, 4);
        /// <summary>
        /// Single-byte slices at 5305 and 5306 leave String307 starting at 5307.
        /// </summary>
        public static string String305() => Cache[305] ?? Decode(305, 5305, 1);
        public static string String306() => Cache[306] ?? Decode(306, 5306, 1);
        public static string String307() => Cache[307] ?? Decode(307, 5307, 14);
        public static string String308() => Cache[308] ?? Decode(308, 5321, 21);
        public static string String309() => Cache[309] ?? Decode(309, 5342, 6);
        public static string String310() => Cache[310] ?? Decode(310, 5348, 17);
        public static string String311() => Cache[311] ?? Decode(311, 5365, 15);
        /// <summary>
        /// 5380 plus 28 gives 5408 for String313.
        /// </summary>
        public static string String312() => Cache[312] ?? Decode(312, 5380, 28);
        public static string String313() => Cache[313] ?? Decode(313, 5408, 34);
        public static string String314() => Cache[314] ?? Decode(314, 5442, 4);
        public static string String315() => Cache[315] ?? Decode(315, 5446, 20);
        public static string String316() => Cache[316] ?? Decode(316, 5466, 12);
        public static string String317() => Cache[317] ?? Decode(317, 5478, 20);
        public static string String318() => Cache[318] ?? Decode(318, 5498, 58);
        public static string String319() => Cache[319] ?? Decode(319, 5556, 14);
        public static string String320() => Cache[320] ?? Decode(320, 5570, 20);
        public static string String321() => Cache[321] ?? Decode(321, 5590, 5);
        public static string String322() => Cache[322] ?? Decode(322, 5595, 5);
        public static string String323() => Cache[323] ?? Decode(323, 5600, 23);
        public static string String324() => Cache[324] ?? Decode(324, 5623, 33);
        /// <summary>
        /// 91 bytes from 5656 end at 5746, so String326 starts at 5747.
        /// </summary>
        public static string String325() => Cache[325] ?? Decode(325, 5656, 91);
        public static string String326() => Cache[326] ?? Decode(326, 5747, 19);
        public static string String327() => Cache[327] ?? Decode(327, 5766, 25);
        public static string String328() => Cache[328] ?? Decode(328, 5791, 12);
        public static string String329() => Cache[329] ?? Decode(329, 5803, 20);
        public static string String330() => Cache[330] ?? Decode(330, 5823, 31);
        public static string String331() => Cache[331] ?? Decode(331, 5854, 33);
        /// <summary>
        /// 5887 plus 5 gives 5892 for String333.
        /// </summary>
        public static string String332() => Cache[332] ?? Decode(332, 5887, 5);
        public static string String333() => Cache[333] ?? Decode(333, 5892, 6);
        public static string String334() => Cache[334] ?? Decode(334, 5898, 26);
        public static string String335() => Cache[335] ?? Decode(335, 5924, 37);
        public static string String336() => Cache[336] ?? Decode(336, 5961, 10);
        public static string String337() => Cache[337] ?? Decode(337, 5971, 6);
        public static string String338() => Cache[338] ?? Decode(338, 5977, 7);
        /// <summary>
        /// 5984 plus 60 gives 6044 for String340.
        /// </summary>
        public static string String339() => Cache[339] ?? Decode(339, 5984, 60);
        public static string String340() => Cache[340] ?? Decode(340, 6044, 2);
        public static string String341() => Cache[341] ?? Decode(341, 6046, 32);
        public static string String342() => Cache[342] ?? Decode(342, 6078, 12);
        public static string String343() => Cache[343] ?? Decode(343, 6090, 14);
        public static string String344() => Cache[344] ?? Decode(344, 6104, 16);
        public static string String345() => Cache[345] ?? Decode(345, 6120, 15);
        public static string String346() => Cache[346] ?? Decode(346, 6135, 19);
        public static string String347() => Cache[347] ?? Decode(347, 6154, 11);
        /// <summary>
        /// One byte at 6165 and two bytes at 6166 put String350 at 6168.
        /// </summary>
        public static string String348() => Cache[348] ?? Decode(348, 6165, 1);
        public static string String349() => Cache[349] ?? Decode(349, 6166, 2);
        public static string String350() => Cache[350] ?? Decode(350, 6168, 58);
        public static string String351() => Cache[351] ?? Decode(351, 6226, 7);
        public static string String352() => Cache[352] ?? Decode(352, 6233, 8);
        /// <summary>
        /// 6241 plus 69 gives 6310 for String354.
        /// </summary>
        public static string String353() => Cache[353] ?? Decode(353, 6241, 69);
        /// <summary>
        /// The last accessor covers 6310 plus 78, ending at byte 6388, which is the minimum length
        /// of EncodedData. A new string appended here would take offset 6388 and index 355, and
        /// Cache would need 356 slots.
        /// </summary>
        public static string String354() => Cache[354] ?? Decode(354, 6310, 78);
    }
}

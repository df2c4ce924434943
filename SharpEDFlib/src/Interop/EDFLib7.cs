/*
 * Declares unmanaged mirrors of a native EDF library's file header, per-signal header and error
 * codes, plus two pointer-based delegate shapes for setting text properties. Header holds the
 * file-wide fields, then signalparam, a block of 640 SignalHeader values laid end to end, so the
 * whole struct can be passed by pointer and filled in one piece. Both structs use the default
 * sequential layout of C# structs, so field order, field types and fixed buffer lengths together
 * decide every byte offset. The native side reads and writes by those offsets. Text lives in fixed
 * sbyte buffers rather than strings, so reading or writing any text field needs an unsafe context.
 */
using System.Runtime.InteropServices.Marshalling;

namespace SharpEDFlib.Interop
{
    /// <summary>
    /// Every field is unmanaged, so Header is blittable and taking a Header* is legal. Adding a
    /// managed field such as a string would make pointers to it illegal and would change how it
    /// marshals. The offsets quoted in the comments below assume a platform where long and double
    /// align to 8 bytes. Reordering fields, changing a type or changing any buffer length shifts
    /// every later offset, and the native library would then read or write the wrong bytes.
    /// </summary>
    public unsafe struct Header
    {
        /// <summary>
        /// The first field, at offset 0. It is an int, the same type as the handle parameter the
        /// two delegates below take first.
        /// </summary>
        public int handle;
        public int filetype;
        /// <summary>
        /// signalparam has room for 640 entries whatever this count holds. Any index from 0 to 639
        /// stays inside the struct, and nothing in this file ties the count and the slots together.
        /// </summary>
        public int edfsignals;
        /// <summary>
        /// The three ints above occupy offsets 0 to 11, so 4 padding bytes are inserted and this
        /// long starts at offset 16, the same padding a C compiler adds for an 8-byte-aligned
        /// member.
        /// </summary>
        public long file_duration;
        public int startdate_day;
        public int startdate_month;
        public int startdate_year;
        /// <summary>
        /// startdate_day, startdate_month and startdate_year sit at offsets 24, 28 and 32 and end
        /// at 36. Four padding bytes therefore put this long at offset 40.
        /// </summary>
        public long starttime_subsecond;
        public int starttime_second;
        public int starttime_minute;
        /// <summary>
        /// The three time ints fill offsets 48 to 59, so the first text buffer after them starts at
        /// 60 with no padding, because sbyte needs no alignment.
        /// </summary>
        public int starttime_hour;

        /// <summary>
        /// The buffer is a fixed 81 bytes inline in the struct, not a pointer. Reading it with new
        /// string(sbyte*) stops at the first zero byte, so text written here needs a zero within
        /// these 81 bytes for such a read to end inside the field.
        /// </summary>
        public fixed sbyte patient[81];

        /// <summary>
        /// Each 81-byte buffer advances the offset by exactly 81. From patient at 60, recording
        /// starts at 141 and patientcode at 222.
        /// </summary>
        public fixed sbyte recording[81];

        public fixed sbyte patientcode[81];

        /// <summary>
        /// sex, gender and birthdate use 16 bytes each rather than 81. From patientcode ending at
        /// 302, they take offsets 303 to 318, 319 to 334 and 335 to 350.
        /// </summary>
        public fixed sbyte sex[16];

        public fixed sbyte gender[16];

        public fixed sbyte birthdate[16];
        /// <summary>
        /// birthdate ends at offset 350, so 1 padding byte aligns this int to 352. The three
        /// birthdate ints take 352 to 363, separate from the 16-byte birthdate text above.
        /// </summary>
        public int birthdate_day;
        public int birthdate_month;
        public int birthdate_year;

        /// <summary>
        /// Six more 81-byte buffers follow from offset 364. patient_name starts at 364,
        /// patient_additional at 445, admincode at 526, technician at 607, equipment at 688 and
        /// recording_additional at 769.
        /// </summary>
        public fixed sbyte patient_name[81];

        public fixed sbyte patient_additional[81];

        public fixed sbyte admincode[81];

        public fixed sbyte technician[81];

        public fixed sbyte equipment[81];

        public fixed sbyte recording_additional[81];

        /// <summary>
        /// recording_additional ends at offset 849, so 6 padding bytes align this long to 856. The
        /// three longs then fill offsets 856 to 879.
        /// </summary>
        public long datarecord_duration; 
        public long datarecords_in_file; 
        /// <summary>
        /// The last scalar field. signalparam follows at offset 880, which is already a multiple of
        /// 8, so no padding is added before it.
        /// </summary>
        public long annotations_in_file; 
        
        /// <summary>
        /// C# fixed buffers accept only primitive element types, so a fixed array of 640
        /// SignalHeader structs cannot be declared directly. It is spelled out instead as 640
        /// consecutive fields, e0 through e639. Because the layout is sequential and SignalHeader's
        /// size is a multiple of 8, the elements sit back to back with no gaps. Element i therefore
        /// lies i * sizeof(SignalHeader) bytes after e0, and the field count must stay at 640 for
        /// the struct's total size to match the native one.
        /// </summary>
        public unsafe struct _signalparam_e__FixedBuffer
        {
            /// <summary>
            /// e0 is the base for indexing. A SignalHeader* taken from &amp;signalparam.e0, inside
            /// a fixed statement when the Header lives on the heap, plus an index i points at
            /// element i. With SignalHeader at 232 bytes, index 10 is 2320 bytes past e0.
            /// </summary>
            public SignalHeader e0;
            public SignalHeader e1;
            public SignalHeader e2;
            public SignalHeader e3;
            public SignalHeader e4;
            public SignalHeader e5;
            public SignalHeader e6;
            public SignalHeader e7;
            public SignalHeader e8;
            public SignalHeader e9;
            public SignalHeader e10;
            public SignalHeader e11;
            public SignalHeader e12;
            public SignalHeader e13;
            public SignalHeader e14;
            public SignalHeader e15;
            public SignalHeader e16;
            public SignalHeader e17;
            public SignalHeader e18;
            public SignalHeader e19;
            public SignalHeader e20;
            public SignalHeader e21;
            public SignalHeader e22;
            public SignalHeader e23;
            public SignalHeader e24;
            public SignalHeader e25;
            public SignalHeader e26;
            public SignalHeader e27;
            public SignalHeader e28;
            public SignalHeader e29;
            public SignalHeader e30;
            public SignalHeader e31;
            public SignalHeader e32;
            public SignalHeader e33;
            public SignalHeader e34;
            public SignalHeader e35;
            public SignalHeader e36;
            public SignalHeader e37;
            public SignalHeader e38;
            public SignalHeader e39;
            public SignalHeader e40;
            public SignalHeader e41;
            public SignalHeader e42;
            public SignalHeader e43;
            public SignalHeader e44;
            public SignalHeader e45;
            public SignalHeader e46;
            /// <summary>
            /// Each field holds a full SignalHeader value inline, not a reference. Element 47 here,
            /// for example, starts 47 * 232 = 10904 bytes into signalparam.
            /// </summary>
            public SignalHeader e47;
            public SignalHeader e48;
            public SignalHeader e49;
            public SignalHeader e50;
            public SignalHeader e51;
            public SignalHeader e52;
            public SignalHeader e53;
            public SignalHeader e54;
            public SignalHeader e55;
            public SignalHeader e56;
            public SignalHeader e57;
            public SignalHeader e58;
            public SignalHeader e59;
            public SignalHeader e60;
            public SignalHeader e61;
            public SignalHeader e62;
            public SignalHeader e63;
            public SignalHeader e64;
            public SignalHeader e65;
            public SignalHeader e66;
            public SignalHeader e67;
            public SignalHeader e68;
            public SignalHeader e69;
            public SignalHeader e70;
            public SignalHeader e71;
            public SignalHeader e72;
            public SignalHeader e73;
            public SignalHeader e74;
            public SignalHeader e75;
            public SignalHeader e76;
            public SignalHeader e77;
            public SignalHeader e78;
            public SignalHeader e79;
            public SignalHeader e80;
            public SignalHeader e81;
            public SignalHeader e82;
            public SignalHeader e83;
            public SignalHeader e84;
            public SignalHeader e85;
            public SignalHeader e86;
            public SignalHeader e87;
            public SignalHeader e88;
            public SignalHeader e89;
            public SignalHeader e90;
            public SignalHeader e91;
            public SignalHeader e92;
            public SignalHeader e93;
            public SignalHeader e94;
            public SignalHeader e95;
            public SignalHeader e96;
            public SignalHeader e97;
            public SignalHeader e98;
            public SignalHeader e99;
            public SignalHeader e100;
            public SignalHeader e101;
            public SignalHeader e102;
            public SignalHeader e103;
            public SignalHeader e104;
            public SignalHeader e105;
            public SignalHeader e106;
            public SignalHeader e107;
            public SignalHeader e108;
            public SignalHeader e109;
            public SignalHeader e110;
            public SignalHeader e111;
            public SignalHeader e112;
            public SignalHeader e113;
            public SignalHeader e114;
            public SignalHeader e115;
            public SignalHeader e116;
            public SignalHeader e117;
            public SignalHeader e118;
            public SignalHeader e119;
            public SignalHeader e120;
            public SignalHeader e121;
            public SignalHeader e122;
            public SignalHeader e123;
            public SignalHeader e124;
            public SignalHeader e125;
            public SignalHeader e126;
            public SignalHeader e127;
            public SignalHeader e128;
            public SignalHeader e129;
            public SignalHeader e130;
            public SignalHeader e131;
            public SignalHeader e132;
            public SignalHeader e133;
            public SignalHeader e134;
            public SignalHeader e135;
            public SignalHeader e136;
            public SignalHeader e137;
            public SignalHeader e138;
            public SignalHeader e139;
            public SignalHeader e140;
            public SignalHeader e141;
            public SignalHeader e142;
            public SignalHeader e143;
            public SignalHeader e144;
            public SignalHeader e145;
            public SignalHeader e146;
            public SignalHeader e147;
            public SignalHeader e148;
            public SignalHeader e149;
            public SignalHeader e150;
            public SignalHeader e151;
            public SignalHeader e152;
            public SignalHeader e153;
            public SignalHeader e154;
            public SignalHeader e155;
            public SignalHeader e156;
            public SignalHeader e157;
            public SignalHeader e158;
            public SignalHeader e159;
            public SignalHeader e160;
            public SignalHeader e161;
            public SignalHeader e162;
            public SignalHeader e163;
            public SignalHeader e164;
            public SignalHeader e165;
            public SignalHeader e166;
            public SignalHeader e167;
            public SignalHeader e168;
            public SignalHeader e169;
            public SignalHeader e170;
            public SignalHeader e171;
            public SignalHeader e172;
            public SignalHeader e173;
            public SignalHeader e174;
            public SignalHeader e175;
            public SignalHeader e176;
            public SignalHeader e177;
            public SignalHeader e178;
            public SignalHeader e179;
            public SignalHeader e180;
            public SignalHeader e181;
            public SignalHeader e182;
            public SignalHeader e183;
            public SignalHeader e184;
            public SignalHeader e185;
            public SignalHeader e186;
            public SignalHeader e187;
            public SignalHeader e188;
            public SignalHeader e189;
            public SignalHeader e190;
            public SignalHeader e191;
            public SignalHeader e192;
            public SignalHeader e193;
            public SignalHeader e194;
            public SignalHeader e195;
            public SignalHeader e196;
            public SignalHeader e197;
            public SignalHeader e198;
            public SignalHeader e199;
            public SignalHeader e200;
            public SignalHeader e201;
            public SignalHeader e202;
            public SignalHeader e203;
            public SignalHeader e204;
            public SignalHeader e205;
            public SignalHeader e206;
            public SignalHeader e207;
            public SignalHeader e208;
            public SignalHeader e209;
            public SignalHeader e210;
            public SignalHeader e211;
            public SignalHeader e212;
            public SignalHeader e213;
            public SignalHeader e214;
            public SignalHeader e215;
            public SignalHeader e216;
            public SignalHeader e217;
            public SignalHeader e218;
            public SignalHeader e219;
            public SignalHeader e220;
            public SignalHeader e221;
            public SignalHeader e222;
            public SignalHeader e223;
            public SignalHeader e224;
            public SignalHeader e225;
            public SignalHeader e226;
            public SignalHeader e227;
            public SignalHeader e228;
            public SignalHeader e229;
            public SignalHeader e230;
            public SignalHeader e231;
            public SignalHeader e232;
            public SignalHeader e233;
            public SignalHeader e234;
            public SignalHeader e235;
            public SignalHeader e236;
            public SignalHeader e237;
            public SignalHeader e238;
            public SignalHeader e239;
            public SignalHeader e240;
            public SignalHeader e241;
            public SignalHeader e242;
            public SignalHeader e243;
            public SignalHeader e244;
            public SignalHeader e245;
            public SignalHeader e246;
            /// <summary>
            /// Field names only number the slots. Code reaching element 247 through pointer
            /// arithmetic never uses the name e247, so the names carry no meaning beyond their
            /// order.
            /// </summary>
            public SignalHeader e247;
            public SignalHeader e248;
            public SignalHeader e249;
            public SignalHeader e250;
            public SignalHeader e251;
            public SignalHeader e252;
            public SignalHeader e253;
            public SignalHeader e254;
            public SignalHeader e255;
            public SignalHeader e256;
            public SignalHeader e257;
            public SignalHeader e258;
            public SignalHeader e259;
            public SignalHeader e260;
            public SignalHeader e261;
            public SignalHeader e262;
            public SignalHeader e263;
            public SignalHeader e264;
            public SignalHeader e265;
            public SignalHeader e266;
            public SignalHeader e267;
            public SignalHeader e268;
            public SignalHeader e269;
            public SignalHeader e270;
            public SignalHeader e271;
            public SignalHeader e272;
            public SignalHeader e273;
            public SignalHeader e274;
            public SignalHeader e275;
            public SignalHeader e276;
            public SignalHeader e277;
            public SignalHeader e278;
            public SignalHeader e279;
            public SignalHeader e280;
            public SignalHeader e281;
            public SignalHeader e282;
            public SignalHeader e283;
            public SignalHeader e284;
            public SignalHeader e285;
            public SignalHeader e286;
            public SignalHeader e287;
            public SignalHeader e288;
            public SignalHeader e289;
            public SignalHeader e290;
            public SignalHeader e291;
            public SignalHeader e292;
            public SignalHeader e293;
            public SignalHeader e294;
            public SignalHeader e295;
            public SignalHeader e296;
            public SignalHeader e297;
            public SignalHeader e298;
            public SignalHeader e299;
            public SignalHeader e300;
            public SignalHeader e301;
            public SignalHeader e302;
            public SignalHeader e303;
            public SignalHeader e304;
            public SignalHeader e305;
            public SignalHeader e306;
            public SignalHeader e307;
            public SignalHeader e308;
            public SignalHeader e309;
            public SignalHeader e310;
            public SignalHeader e311;
            public SignalHeader e312;
            public SignalHeader e313;
            public SignalHeader e314;
            public SignalHeader e315;
            public SignalHeader e316;
            public SignalHeader e317;
            public SignalHeader e318;
            public SignalHeader e319;
            public SignalHeader e320;
            public SignalHeader e321;
            public SignalHeader e322;
            public SignalHeader e323;
            public SignalHeader e324;
            public SignalHeader e325;
            public SignalHeader e326;
            public SignalHeader e327;
            public SignalHeader e328;
            public SignalHeader e329;
            public SignalHeader e330;
            public SignalHeader e331;
            public SignalHeader e332;
            public SignalHeader e333;
            public SignalHeader e334;
            public SignalHeader e335;
            public SignalHeader e336;
            public SignalHeader e337;
            public SignalHeader e338;
            public SignalHeader e339;
            public SignalHeader e340;
            public SignalHeader e341;
            public SignalHeader e342;
            public SignalHeader e343;
            public SignalHeader e344;
            public SignalHeader e345;
            public SignalHeader e346;
            public SignalHeader e347;
            public SignalHeader e348;
            public SignalHeader e349;
            public SignalHeader e350;
            public SignalHeader e351;
            public SignalHeader e352;
            public SignalHeader e353;
            public SignalHeader e354;
            public SignalHeader e355;
            public SignalHeader e356;
            public SignalHeader e357;
            public SignalHeader e358;
            public SignalHeader e359;
            public SignalHeader e360;
            public SignalHeader e361;
            public SignalHeader e362;
            public SignalHeader e363;
            public SignalHeader e364;
            public SignalHeader e365;
            public SignalHeader e366;
            public SignalHeader e367;
            public SignalHeader e368;
            public SignalHeader e369;
            public SignalHeader e370;
            public SignalHeader e371;
            public SignalHeader e372;
            public SignalHeader e373;
            public SignalHeader e374;
            public SignalHeader e375;
            public SignalHeader e376;
            public SignalHeader e377;
            public SignalHeader e378;
            public SignalHeader e379;
            public SignalHeader e380;
            public SignalHeader e381;
            public SignalHeader e382;
            public SignalHeader e383;
            public SignalHeader e384;
            public SignalHeader e385;
            public SignalHeader e386;
            public SignalHeader e387;
            public SignalHeader e388;
            public SignalHeader e389;
            public SignalHeader e390;
            public SignalHeader e391;
            public SignalHeader e392;
            public SignalHeader e393;
            public SignalHeader e394;
            public SignalHeader e395;
            public SignalHeader e396;
            public SignalHeader e397;
            public SignalHeader e398;
            public SignalHeader e399;
            public SignalHeader e400;
            public SignalHeader e401;
            public SignalHeader e402;
            public SignalHeader e403;
            public SignalHeader e404;
            public SignalHeader e405;
            public SignalHeader e406;
            public SignalHeader e407;
            public SignalHeader e408;
            public SignalHeader e409;
            public SignalHeader e410;
            public SignalHeader e411;
            public SignalHeader e412;
            public SignalHeader e413;
            public SignalHeader e414;
            public SignalHeader e415;
            public SignalHeader e416;
            public SignalHeader e417;
            public SignalHeader e418;
            public SignalHeader e419;
            public SignalHeader e420;
            public SignalHeader e421;
            public SignalHeader e422;
            public SignalHeader e423;
            public SignalHeader e424;
            public SignalHeader e425;
            public SignalHeader e426;
            public SignalHeader e427;
            public SignalHeader e428;
            public SignalHeader e429;
            public SignalHeader e430;
            public SignalHeader e431;
            public SignalHeader e432;
            public SignalHeader e433;
            public SignalHeader e434;
            public SignalHeader e435;
            public SignalHeader e436;
            public SignalHeader e437;
            public SignalHeader e438;
            public SignalHeader e439;
            public SignalHeader e440;
            public SignalHeader e441;
            public SignalHeader e442;
            public SignalHeader e443;
            public SignalHeader e444;
            public SignalHeader e445;
            public SignalHeader e446;
            /// <summary>
            /// The order of these fields, not their names, is what fixes each element's offset.
            /// Moving one line would swap two elements' positions in memory.
            /// </summary>
            public SignalHeader e447;
            public SignalHeader e448;
            public SignalHeader e449;
            public SignalHeader e450;
            public SignalHeader e451;
            public SignalHeader e452;
            public SignalHeader e453;
            public SignalHeader e454;
            public SignalHeader e455;
            public SignalHeader e456;
            public SignalHeader e457;
            public SignalHeader e458;
            public SignalHeader e459;
            public SignalHeader e460;
            public SignalHeader e461;
            public SignalHeader e462;
            public SignalHeader e463;
            public SignalHeader e464;
            public SignalHeader e465;
            public SignalHeader e466;
            public SignalHeader e467;
            public SignalHeader e468;
            public SignalHeader e469;
            public SignalHeader e470;
            public SignalHeader e471;
            public SignalHeader e472;
            public SignalHeader e473;
            public SignalHeader e474;
            public SignalHeader e475;
            public SignalHeader e476;
            public SignalHeader e477;
            public SignalHeader e478;
            public SignalHeader e479;
            public SignalHeader e480;
            public SignalHeader e481;
            public SignalHeader e482;
            public SignalHeader e483;
            public SignalHeader e484;
            public SignalHeader e485;
            public SignalHeader e486;
            public SignalHeader e487;
            public SignalHeader e488;
            public SignalHeader e489;
            public SignalHeader e490;
            public SignalHeader e491;
            public SignalHeader e492;
            public SignalHeader e493;
            public SignalHeader e494;
            public SignalHeader e495;
            public SignalHeader e496;
            public SignalHeader e497;
            public SignalHeader e498;
            public SignalHeader e499;
            public SignalHeader e500;
            public SignalHeader e501;
            public SignalHeader e502;
            public SignalHeader e503;
            public SignalHeader e504;
            public SignalHeader e505;
            public SignalHeader e506;
            public SignalHeader e507;
            public SignalHeader e508;
            public SignalHeader e509;
            public SignalHeader e510;
            public SignalHeader e511;
            public SignalHeader e512;
            public SignalHeader e513;
            public SignalHeader e514;
            public SignalHeader e515;
            public SignalHeader e516;
            public SignalHeader e517;
            public SignalHeader e518;
            public SignalHeader e519;
            public SignalHeader e520;
            public SignalHeader e521;
            public SignalHeader e522;
            public SignalHeader e523;
            public SignalHeader e524;
            public SignalHeader e525;
            public SignalHeader e526;
            public SignalHeader e527;
            public SignalHeader e528;
            public SignalHeader e529;
            public SignalHeader e530;
            public SignalHeader e531;
            public SignalHeader e532;
            public SignalHeader e533;
            public SignalHeader e534;
            public SignalHeader e535;
            public SignalHeader e536;
            public SignalHeader e537;
            public SignalHeader e538;
            public SignalHeader e539;
            public SignalHeader e540;
            public SignalHeader e541;
            public SignalHeader e542;
            public SignalHeader e543;
            public SignalHeader e544;
            public SignalHeader e545;
            public SignalHeader e546;
            public SignalHeader e547;
            public SignalHeader e548;
            public SignalHeader e549;
            public SignalHeader e550;
            public SignalHeader e551;
            public SignalHeader e552;
            public SignalHeader e553;
            public SignalHeader e554;
            public SignalHeader e555;
            public SignalHeader e556;
            public SignalHeader e557;
            public SignalHeader e558;
            public SignalHeader e559;
            public SignalHeader e560;
            public SignalHeader e561;
            public SignalHeader e562;
            public SignalHeader e563;
            public SignalHeader e564;
            public SignalHeader e565;
            public SignalHeader e566;
            public SignalHeader e567;
            public SignalHeader e568;
            public SignalHeader e569;
            public SignalHeader e570;
            public SignalHeader e571;
            public SignalHeader e572;
            public SignalHeader e573;
            public SignalHeader e574;
            public SignalHeader e575;
            public SignalHeader e576;
            public SignalHeader e577;
            public SignalHeader e578;
            public SignalHeader e579;
            public SignalHeader e580;
            public SignalHeader e581;
            public SignalHeader e582;
            public SignalHeader e583;
            public SignalHeader e584;
            public SignalHeader e585;
            public SignalHeader e586;
            public SignalHeader e587;
            public SignalHeader e588;
            public SignalHeader e589;
            public SignalHeader e590;
            public SignalHeader e591;
            public SignalHeader e592;
            public SignalHeader e593;
            public SignalHeader e594;
            public SignalHeader e595;
            public SignalHeader e596;
            public SignalHeader e597;
            public SignalHeader e598;
            public SignalHeader e599;
            public SignalHeader e600;
            public SignalHeader e601;
            public SignalHeader e602;
            public SignalHeader e603;
            public SignalHeader e604;
            public SignalHeader e605;
            public SignalHeader e606;
            public SignalHeader e607;
            public SignalHeader e608;
            public SignalHeader e609;
            public SignalHeader e610;
            public SignalHeader e611;
            public SignalHeader e612;
            public SignalHeader e613;
            public SignalHeader e614;
            public SignalHeader e615;
            public SignalHeader e616;
            public SignalHeader e617;
            public SignalHeader e618;
            public SignalHeader e619;
            public SignalHeader e620;
            public SignalHeader e621;
            public SignalHeader e622;
            public SignalHeader e623;
            public SignalHeader e624;
            public SignalHeader e625;
            public SignalHeader e626;
            public SignalHeader e627;
            public SignalHeader e628;
            public SignalHeader e629;
            public SignalHeader e630;
            public SignalHeader e631;
            public SignalHeader e632;
            public SignalHeader e633;
            public SignalHeader e634;
            public SignalHeader e635;
            public SignalHeader e636;
            public SignalHeader e637;
            public SignalHeader e638;
            /// <summary>
            /// The last slot, index 639, starting at 639 * 232 = 148248 bytes into signalparam.
            /// Pointer arithmetic is not bounds-checked, so an index of 640 or more computed from
            /// e0 points past the end of the struct.
            /// </summary>
            public SignalHeader e639;
        }

        /// <summary>
        /// Starts at offset 880 and spans 640 * 232 = 148480 bytes, making sizeof(Header) 149360.
        /// Passing or assigning a Header by value copies all of those bytes, whereas passing a
        /// pointer or a ref does not copy.
        /// </summary>
        public _signalparam_e__FixedBuffer signalparam;
    } // End of struct Header

    /// <summary>
    /// Int is the underlying type, so a native int result converts to this enum by a cast with no
    /// change of value. Every member is negative, which leaves zero and the positive ints without a
    /// name.
    /// </summary>
    enum NativeErrorCode
    {
        /// <summary>
        /// The numbers, not the names, are what a cast compares against. Renaming a member is
        /// harmless, but changing its value breaks the match with the native codes.
        /// </summary>
        EDFLIB_MALLOC_ERROR = -1,
        EDFLIB_NO_SUCH_FILE_OR_DIRECTORY = -2,
        EDFLIB_FILE_CONTAINS_FORMAT_ERRORS = -3,
        EDFLIB_MAXFILES_REACHED = -4,
        EDFLIB_FILE_READ_ERROR = -5,
        EDFLIB_FILE_ALREADY_OPENED = -6,
        EDFLIB_FILETYPE_ERROR = -7,
        EDFLIB_FILE_WRITE_ERROR = -8,
        EDFLIB_NUMBER_OF_SIGNALS_INVALID = -9,
        EDFLIB_FILE_IS_DISCONTINUOUS = -10,
        EDFLIB_INVALID_READ_ANNOTS_VALUE = -11,
        /// <summary>
        /// The codes run from -1 down to -12 without gaps. The next member jumps to -20, so -13
        /// through -19 have no name.
        /// </summary>
        EDFLIB_ARCH_ERROR = -12,
        /// <summary>
        /// A cast from an int such as -15 still yields an enum value, but it has no name.
        /// Enum.IsDefined returns false for it, and ToString prints the bare number.
        /// </summary>
        EDFLIB_NO_SIGNALS = -20,
        EDFLIB_TOO_MANY_SIGNALS = -21,
        EDFLIB_NO_SAMPLES_IN_RECORD = -22,
        EDFLIB_DIGMIN_IS_DIGMAX = -23,
        EDFLIB_DIGMAX_LOWER_THAN_DIGMIN = -24,
        EDFLIB_PHYSMIN_IS_PHYSMAX = -25,
        /// <summary>
        /// The lowest code. Codes -20 to -26 name conditions on signal counts, digital and physical
        /// ranges and data record size, all of which SignalHeader stores as plain fields.
        /// </summary>
        EDFLIB_DATARECORD_SIZE_TOO_BIG = -26,
    }

    /// <summary>
    /// The shape of a function that takes an int handle and a C string pointer and returns an int.
    /// sbyte* lines up with C's char*. The pointer is untracked by the garbage collector, so the
    /// bytes it points at must stay in place for the whole call, for example by being stackalloc'd
    /// or pinned with fixed.
    /// </summary>
    internal unsafe delegate int SetAsciiPropertyDelegate(int handle, sbyte* cstr);
    /// <summary>
    /// Like SetAsciiPropertyDelegate, with an extra int signal argument between the handle and the
    /// text. That argument selects which per-signal header a property applies to.
    /// </summary>
    internal unsafe delegate int SetSignalAsciiPropertyDelegate(int handle, int signal, sbyte* cstr);

    /// <summary>
    /// One signal's header, stored 640 times inside Header.signalparam. Its 232-byte size on
    /// platforms with 8-byte long and double alignment sets the distance between consecutive
    /// elements. Changing any field here changes that stride and the offset of every later element.
    /// </summary>
    public unsafe struct SignalHeader
    {

        public fixed sbyte label[17]; // 17 chars with null terminator

        /// <summary>
        /// label fills offsets 0 to 16, so 7 padding bytes follow and this long starts at offset
        /// 24, where long aligns to 8.
        /// </summary>
        public long smp_in_file;
        /// <summary>
        /// phys_max, phys_min, dig_max and dig_min are stored exactly as given, with nothing in
        /// this struct relating them to each other. The enum's DIGMIN_IS_DIGMAX,
        /// DIGMAX_LOWER_THAN_DIGMIN and PHYSMIN_IS_PHYSMAX codes name the conditions that do relate
        /// them.
        /// </summary>
        public double phys_max;
        public double phys_min;
        /// <summary>
        /// The doubles take offsets 32 to 47, and the three ints here take 48 to 59. Since int
        /// needs only 4-byte alignment, no padding appears between them.
        /// </summary>
        public int dig_max;
        public int dig_min;
        /// <summary>
        /// Ends at offset 59. physdimension follows directly at 60, because sbyte buffers need no
        /// alignment.
        /// </summary>
        public int smp_in_datarecord;

        public fixed sbyte physdimension[9]; // 9 chars with null

        /// <summary>
        /// prefilter starts at offset 69, right after the 9-byte physdimension, and transducer
        /// follows at 150.
        /// </summary>
        public fixed sbyte prefilter[81]; // 81 chars with null

        /// <summary>
        /// transducer ends at offset 230. Because the struct's widest members are 8 bytes, its size
        /// is rounded up to 232, which keeps the longs and doubles of every following element in
        /// signalparam 8-aligned.
        /// </summary>
        public fixed sbyte transducer[81]; // 81 chars with null
    }
}

/*
 * Decodes the standard LUT names in Names into settings by case-sensitive substring matching: coil
 * mode, air gap range, rotation, LUT option and its code, and absolute sensor track. Each decoder
 * tests its tokens in a fixed order and returns on the first match. Every decoder except IsRot180
 * throws a plain Exception when no token matches, so a name outside the expected pattern fails
 * instead of getting a default.
 */
namespace Quanorix.API.Definitions
{
    using System;
    using System.Collections.Generic;
    using Product;

    public static class StdLutDefinitions
    {
        /// <summary>
        /// The first token found wins, checked in the order CM0, CM4, CM6, CMA, and the mode comes
        /// back as a 4-bit pattern. For example, "LUT_CM6_ROT180_AG300" gives 0b0110 = 6.
        /// </summary>
        public static Int16 GetCoilMode(String stdLutName)
        {
            if (stdLutName.Contains("CM0"))
            {
                return 0b0000;
            }
            else if (stdLutName.Contains("CM4"))
            {
                return 0b0100;
            }
            else if (stdLutName.Contains("CM6"))
            {
                return 0b0110;
            }
            else if (stdLutName.Contains("CMA"))
            {
                return 0b1010;
            }
            throw new Exception("Invalid Standard LUT Name");
        }

        /// <summary>
        /// Twelve normal and twelve ROT180 names, pairing each of the four coil modes with each of
        /// the three air gap ranges. TargetFileReader reads one database column per entry, so
        /// renaming an entry changes which column is read.
        /// </summary>
        public static readonly List<String> Names = new List<String>()
        {
            //Normal LUTs
            "LUT_CM0_APMT_AG100",
            "LUT_CM4_APNT1_AG100",
            "LUT_CM6_APNT2_AG100",
            "LUT_CMA_APNT3_AG100",
            "LUT_CM0_APMT_AG300",
            "LUT_CM4_APNT1_AG300",
            "LUT_CM6_APNT2_AG300",
            "LUT_CMA_APNT3_AG300",
            "LUT_CM0_APMT_AG500",
            "LUT_CM4_APNT1_AG500",
            "LUT_CM6_APNT2_AG500",
            "LUT_CMA_APNT3_AG500",

            //Antiparallel LUTs
            "LUT_CM0_ROT180_AG100",
            "LUT_CM4_ROT180_AG100",
            "LUT_CM6_ROT180_AG100",
            "LUT_CMA_ROT180_AG100",
            "LUT_CM0_ROT180_AG300",
            "LUT_CM4_ROT180_AG300",
            "LUT_CM6_ROT180_AG300",
            "LUT_CMA_ROT180_AG300",
            "LUT_CM0_ROT180_AG500",
            "LUT_CM4_ROT180_AG500",
            "LUT_CM6_ROT180_AG500",
            "LUT_CMA_ROT180_AG500"
        };
        /// <summary>
        /// AG100, AG300 and AG500 map to the 100, 300 and 500 range members; any other name throws.
        /// </summary>
        public static AirGapRangeEnum GetAirGapRange(string stdLutName)
        {
            if (stdLutName.Contains("AG100"))
                return AirGapRangeEnum.R100UM;
            else if(stdLutName.Contains("AG300"))
                return AirGapRangeEnum.R300UM;
            else if (stdLutName.Contains("AG500"))
                return AirGapRangeEnum.R500UM;
            throw new Exception("Invalid Standard LUT Name");
        }
        public static bool IsRot180(string stdLutName)
        {
            // A plain substring test that never throws, unlike the other decoders.
            return stdLutName.Contains("ROT180");
        }
        /// <summary>
        /// Picks the rotated or normal family through IsRot180, then the air gap token.
        /// GetLutOptionCode repeats the same decision for the code enum, so the two must be kept in
        /// step.
        /// </summary>
        public static LUTOption GetLutOption(string stdLutName)
        {
            if (IsRot180(stdLutName))
            {
                if (stdLutName.Contains("AG100"))
                    return LUTOption.AccordingScaleRot180AG100;
                else if (stdLutName.Contains("AG300"))
                    return LUTOption.AccordingScaleRot180AG300;
                else if (stdLutName.Contains("AG500"))
                    return LUTOption.AccordingScaleRot180AG500;
                throw new Exception("Invalid Standard LUT Name");
            }
            else
            {
                if (stdLutName.Contains("AG100"))
                    return LUTOption.AccordingScaleAG100;
                else if (stdLutName.Contains("AG300"))
                    return LUTOption.AccordingScaleAG300;
                else if (stdLutName.Contains("AG500"))
                    return LUTOption.AccordingScaleAG500;
                throw new Exception("Invalid Standard LUT Name");
            }
        }

        public static LUTOptionCodeEnum GetLutOptionCode(string stdLutName)
        {
            if (IsRot180(stdLutName))
            {
                if (stdLutName.Contains("AG100"))
                    return LUTOptionCodeEnum.ACCORDING_SCALE_ROT180_AG100;
                else if (stdLutName.Contains("AG300"))
                    return LUTOptionCodeEnum.ACCORDING_SCALE_ROT180_AG300;
                else if (stdLutName.Contains("AG500"))
                    return LUTOptionCodeEnum.ACCORDING_SCALE_ROT180_AG500;
                throw new Exception("Invalid Standard LUT Name");
            }
            else
            {
                if (stdLutName.Contains("AG100"))
                    return LUTOptionCodeEnum.ACCORDING_SCALE_AG100;
                else if (stdLutName.Contains("AG300"))
                    return LUTOptionCodeEnum.ACCORDING_SCALE_AG300;
                else if (stdLutName.Contains("AG500"))
                    return LUTOptionCodeEnum.ACCORDING_SCALE_AG500;
                throw new Exception("Invalid Standard LUT Name");
            }
        }

        /// <summary>
        /// APMT gives 0 and APNTn gives n. In the standard names APMT always comes with CM0 and
        /// APNT1 to APNT3 with CM4, CM6 and CMA, so for those names the track follows the coil
        /// mode.
        /// </summary>
        public static Int32 GetAbsSensorTrack(String stdLutName)
        {
            if (stdLutName.Contains("APMT"))
            {
                return 0;
            }
            else if (stdLutName.Contains("APNT1"))
            {
                return 1;
            }
            else if (stdLutName.Contains("APNT2"))
            {
                return 2;
            }
            else if (stdLutName.Contains("APNT3"))
            {
                return 3;
            }
            throw new Exception("Invalid Standard LUT Name");
        }
    }
}

/*
 * Decodes a position read-out in which Error and Warning are active low: a 0 bit means the flag is
 * raised. The CRC check rebuilds the sent bits from ControlBits and PositionValue.
 */
using Quanorix.API.Communication;
using Quanorix.API.Results;
using System;

namespace Quanorix.API.PicProduct
{
    public class ReadPicProductResult : BaseResult
    {
        public ReadPicProductResult()
        { }
        public ReadPicProductResult(string message) : base(message)
        { }
        public ReadPicProductResult(Exception ex) : base(ex)
        { }
        public ReadPicProductResult(ErrorMessage errorMessage) : base(errorMessage)
        { }

        public int RefCounterValue { get; set; }
        public int PositionValue { get; set; }
        public int ControlBits { private get; set; }

        public bool Error => ((ControlBits >> 7) & 0x1) == 0;
        public bool Warning => ((ControlBits >> 6) & 0x1) == 0;
        private int CRC => ControlBits & 0b111111;
      
        /// <summary>
        /// Puts ControlBits bit 7 at bit 30, PositionValue from bit 7 upward, and the low seven
        /// bits of ControlBits (the warning bit and the six CRC bits) at the bottom.
        /// </summary>
        private int TransmittedMessage => ((ControlBits & 0b10000000) << 23) + (PositionValue << 7) + (ControlBits & 0b1111111);
        
        /// <summary>
        /// Runs 25 steps of polynomial division with the divisor bits at 30, 25 and 24. Passes only
        /// when all six remainder bits, left in bits 25 to 30, are 1.
        /// </summary>
        public bool CheckCRCOK
        {
            get
            {
                uint D = (uint)TransmittedMessage;
                uint C = 0b1000011000000000000000000000000;
                for (int i = 0; i < 25;i++)
                {
                    if((D & 0b1000000000000000000000000000000) != 0)
                    {
                        D ^= C;
                    }
                    D <<= 1;
                }
                return (D & 0b01111110000000000000000000000000) == 0b01111110000000000000000000000000;

            }
        }
    }
}

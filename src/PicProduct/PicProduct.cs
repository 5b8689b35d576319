/*
 * Holds a programmable product definition. CreateFromDb parses the stored product file into
 * parameter definitions and fills in the database fields. It then builds RAM, OTP and FILE
 * configurations that all share that one ParamDefinitions list. Parameter lookups check the
 * definitions by name and then read the value from RAMConfig, so RAMConfig must be set, as
 * CreateFromDb does, before GetDefaultActiveChipIndex or GetPicProductParam are called.
 * RamConfigurationString combines ShortName with settings read from the encoder manager's default
 * active chip.
 */
using Quanorix.API.Definitions;
using Quanorix.API.Hardware;
using Quanorix.API.Product;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quanorix.API.PicProduct
{
    public class PicProduct : DataBlob
    {
        #region constructor

        public PicProduct()
        {

        }


        #endregion

        #region public properties

        public string Name { get; set; }
        /// <summary>
        /// product name until "-"
        /// </summary>
        public string ShortName
        {
            get
            {
                // Cuts at the first dash, so "AB12-X-2" gives "AB12"; a null Name throws here.
                if (Name.Contains("-"))
                {
                    return Name.Substring(0, Name.IndexOf("-"));
                }
                else
                {
                    return Name;
                }
            }
        }

        public int Id { get; set; }

        public string PicProductFile { get; set; }

        public PicProductCode Code { get; set; }

        public int AttachedProductID { get; set; }

        public bool AutoCalEccLagOr3IsPos { get; set; }

        /// <summary>
        /// Layout: ShortName, then orientation (1 digit), max speed (2), interface type (2) and LUT
        /// option (1). Missing parts become zeros of the same width. Throws if Code is null.
        /// </summary>
        public string RamConfigurationString
        {
            get
            {
                // Settings come from the EncoderManager singleton's default active chip, not from
                // this product's own configurations, and with no chip each part falls back to
                // zeros. Example: ShortName "AB12", orientation 1, max speed 7, interface type 3
                // and LUT option 2 give "AB12-107032".
                EncoderConfiguration c = EncoderManager.Instance.DefaultActiveChip?.MemoryMap?.ConfigurationRAM;
                return ShortName
                      + "-" + (c?.Core?.Orientation?.Option.ToString("0") ?? "0")
                      + (c?.Core?.MaxSpeed?.Option.ToString("00") ?? "00")
                      + ((int)this.Code.HwIfType).ToString("00")
                      + (c?.LUT?.LUTOption?.Option.ToString("0") ?? "0");
            }
        }


        #endregion


        public List<PicProductParam> ParamDefinitions { get; set; } = new List<PicProductParam>();

        public PicProductConfiguration RAMConfig { get; set; }
        public PicProductConfiguration FLASHConfig { get; set; }
        public PicProductConfiguration FILEConfig { get; set; }

        public static PicProduct CreateFromDb(int id, string name, int attachedProductID, string picProductFile)
        {
            Quanorix.API.FileImport.PicProductFileReader reader = new Quanorix.API.FileImport.PicProductFileReader();
            PicProduct product = reader.Read(StringToBlobArray(picProductFile), 0);

            // These are set after Read, so they override anything the reader filled in for name,
            // id or file.
            product.Name = name;
            product.Id = id;
            product.AttachedProductID = attachedProductID;
            product.PicProductFile = picProductFile;

            product.RAMConfig = new PicProductConfiguration(ConfigurationLocation.RAM, product.ParamDefinitions);
            product.FLASHConfig = new PicProductConfiguration(ConfigurationLocation.OTP, product.ParamDefinitions);
            product.FILEConfig = new PicProductConfiguration(ConfigurationLocation.FILE, product.ParamDefinitions);

            return product;
        }
        public bool IsValidParameter(string paramName)
        {
            // Matches by substring, so "Orientation" also finds "DefaultOrientation", and an empty
            // name matches any definition when the list is not empty.
            return ParamDefinitions.Exists(x => x.Name.Contains(paramName));
        }
        public int GetDefaultActiveChipIndex()
        {
            // Returns 1 when the parameter is absent or its RAM value is positive, and 0 only when
            // it is defined with a value of zero or less.
            if (IsValidParameter("DefaultOrientation"))
            {
                if (RAMConfig.GetParam("DefaultOrientation").Value > 0)
                    return 1;
                else
                    return 0;
            }
            else
                return 1;
        }

        public PicProductParam GetPicProductParam(string paramName)
        {
            if (IsValidParameter(paramName))
            {
                return RAMConfig.GetParam(paramName);
            }
            else
            {
                throw new Exception("Parameter " + paramName + " is not defined for the product " + ShortName);
            }
        }
    }
}

/*
 * Parses a tab-separated PicProduct definition with a line-by-line state machine. A fixed header
 * must come first, in this order: PICPRODUCT name, HwType, HwIfType, FwType, FwVersion and
 * AutoCalEccLagForOr3IsPos. It is followed by a PARAMS marker and any number of parameter lines.
 * Each header state accepts exactly one keyword and advances _state, and the three type bytes wait
 * in fields until FwVersion arrives so all four can build the product code. Blank lines are
 * skipped anywhere, and any out-of-order or malformed line throws FileReaderException.
 */
using System;
using System.IO;
using System.Linq;
using Quanorix.API.Definitions;
using Quanorix.API.PicProduct;

namespace Quanorix.API.FileImport
{
    public class PicProductFileReader : FileReader<PicProduct.PicProduct>
    {
        /// <summary>
        /// _state and _picProduct live on the instance and are not reset when fromStreamReader
        /// starts. A second call on the same reader continues in the state the first call left.
        /// </summary>
        private StatesEnum _state;
        private PicProduct.PicProduct _picProduct;

        /// <summary>
        /// Only these names are accepted in the PARAMS section, matched exactly and
        /// case-sensitively.
        /// </summary>
        private static readonly string[] ValidParamList = {"NInc", "NSpiral", "ZeroEnc1", "ZeroEnc2", "ZeroAPMSB",
            "ZeroAPLSB", "DefaultOrientation", "TargetType", "PhaseEcc", "AmpEcc", "ConfigurationTest1",
            "ConfigurationTest2", "LUTOption", "SN1", "SN2", "SN3"};

        /// <summary>
        /// Kept between lines because the product code can only be built once FwVersion, the fourth
        /// byte, has been read.
        /// </summary>
        private byte _hwType;
        private byte _hwIfType;
        private byte _fwType;

        protected override PicProduct.PicProduct fromStreamReader(StreamReader reader, int chipid = -1)
        {
            while (!reader.EndOfStream)
            {
                var line = reader.ReadLine();
                // Split never returns an empty array: an empty line gives one empty column, so the
                // empty-first-column test is what skips blank lines.
                var d = line.Split('\t');

                if (d.Length == 0 || d[0] == String.Empty)
                {
                    continue;
                }

                switch (_state)
                {
                    case StatesEnum.STARTING:
                        if (d[0] != "PICPRODUCT")
                        {
                            throw new FileReaderException("PicProduct file should start with PICPRODUCT name");
                        }
                        // Exactly two columns are required, so the name cannot contain a tab, and
                        // a trailing tab adds an empty third column that fails.
                        if (d.Length == 2)
                        {
                            _picProduct = new PicProduct.PicProduct
                            {
                                Name = d[1]
                            };
                            _state = StatesEnum.NAME_OK;
                        }
                        else
                        {
                            throw new FileReaderException("PICPRODUCT should be followed by ONE name in ONE column.");
                        }
                        break;
                    case StatesEnum.NAME_OK:
                        if (d[0] != "HwType")
                        {
                            throw new FileReaderException("PICPRODUCT should be followed by HwType");
                        }
                        if (d.Length == 2)
                        {
                            // Byte.TryParse takes decimal text from 0 to 255 only, so hex such as
                            // 0x1F is rejected; the same holds for the other three bytes.
                            if (!Byte.TryParse(d[1], out _hwType))
                            {
                                throw new FileReaderException("The defined HwType value is not a byte");
                            }
                            _state = StatesEnum.HWTYPE_OK;
                        }
                        else
                        {
                            throw new FileReaderException("The HwType definition can only contain 2 columns");
                        }
                        break;
                    case StatesEnum.HWTYPE_OK:
                        if (d[0] != "HwIfType")
                        {
                            throw new FileReaderException("HwType should be followed by HwIfType");
                        }
                        if (d.Length == 2)
                        {
                            if (!Byte.TryParse(d[1], out _hwIfType))
                            {
                                throw new FileReaderException("The defined HwIfType value is not a valid byte");
                            }
                            _state = StatesEnum.HWIFTYPE_OK;
                        }
                        else
                        {
                            throw new FileReaderException("The HwIfType definition can only contain 2 columns");
                        }
                        break;
                    case StatesEnum.HWIFTYPE_OK:
                        if (d[0] != "FwType")
                        {
                            throw new FileReaderException("HwIfType should be followed by FwType");
                        }
                        if (d.Length == 2)
                        {
                            if (!Byte.TryParse(d[1], out _fwType))
                            {
                                throw new FileReaderException("The defined FwType value is not a valid byte");
                            }
                            _state = StatesEnum.FWTYPE_OK;
                        }
                        else
                        {
                            throw new FileReaderException("The FwType definition can only contain 2 columns");
                        }
                        break;
                    case StatesEnum.FWTYPE_OK:
                        if (d[0] != "FwVersion")
                        {
                            throw new FileReaderException("FwType should be followed by FwVersion");
                        }
                        if (d.Length == 2)
                        {
                            byte fwVersion;
                            if (!Byte.TryParse(d[1], out fwVersion))
                            {
                                throw new FileReaderException("The defined FwVersion value is not a valid byte");
                            }
                            // The code is built from all four bytes at once; _picProduct exists
                            // because the only way into this state passes through STARTING.
                            _picProduct.Code = new PicProductCode(_hwType, _hwIfType, _fwType, fwVersion);
                            _state = StatesEnum.FWVERSION_OK;
                        }
                        else
                        {
                            throw new FileReaderException("The FwVersion definition can only contain 2 columns");
                        }
                        break;
                    case StatesEnum.FWVERSION_OK:
                        if (d[0] != "AutoCalEccLagForOr3IsPos")
                        {
                            throw new FileReaderException("FwVersion should be followed by definition of AutoCalEccLagForOr3IsPos");
                        }
                        if (d.Length == 2)
                        {
                            // Compared after ToLower, so True and TRUE are accepted as well.
                            switch (d[1].ToLower())
                            {
                                case "true":
                                    this._picProduct.AutoCalEccLagOr3IsPos = true;
                                    break;
                                case "false":
                                    this._picProduct.AutoCalEccLagOr3IsPos = false;
                                    break;
                                default:
                                    throw new FileReaderException("AutoCalEccLagForOr3IsPos must be defined as \"true\" or \"false\"");
                            }
                            _state = StatesEnum.ECCLAGSIGN_OK;
                        }
                        else
                        {
                            throw new FileReaderException("The AutoCalEccLagForOr3IsPos definition can only contain 2 columns");
                        }
                        break;
                    case StatesEnum.ECCLAGSIGN_OK:
                        //Now get the individual parameter definitions
                        if (d[0] != "PARAMS")
                        {
                            throw new FileReaderException("The FwVersion has to be followed by PARAMS");
                        }
                        // The PARAMS line carries no data, and any extra columns on it are
                        // ignored.
                        _state = StatesEnum.PARAMS_OK;
                        break;
                    case StatesEnum.PARAMS_OK:
                        //Check if it is a valid parameter
                        if (!ValidParamList.Contains(d[0]))
                        {
                            throw new FileReaderException("The parameter " + d[0] + " is not defined for the product " + _picProduct.Name);
                        }
                        if (d.Length > 2)//index and value defined
                        {
                            int arrayIndex;
                            UInt16 value;
                            // Example: "NInc\t2\t500" stores NInc at index 2 with value 500. The
                            // value must fit 0 to 65535, and columns after the third are ignored.
                            if (Int32.TryParse(d[1], out arrayIndex) && UInt16.TryParse(d[2], out value))
                            {
                                //All fine, store the definition
                                _picProduct.ParamDefinitions.Add(new PicProductParam(d[0], arrayIndex, value));
                            }
                            else
                            {
                                throw new FileReaderException("The definition of the parameter " + d[0] + " is ill formed: " +
                                                  d[1] + " needs to be an integer and " + d[2] + " an uint16");
                            }
                        }
                        else if (d.Length > 1)//parameter only defines the array index
                        {
                            int arrayIndex;
                            // With only an index column, the parameter is stored with value 0.
                            if (Int32.TryParse(d[1], out arrayIndex))
                            {
                                //All fine, store the definition
                                _picProduct.ParamDefinitions.Add(new PicProductParam(d[0], arrayIndex, 0));
                            }
                            else
                            {
                                throw new FileReaderException("The definition of the parameter " + d[0] + " is ill formed: " +
                                                  d[1] + " needs to be an integer");
                            }
                        }
                        else
                        {
                            // Reached by a valid parameter name standing alone on its line.
                            throw new FileReaderException("The parameter definition must contain at least 2 columns: name\tindex\tvalue (optional)");
                        }
                        break;
                }
            }


            // A stream that ends before the AutoCalEccLagForOr3IsPos line, the last that defines
            // the product, fails; the PARAMS section may be missing or empty.
            if (_state < StatesEnum.ECCLAGSIGN_OK)
            {
                throw new FileReaderException("PicProduct file ends before its AutoCalEccLagForOr3IsPos definition");
            }
            return _picProduct;
        }

        /// <summary>
        /// Each member names the last header line read. The declared order matters because the
        /// end-of-stream check compares states with &lt;.
        /// </summary>
        private enum StatesEnum
        {
            STARTING,
            NAME_OK,
            HWTYPE_OK,
            HWIFTYPE_OK,
            FWTYPE_OK,
            FWVERSION_OK,
            ECCLAGSIGN_OK,
            /// <summary>
            /// Final state: every later non-blank line is read as a parameter, so a repeated PARAMS
            /// line fails the name check.
            /// </summary>
            PARAMS_OK
        }
    }
}

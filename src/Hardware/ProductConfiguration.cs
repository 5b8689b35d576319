/*
 * Groups an encoder's core settings, one lookup table per chip index, the serial number, the
 * encoder type and the selected table option. Setting the option pushes the matching chip option
 * from the active product into every table, and InitLUT rebuilds the tables and seeds the option
 * from a default chip. CanWrite and both copy methods visit the core, each table and the serial
 * number.
 */
using csem.Serialization.ParameterNodes;
using Quanorix.API.Definitions;
using Quanorix.API.Product;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;

namespace Quanorix.API.Hardware
{
	[ParameterNode()]
	public class ProductConfiguration : EncoderConfigurationBase 
	{
		bool _enabled;
		CoreEncoderConfiguration _core;
		Dictionary<int, EncoderLUT> _lut = new Dictionary<int, EncoderLUT>();
		LUTOption _selectedLUTOption;
		SerialNumber _encoderSN;
		string _encoderType;

		private ProductConfiguration()
		{

		}

		public ProductConfiguration(ConfigurationLocation loc) : base(loc)
		{
			_core = new CoreEncoderConfiguration(loc);
			_selectedLUTOption = new LUTOption(0x00, 0x00);
			_encoderSN = new SerialNumber(loc);
		}

		public bool Enabled
		{
			get
			{
				return _enabled;
			}
			set
			{
				ChangeProperty(ref _enabled, value);
			}
		}

		[ParameterNodeProperty]
		public CoreEncoderConfiguration Core
		{
			get
			{
				return _core;
			}
			set
			{
				ChangeProperty(ref _core, value);
			}
		}
		
		[ParameterNodeProperty]
		public LUTOption SelectedLUTOption
		{
			get
			{
				return _selectedLUTOption;
			}
			set
			{
				// Only a changed option triggers the update: each table gets the first option
				// under ConfigurationEnum.D, on the product chip with the same index, whose Option
				// number matches. First throws if none matches, and the tables are updated before
				// the field changes.
				if(!value.Equals(_selectedLUTOption))
				{
					foreach (var kvp in LUT)
					{
						kvp.Value.LUTOption = EncoderManager.Instance.ActiveProduct.Chips[kvp.Key].
							ConfigurationOptions[ConfigurationEnum.D].
								First(x => x.Option == value.Option) as LUTOption;
					}
				}
				ChangeProperty(ref _selectedLUTOption, value);
			}
		}

		[ParameterNodeProperty]
		public Dictionary<int, EncoderLUT> LUT
		{
			get
			{
				return _lut;
			}
			set
			{
				ChangeProperty(ref _lut, value);
			}
		}

		[ParameterNodeProperty(IgnoreReadingNonExistant = true)]
		[DisplayName("Encoder SN")]
		public SerialNumber SN
		{
			get
			{
				return _encoderSN;
			}
			set
			{
				ChangeProperty(ref _encoderSN, value);
			}
		}

		[ParameterNodeProperty]
		public string EncoderType
		{
			get
			{
				return _encoderType;
			}
			set
			{
				ChangeProperty(ref _encoderType, value);
			}
		}

		private bool LUTCanWrite()
		{
			var result = true;
			// An empty table set yields true.
			foreach (var kvp in LUT)
			{
				result &= kvp.Value.CanWrite;
			}
			return result;
		}

        public bool CanWrite
        {
            get
            {
                return Core.CanWrite && LUTCanWrite() && SN.CanWrite;
            }
        }

        public override void CopyFrom(EncoderConfigurationBase src)
		{
			if(src is ProductConfiguration prodConfig)
			{
				Core.CopyFrom(prodConfig.Core);
				// Walks this instance's keys, so the source must hold every one of them or the
				// indexer throws, and extra source keys are ignored; a source of another type
				// changes nothing.
				foreach(var kvp in LUT)
				{
					kvp.Value.CopyFrom(prodConfig.LUT[kvp.Key]);
				}
				SN.CopyFrom(prodConfig.SN);
			}
		}

		public void CopyFromWOTarget(EncoderConfigurationBase src)
		{
			if (src is ProductConfiguration prodConfig)
			{
				// Differs from CopyFrom only in calling CopyFromWOTarget on the core.
				Core.CopyFromWOTarget(prodConfig.Core);
				foreach (var kvp in LUT)
				{
					kvp.Value.CopyFrom(prodConfig.LUT[kvp.Key]);
				}
				SN.CopyFrom(prodConfig.SN);
			}
		}


		public override string ToString()
		{
			// A null EncoderType gives no parts and a type without a dash gives no prefix.
			// Example: type AB-X, orientation 1, max speed 5, resolution 12, LUT option 3, voltage
			// 2 gives AB-1051232; a missing value is written as zeros of its width.
			var parts = EncoderType?.Split('-') ?? new string[] { };
			if(parts.Length > 1)
			{
				return
					$"{parts[0]}-{Core?.Orientation?.Option.ToString("0") ?? "0"}{Core?.MaxSpeed?.Option.ToString("00") ?? "00"}{Core?.Resolution?.Option.ToString("00") ?? "00"}{SelectedLUTOption?.Option.ToString("0") ?? "0"}{Core?.Voltage?.Option.ToString("0") ?? "0"}";
			}
			else
			{
				return
					$"{Core?.Orientation?.Option.ToString("0") ?? "0"}{Core?.MaxSpeed?.Option.ToString("00") ?? "00"}{Core?.Resolution?.Option.ToString("00") ?? "00"}{SelectedLUTOption?.Option.ToString("0") ?? "0"}{Core?.Voltage?.Option.ToString("0") ?? "0"}";
			}
		}

		public override void SetConfig(ParameterNode node)
		{
			
		}

		public override ParameterNode GetConfig()
		{
			return null;
		}

        public void InitLUT(int nbrOfChips, int defaultChipIndex, ConfigurationLocation loc)
        {
            // Writes _lut directly, bypassing the LUT setter, so ChangeProperty is not called for
            // it; defaultChipIndex must lie in 0..nbrOfChips-1, and assigning SelectedLUTOption
            // runs its setter against the active product.
            _lut.Clear();
            for(int i = 0; i < nbrOfChips; i++)
            {
                _lut.Add(i, new EncoderLUT(loc));
            }

            SelectedLUTOption = _lut[defaultChipIndex].LUTOption;
        }
    }
}

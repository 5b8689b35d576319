using Quanorix.API.Definitions;
using Quanorix.API.Hardware;
using Quanorix.API.Results;
using Quanorix.API.SocketData;
using csem.DataBinding;
using csem.Serialization.ParameterNodes;
using System;
using System.Collections.Generic;

namespace Quanorix.API.Linearisation
{
	/// <summary>
	/// Linearises the device using the manual method.
	/// </summary>
	public class ManualLinearisation : LinearisationBase
    {
        #region Properties
        /// <summary>
        /// The last read absolute position expressed in [µm].
        /// </summary>
        public double AbsoluteRefPosition { get; private set; }

        /// <summary>
        /// The averaged absolute position expressed in [µm].
        /// </summary>
        public double ReferencePosition { get; private set; }

        #endregion
        #region Constructor

        public ManualLinearisation()
        {
        }
        #endregion


		public override void Start()
        {
            Status = LinearisationStatus.STARTING;


			// Clear out all old values first
			MeasurementClusters.Clear();

            // Set configuration
            InterfaceBoard.Instance.ResetUponIndex = true;

			// First: get goal. Next: set goal-dependent parameter(s) and set these in EncoderManager.Instance.ActiveChip.MemoryMap...LinearisationRAM
			switch (Configuration.Goal)
			{
				case LinearisationConfiguration.GoalEnum.NEW_LINEARISATION:
					EncoderLUT DefaultLut = new EncoderLUT(API.Definitions.ConfigurationLocation.RAM);
					DefaultLut.FromFile("ConfigurationFiles/DefaultLUT.xml");
					// The default LUT is loaded before a new measurement, so points are taken
					// without any earlier correction applied. Verification keeps the stored LUT.
					if (EncoderManager.Instance.ActiveChip?.MemoryMap?.ConfigurationRAM.LUT.Equals(DefaultLut) == false)
						EncoderManager.Instance.ActiveChip?.MemoryMap?.ConfigurationRAM.LUT.CopyFrom(DefaultLut);
					break;
				case LinearisationConfiguration.GoalEnum.VERIFICATION:
					break;
				// An unknown goal returns while Status is still STARTING, never reaching READY.
				default:
					return;
			}


			Status = LinearisationStatus.READY;
        }

        public override void Cancel()
        {
		}

        public void ReadNextMeasurementPoint()
        {
            CounterResult results = InterfaceBoard.Instance.ReadSingleMeasurement(1) as CounterResult;

			// The encoder position of the point is the counter just read, in display units.
			double QuanorixPos = InterfaceBoard.Instance.ActiveConfiguration.Core.CalculateDisplayUnitFromCount(results.ABCounter);

            LinearizationCluster newCluster = new LinearizationCluster(QuanorixPos);
            // This uses ReferencePosition, which nothing in this class assigns, so it stays at its
            // default unless set elsewhere.
            LinearisationMeasurementPoint mp = new LinearisationMeasurementPoint(ReferencePosition, QuanorixPos);
            newCluster.AddPoint(mp);
            if (!MeasurementClusters.TryAdd(mp.QuanorixPosition, newCluster))
            {
                MeasurementClusters[mp.QuanorixPosition].AddPoint(mp);
            }
		}
    }
}

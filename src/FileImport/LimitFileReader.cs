/*
 * Parses a tab-separated limit file into a TestSequence of tests, each with a block limit and
 * per-result limits. A line beginning "Test" creates the sequence, each "TEST_" line starts a new
 * test built by createTest, and every other line adds a named limit to the test most recently
 * started. A test is added to the sequence only when the next "TEST_" line or the end of input is
 * reached. createTest maps the block name to a class name by the active GlobalDefinitions mode and
 * creates it by reflection, falling back to NonExecutableTest.
 */
using System.Collections.Generic;
using System.IO;
using System;
using System.Globalization;
using System.Linq;
using Quanorix.API.Test;
using System.Reflection;
using Quanorix.API.Definitions;
using Quanorix.API.Database;
using csem.Log;

namespace Quanorix.API.FileImport
{
    public class LimitFileReader : FileReader<TestSequence>
    {
        /// <summary>
        /// Returns null on empty input, which the base Read turns into a FileReaderException. Any
        /// parse problem throws FileReaderException and aborts the whole import.
        /// </summary>
        protected override TestSequence fromStreamReader(StreamReader reader, int chipid = 0)
        {
            TestSequence result = null;
            Quanorix.API.Test.Test testBlock = null;

            while (!reader.EndOfStream)
            {
                var line = reader.ReadLine();

                var columns = line.Split('\t');

                // The match is case-sensitive, so "TEST_" lines do not start with "Test" and fall
                // through to the next branch.
                if (line.StartsWith("Test"))
                {
                    result = new TestSequence();
                }
                else if (line.StartsWith("TEST_"))
                {
                    if (result == null)
                        throw new FileReaderException("Missing or incorrect header in LimitFile. Aborting import.");

                    // The previous test is complete once a new block begins, so it is stored here;
                    // the last one is stored after the loop.
                    if (testBlock != null)
                        result.Tests.Add(testBlock);

                    // Example: "TEST_Supply" gives the block name "Supply".
                    var blockName = columns[0].Remove(0, 5);   // assumes always "TEST_" in front

                    string[] conditions = null;
                    // Column 1 holds comma-separated conditions; with only one column, conditions
                    // stays null and is passed on as null.
                    if (columns.Length > 1)
                    {
                        conditions = columns[1].Split(',');
                    }

                    var activity = createTest(blockName, conditions);
                    var limit = new Limit();
                    // Columns 2 and 3 are the block minimum and maximum. The catch takes every
                    // exception, so a line with fewer than four columns is also reported as a
                    // format error.
                    try
                    {
                        limit.Minimum = double.Parse(columns[2], NumberStyles.Any, CultureInfo.InvariantCulture);
                        limit.Maximum = double.Parse(columns[3], NumberStyles.Any, CultureInfo.InvariantCulture);

                        activity.Limits.Add("BLOCK", limit);
                    }
                    catch
                    {
                        throw new FileReaderException("TestBlock " + blockName + " limits are not in the double format. \nLine: " + line);
                    }

                    testBlock = activity;
                }
                else if (line != null)
                {
                    if (testBlock == null)
                        throw new FileReaderException("Missing or incorrect start of Test in LimitFile. Start TEST_xx first with block limits. Add additonal results thereafter. Aborting import.");
                    
                    // A result line must name one of the test's available result names, but a
                    // NonExecutableTest accepts any name.
                    if (!testBlock.AvailableTestResultNames.Contains(columns[0]) && !(testBlock is NonExecutableTest))
                        throw new FileReaderException("Incorrect limit for test " + testBlock.Name + ". Limit must be one of the available limits for this test. Aborting import.");


                    // A result line needs at least six columns: name, a column 1 that is not read,
                    // minimum, maximum, unit and an integer block value. Example:
                    // "Current\t\t0.1\t0.2\tA\t1" gives limits 0.1 to 0.2 in unit A with
                    // BlockValue 1; further columns are ignored.
                    if (columns.Length > 5)
                    {
                        var limit = new Limit();
                        try
                        {
                            limit.Minimum = double.Parse(columns[2], NumberStyles.Any, CultureInfo.InvariantCulture);
                            limit.Maximum = double.Parse(columns[3], NumberStyles.Any, CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            throw new FileReaderException("Test " + columns[0] + " limits are not in the double format. \nLine: " + line);
                        }
                        
                        limit.Unit = columns[4];
                        Int32 blockValue;
                        if(Int32.TryParse(columns[5], out blockValue))
                        {
                            limit.BlockValue = blockValue;
                        }
                        else
                        {
                            throw new FileReaderException("Test " + columns[0] + " has a block value that is not an integer. \nLine: " + line);
                        }

                        testBlock.Limits.Add(columns[0], limit);
                    }
                    else
                    {
                        throw new FileReaderException("Invalid line found in limit file: \n" + line);
                    }
                }
            }
            // result is not null here, because a "TEST_" line is accepted only after the header
            // has created it.
            if (testBlock != null)
                result.Tests.Add(testBlock);

            return result;
        }

        /// <summary>
        /// Turns a block name into a Test instance named "BLOCK_" plus the name, with conditions
        /// applied. In PanelTestSW mode an unknown name throws; in PCBTestSW and the default mode
        /// an unknown name leaves type empty, so NonExecutableTest is used.
        /// </summary>
        private Quanorix.API.Test.Test createTest(string testName, string[] conditions)
        {
            var type = string.Empty;
            try
            {
                // Exceptions raised while choosing the class name, including the default-case
                // throw below, are caught at the end of this try and rewrapped with the inner
                // exception's text.
                if (GlobalDefinitions.IsPanelTestSW)
                {
                    switch (testName)
                    {
                        case "Continuity":
                            type = "Quanorix.PanelTestSW.Test.ContinuityTest";
                            break;

                        case "Supply":
                            type = "Quanorix.PanelTestSW.Test.PTSWSupplyTest";
                            break;

                        case "Communication":
                            type = "Quanorix.PanelTestSW.Test.PTSWCommunicationTest";
                            break;

                        case "Frequency":
                            type = "Quanorix.PanelTestSW.Test.FrequencyTest";
                            break;

                        case "Offset":
                            type = "Quanorix.PanelTestSW.Test.OffsetTest";
                            break;

                        case "OTPProgramAndCheck":
                            type = "Quanorix.PanelTestSW.Test.OTPProgramAndCheck";
                            break;

                        default:
                            throw new FileReaderException("Test \"" + testName + "\" not implemented or spelled incorrectly.");
                    }
                }
                else if (GlobalDefinitions.IsPCBTestSW)
                {
                    switch (testName)
                    {
                        case "Supply":
                            type = "PCBTestSW.Test.PCBSupplyTest";
                            break;

                        case "Communication":
                            type = "PCBTestSW.Test.PCBCommunicationTest";
                            break;

                        case "CindyConfiguration":
                            type = "PCBTestSW.Test.CindyConfigurationTest";
                            break;

                        case "ProductSpecific":
                            type = "PCBTestSW.Test.ProductSpecificTest";
                            break;
                    }
                }
                else
                {
                    switch (testName)
                    {
                        case "Supply":
                            type = "Quanorix.API.Test.SupplyTest";
                            break;

                        case "Communication":
                            type = "Quanorix.API.Test.CommunicationTest";
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                throw new FileReaderException(string.Format("Could not retrieve information from database for test named \"{0}\". {1}", testName, e));
            }

            Type t = null;
            if (type != string.Empty)
            { 
                // All assemblies loaded in the current domain are searched and the first that
                // defines the full name wins, so the implementing assembly must already be loaded
                // or the test falls back to NonExecutableTest.
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    t = assembly.GetType(type);
                    if (t != null)
                        break;
                }
            }
            
            if (t == null)
            {
                t = typeof(NonExecutableTest);
            }

            if (t != null)
            {
                // CreateInstance needs a public parameterless constructor. If the type is not a
                // Test, "as" yields null and setting Name throws, which the outer catch reports as
                // a parse failure.
                var result = Activator.CreateInstance(t) as Quanorix.API.Test.Test;

                try
                {
                    result.Name = "BLOCK_" + testName;
                    
                    // A FileReaderException from SetConditions is wrapped here and again by the
                    // outer catch, so the final message nests both.
                    try
                    {
                        result.SetConditions(conditions);
                    }
                    catch (FileReaderException fre)
                    {
                        throw new FileReaderException(string.Format("Test conditions of test \"{0}\" could not be parsed. File is invalid. {1}", result, fre));
                    }

                    return result;
                }
                catch (Exception e)
                {
                    throw new FileReaderException(string.Format("Test properties of test \"{0}\" could not be parsed. File is invalid. {1}", result, e));
                }
            }
            else
                throw new FileReaderException("Could not create test instance from FullClassname \"" + type +
                                              "\" in database. Database value might be wrong or implementation does not exist (yet).");
        }
    }
}

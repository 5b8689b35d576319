/*
 * Splits a file holding several concatenated XML documents into numbered files and merges such
 * numbered files back into one. Split writes name0.xml, name1.xml and so on beside the input.
 * Merge finds the parts by wildcard pattern, joins them in numeric order and deletes them.
 */
using System;
using System.IO;
using System.Text;

namespace Quanorix.API.FileWriter
{
    public static class XMLExtensions
    {
        /// <summary>
        /// Input must match pattern name[0].xml, name[1].xml. ...
        /// </summary>
        public static void MergeMultipleFiles(string directory, string inputFileNamePattern, string outputFile)
        {
            // Shorter names sort first, so name2 comes before name10 and the parts merge in
            // numeric order.
            var files = Directory.GetFiles(directory, inputFileNamePattern);
            Array.Sort(files, (a, b) => a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b));

            using (var output = File.Create(outputFile))
            {
                foreach (var file in files)
                {
                    using (var input = File.OpenRead(file))
                    {
                        input.CopyTo(output);
                    }

                    // Each part is deleted right after it is copied, and a carriage return byte
                    // follows it in the output.
                    File.Delete(file);

                    var charactersToAdd = Encoding.UTF8.GetBytes("\r");
                    output.Write(charactersToAdd, 0, charactersToAdd.Length);
                }
            }
        }

        public static void SplitXMLFiles(string inputFile, string outputFileNamePattern)
        {
            int count = 0;
            
            using (var reader = new StreamReader(inputFile))
            {   
                string readText;
                // The first part is opened before reading, so lines before the first "<?xml" go
                // into part 0; each later declaration closes the current part and starts the next.
                // Example: three declarations give name0.xml, name1.xml and name2.xml.
                StreamWriter writer = new StreamWriter(Path.Combine(Path.GetDirectoryName(inputFile), outputFileNamePattern + count.ToString() + ".xml"));

                while (!reader.EndOfStream)
                {
                    // WriteLine ends every line with Environment.NewLine, whatever line ends the
                    // input had.
                    readText = reader.ReadLine();

                    if (readText.Contains("<?xml"))
                    {
                        if (count > 0)
                        {
                            writer.Close();
                            writer = new StreamWriter(Path.Combine(Path.GetDirectoryName(inputFile), outputFileNamePattern + count.ToString() + ".xml"));
                        }
                        count++;
                    }

                    writer.WriteLine(readText);
                }
                writer.Close();
            }
        }
    }
}

/*
 * Builds CSV text for a result of type T and saves it: the constructor writes a three-line header
 * into CSVStringBuilder, a subclass's saveToFile appends the body, and SaveToFile writes the
 * buffer to disk.
 */
using System.IO;
using System.Text;

namespace Quanorix.API.FileWriter
{
    public abstract class CSVFileWriterBase<T> 
    {
        public const string DEFAULT_FILE_VERSION = "1.0";
        protected StringBuilder CSVStringBuilder { get; set; } = new StringBuilder();

        public CSVFileWriterBase(int version)
        {
            Version = version;
            CSVStringBuilder.AppendLine("sep=,");
            CSVStringBuilder.AppendLine("File Writer, " + GetType().Name);
            CSVStringBuilder.AppendLine(string.Format("File Version, {0}", Version));
        }

        public string FileName { get; set; }
        public int Version { get; protected set; }

        public void SaveToFile(T result, string fileName)
        {
            saveToFile(result);
            // File.WriteAllText replaces any existing file at fileName.
            File.WriteAllText(fileName, CSVStringBuilder.ToString());
        }

        protected abstract void saveToFile(T result);
    }
}

using csem.Log;
using System;
using Quanorix.API.Test;
using System.IO;

namespace Quanorix.API.FileImport
{
    public class FileReaderException : Exception
    {
        public FileReaderException(string msg) : base(msg)
        {

        }
    }

    /// <summary>
    /// Parses a file into a DataBlob subtype and keeps the raw content in its Data property.
    /// </summary>
    public abstract class FileReader<T> where T: DataBlob
    {
        protected csem.Log.Logger _logger;
        protected abstract T fromStreamReader(StreamReader reader, int chipid = 0);

        /// <summary>
        /// chipid defaults to 0, the first chip, as in the byte overload.
        /// </summary>
        public T Read(string filename, int chipid = 0)
        {
            var result = default(T);

            using (var reader = new StreamReader(filename))
            {
                // After parsing, the file is read again from its start; its lines are joined with
                // '\n' and stored as Data.
                result = fromStreamReader(reader, chipid);
                if (result == null)
                    throw new FileReaderException("File " + filename + " holds no definition.");
                reader.BaseStream.Seek(0, SeekOrigin.Begin);
                reader.DiscardBufferedData();
                
                string data = string.Empty;
                while (!reader.EndOfStream)
                {
                    data += reader.ReadLine() + '\n';
                }

                result.Data = DataBlob.StringToBlobArray(data);
            }

            return result;
        }

        public T Read(byte[] data, int chipid = 0)
        {
            var result = default(T);

            using (var reader = new StreamReader(new MemoryStream(data)))
            {
                result = fromStreamReader(reader, chipid);
                if (result == null)
                    throw new FileReaderException("The data holds no definition.");
                // Unlike the file overload, the input bytes are kept as they are, line ends
                // included.
                result.Data = data;
            }

            return result;
        }
    }

    
}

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
        /// chipid defaults to -1 here but to 0 in the byte overload.
        /// </summary>
        public T Read(string filename, int chipid = -1)
        {
            var result = default(T);

            using (var reader = new StreamReader(filename))
            {
                // The parser may stop early; only the lines it leaves unread are joined with '\n'
                // and stored as Data, not the whole file.
                result = fromStreamReader(reader, chipid);
                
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
                // Unlike the file overload, the full input bytes are kept regardless of how far
                // parsing got.
                result.Data = data;
            }

            return result;
        }
    }

    
}

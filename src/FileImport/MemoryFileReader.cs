/*
 * Parses a tab-separated memory map into a MemoryMapping for one chip, keyed by OTP address. The
 * first line only triggers creation of the mapping and the second is a skipped header. Each later
 * line holds a name, OTP address and related address, followed by a pair of mask columns per chip;
 * chipIndex picks which pair is read. Any malformed value throws FileReaderException.
 */
using Quanorix.API.Product;
using System;
using System.Globalization;
using System.IO;

namespace Quanorix.API.FileImport {
    public class MemoryFileReader : FileReader<MemoryMapping> {
        protected override MemoryMapping fromStreamReader(StreamReader reader, int chipIndex = 0) {
            MemoryMapping result = null;

            // The line count, not the content, decides each line's role, so the first two lines
            // are never inspected.
            var lineCounter = 0;
            while (!reader.EndOfStream) {
                var line = reader.ReadLine();

                switch (lineCounter) {
                    case 0: // file type
                        result = new MemoryMapping(chipIndex);
                        break;
                    case 1: //header
                        break;
                    default:
                        var tokens = line.Split('\t');

                        // The chip's primary mask column must exist, while its related mask column
                        // may be missing. Example: chipIndex 1 needs at least six columns, reads
                        // the primary mask from column 5 and the related mask from column 6 when
                        // present.
                        if (tokens.Length >= 4 + chipIndex * 2) {
                            // These defaults stay in place when the optional columns are empty.
                            UInt16 otpAddress = 0xFFFF;
                            UInt16 relatedAddress = 0xFFFF;
                            Byte   primaryMask = 0xFF;
                            Byte   relatedMask = 0xFF;

                            // A hex text that does not parse fails like a missing "0x" prefix.
                            if (tokens[1].StartsWith("0x")) {
                                // "0x" is stripped before hex parsing, so "0x1A0" gives 416;
                                // values above 0xFFFF, or above 0xFF for masks, fail TryParse and
                                // throw. The OTP address is mandatory, but the related address and
                                // masks may be empty.
                                if (!UInt16.TryParse(tokens[1].Remove(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out otpAddress))
                                    throw new FileReaderException("Hex number representation awaited but not found.");
                            }
                            else throw new FileReaderException("Hex number representation awaited but not found.");

                            if (tokens[2].StartsWith("0x")) {
                                if (!UInt16.TryParse(tokens[2].Remove(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out relatedAddress))
                                    throw new FileReaderException("Hex number representation awaited but not found.");
                            }
                            else if (tokens[2] != "")
                                throw new FileReaderException("Hex number representation awaited but not found.");

                            if (tokens[3 + chipIndex * 2].StartsWith("0x")) {
                                if (!Byte.TryParse(tokens[3 + chipIndex * 2].Remove(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out primaryMask))
                                    throw new FileReaderException("Hex number representation awaited but not found.");
                            }
                            else if (tokens[3 + chipIndex * 2] != "")
                                throw new FileReaderException("Hex number representation awaited but not found.");

                            if (tokens.Length > 4 + chipIndex * 2) {
                                if (tokens[4 + chipIndex * 2].StartsWith("0x")) {
                                    if (!Byte.TryParse(tokens[4 + chipIndex * 2].Remove(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out relatedMask))
                                        throw new FileReaderException("Hex number representation awaited but not found.");
                                }
                                else if (tokens[4 + chipIndex * 2] != "")
                                    throw new FileReaderException("Hex number representation awaited but not found.");
                            }

                            // Any failure of Add is reported as a non-unique OTP address.
                            try {
                                result.MemoryEntries.Add(otpAddress, new MemoryEntry(tokens[0], otpAddress, relatedAddress, primaryMask, relatedMask));
                            }
                            catch (Exception e) {
                                throw new FileReaderException(string.Format("Adding memory entry to dictionary failed. OTP address not unique. {0}", e));
                            }
                        }
                        // A blank line, such as a trailing one, has one column and is skipped.
                        else if (line != "") {
                            throw new FileReaderException("Invalid column count for MemoryMap entry. Parsing file failed!");
                        }
                        break;
                }
                lineCounter++;
            }

            // Null only when the input had no lines; the base Read then throws.
            return result;
        }
    }
}

// Stand-in for the instrument's firmware loader C167load.exe. It talks to no device: it checks
// the arguments and the Intel HEX file that FwLoaderUI passes and returns the loader's exit codes.
// Codes 12, 13, 14, 17, 20 and 21 come from the device and are never returned here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace C167load
{
    static class Program
    {
        private const int HEX_FILE_NOT_FOUND = 11;
        private const int UNKNOWN_PRODUCT_ID = 15;
        private const int DOWNLOAD_ERROR = 16;
        private const int CALIBRATION_OK = 18;
        private const int CALIBRATION_FAILED = 19;

        private static string _logFile = string.Empty;

        /// <summary>
        /// /D updates with /F, /S, /I and /L; /Q calibrates with /S, /I and /L. /N changes nothing.
        /// </summary>
        static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            foreach (string arg in args)
            {
                if (arg.Length >= 2 && arg[0] == '/')
                {
                    options[arg.Substring(1, 1).ToUpperInvariant()] = arg.Substring(2).Trim('"');
                }
            }
            _logFile = Option(options, "L");
            Log(string.Format("C167load arguments: \"{0}\".", string.Join(" ", args)));

            int result = options.ContainsKey("Q") ? Calibrate(options) : Download(options);
            Log(string.Format("C167load exit code: {0}.", result));
            return result;
        }

        private static int Calibrate(Dictionary<string, string> options)
        {
            return Option(options, "I") == "3020" && !string.IsNullOrWhiteSpace(Option(options, "S")) ?
                CALIBRATION_OK : CALIBRATION_FAILED;
        }

        private static int Download(Dictionary<string, string> options)
        {
            string hexFile = Option(options, "F");
            if (hexFile.Length == 0 || !File.Exists(hexFile))
            {
                return HEX_FILE_NOT_FOUND;
            }
            string productId = Option(options, "I");
            if (productId != "3020" && productId != "1530")
            {
                return UNKNOWN_PRODUCT_ID;
            }

            int dataBytes = 0;
            foreach (string line in File.ReadAllLines(hexFile))
            {
                byte[] record = ParseRecord(line.Trim());
                if (record == null)
                {
                    Log(string.Format("Not a valid Intel HEX record: \"{0}\".", line));
                    return DOWNLOAD_ERROR;
                }
                if (record[3] == 0)
                {
                    dataBytes += record[0];
                }
            }
            Log(string.Format("Would send {0} data bytes of \"{1}\" to serial number {2}, product id {3}.",
                dataBytes, hexFile, Option(options, "S"), productId));
            return 0;
        }

        /// <summary>
        /// Returns the bytes of a record ":LLAAAATT<data>CC", or null when the line is not one or
        /// its checksum is wrong (all bytes, checksum included, add up to 0 modulo 256).
        /// </summary>
        private static byte[] ParseRecord(string line)
        {
            if (line.Length < 11 || line[0] != ':' || line.Length % 2 == 0)
            {
                return null;
            }
            var bytes = new byte[(line.Length - 1) / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(line.Substring(1 + 2 * i, 2), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out bytes[i]))
                {
                    return null;
                }
            }
            if (bytes.Length != bytes[0] + 5 || bytes.Sum(b => b) % 256 != 0)
            {
                return null;
            }
            return bytes;
        }

        private static string Option(Dictionary<string, string> options, string name)
        {
            string value;
            return options.TryGetValue(name, out value) ? value : string.Empty;
        }

        private static void Log(string text)
        {
            if (_logFile.Length > 0)
            {
                File.AppendAllLines(_logFile, new List<string>
                    {
                        string.Format("{0:yyyy.MM.dd HH:mm:ss.fff} {1}", DateTime.Now, text),
                    });
            }
        }
    }
}

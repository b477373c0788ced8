/*
 * Stand-in for DWSIM's automation entry point, not DWSIM itself. Flowsheets are saved in the
 * stand-in's own format: .NET binary serialization of the whole flowsheet, gzip-compressed when
 * asked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;

namespace DWSIM.Automation
{
    public class Automation3
    {
        public Flowsheet CreateFlowsheet() { return new Flowsheet(); }

        public Flowsheet LoadFlowsheet(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            Stream stream = new MemoryStream(data);
            if (data.Length > 1 && data[0] == 0x1f && data[1] == 0x8b) stream = new GZipStream(stream, CompressionMode.Decompress);
            using (stream) return (Flowsheet)new BinaryFormatter().Deserialize(stream);
        }

        public void SaveFlowsheet(Flowsheet flowsheet, string path, bool compressed)
        {
            using (FileStream file = File.Create(path))
            using (Stream stream = compressed ? (Stream)new GZipStream(file, CompressionMode.Compress) : file)
                new BinaryFormatter().Serialize(stream, flowsheet);
        }

        /// <summary>Runs the plain calculation and returns the errors met; an empty list means solved.</summary>
        public List<Exception> CalculateFlowsheet4(Flowsheet flowsheet) { return flowsheet.Calculate(); }
    }
}

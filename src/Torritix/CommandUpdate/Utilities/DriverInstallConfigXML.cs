/*
 * Provides XML load and save for classes derived from XmlSerialized, together with the object
 * graph of a driver-install configuration: a root holding a list of iterations, each with one
 * install result, plus a state counter. Every read builds its XmlReader from
 * CreateSafeReaderSettings. Deserialization errors whose inner exception is an XmlException are
 * rethrown as that inner exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Torritix.CommandUpdate.Utilities
{
    public abstract class XmlSerialized
    {
        public void SaveToFile(string path)
        {
            // GetType() gives the derived type, so the derived class's own properties are written,
            // not just the base's.
            XmlSerializer s = new XmlSerializer(this.GetType());
            // File.Create overwrites an existing file, so the saved XML fully replaces the
            // previous contents.
            using (FileStream ostream = File.Create(path))
            {
                s.Serialize(ostream, this);
                ostream.Flush();
                ostream.Close();
            }
        }
        public string ToXml()
        {
            string ret = string.Empty;
            XmlSerializer s = new XmlSerializer(this.GetType());
            using (MemoryStream istream = new MemoryStream())
            using (StreamReader reader = new StreamReader(istream))
            {
                s.Serialize(istream, this);
                istream.Flush();
                // The stream must be rewound after serializing, or the reader would start at the
                // end and return an empty string.
                istream.Position = 0;
                ret = reader.ReadToEnd();
                reader.Close();
                istream.Close();
            }
            return ret;
        }

        public static T LoadFromFile<T>(string path) where T: XmlSerialized
        {
            using(FileStream istream = File.OpenRead(path))
            {
                return XmlSerialized.FromStream<T>(istream);
            }
        }
        public static T FromXml<T>(string data) where T: XmlSerialized
        {
            XmlSerializer s = new XmlSerializer(typeof(T));
            // The string is written into memory through a StreamWriter with its default UTF-8
            // encoding, then rewound so the reader starts at the first byte.
            using (StreamWriter istream = new StreamWriter(new MemoryStream()))
            {
                istream.Write(data);
                istream.Flush();
                istream.BaseStream.Position = 0;
                try
                {
                    return s.Deserialize(XmlReader.Create(istream.BaseStream, CreateSafeReaderSettings())) as T;
                }
                catch (Exception xmlSerException)
                {
                    // XmlSerializer wraps parse errors in an InvalidOperationException; unwrapping
                    // lets callers catch the XmlException directly, while other failures propagate
                    // unchanged.
                    if (xmlSerException.InnerException is System.Xml.XmlException)
                    {
                        throw xmlSerException.InnerException;
                    }
                    throw;
                }
            }
        }
        public static T FromStream<T>(Stream stream) where T : XmlSerialized
        {
            XmlSerializer s = new XmlSerializer(typeof(T));
            try
            {
                return s.Deserialize(XmlReader.Create(stream, CreateSafeReaderSettings())) as T;
            }
            catch (Exception xmlSerException)
            {
                if (xmlSerException.InnerException is System.Xml.XmlException)
                {
                    throw xmlSerException.InnerException;
                }
                throw;
            }
        }

        private static XmlReaderSettings CreateSafeReaderSettings()
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            // A document containing a DOCTYPE is rejected with an XmlException, and with no
            // resolver no external resource is fetched while reading.
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            return settings;
        }
    }

    [XmlRoot("DriverInstallConfiguration")]
    public class DriverInstallConfigXML : XmlSerialized
    {
        /// <summary>
        /// The serializer calls this constructor before filling in elements, so a file lacking
        /// Iterations or State still yields non-null objects.
        /// </summary>
        public DriverInstallConfigXML()
        {
            Iterations = new IterationList();
            State = new State();
        }
        [XmlElement("Iterations")]
        public IterationList Iterations { get; set; }
        [XmlElement("State")]
        public State State { get; set; }
        public void SetIterationResult(DriverInstallResult result)
        {
            IterationInfo i = new IterationInfo();
            i.DriversInstallResult = result;
            // Attempt is one-based and follows list order: with two iterations stored, the new one
            // gets attempt 3.
            i.Attempt = Iterations.Iteration.Count + 1;
            Iterations.Iteration.Add(i);
        }
    }

    public class IterationList
    {
        /// <summary>
        /// On a list, this writes each item as a repeated Iteration element directly inside
        /// Iterations, with no extra wrapper.
        /// </summary>
        [XmlElement("Iteration")]
        public List<IterationInfo> Iteration = new List<IterationInfo>();    
    }

    public class IterationInfo
    {
        internal IterationInfo() : base()
        {
            Attempt = 0;
        }
        [XmlAttribute("attempt")]
        public int Attempt { get; set; }

        [XmlElement("DriverInstallResult")]
        public DriverInstallResult DriversInstallResult = new DriverInstallResult();     
    }

    /// <summary>
    /// Each count and the state are single bytes, matching one byte slot of the exit code built by
    /// Program.GenerateExitCode; values must fit 0 to 255.
    /// </summary>
    public class DriverInstallResult
    {
        public DriverInstallResult()
        {
            DriverInstallState = 0;
            FailedPackages = 0;
            CopiedPackages = 0;
            InstalledPackages = 0;
        }
        [XmlElement("installState")]
        public byte DriverInstallState{ get; set;}

        [XmlElement("failedPackages")]
        public byte FailedPackages { get; set;}
        [XmlElement("copiedPackages")]
        public byte CopiedPackages {get;set;}
        [XmlElement("installedPackages")]
        public byte InstalledPackages { get; set; }    
    }

    public class State
    {
        private int _lastIterationValue;

        [XmlAttribute("lastIteration")]
        public int LastIteration
        {
            get { return _lastIterationValue; }
            // Negative values, whether set in code or read from the file, become 0:
            // lastIteration="-3" loads as 0.
            set { _lastIterationValue = (value < 0)? 0: value; }
        }
    }
}

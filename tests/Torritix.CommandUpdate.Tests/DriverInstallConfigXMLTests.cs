/*
 * Unit tests for the iteration configuration. Results appended through SetIterationResult get
 * consecutive attempt numbers and survive a round trip through a file and through an XML string.
 * Malformed XML and documents with a DTD are rejected.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Torritix.CommandUpdate.Utilities;
using Xunit;

namespace Torritix.CommandUpdate.Tests
{
    public class DriverInstallConfigXMLTests
    {
        /// <summary>
        /// Shared with DemoDpinstTests through using static, to build a result from its four byte
        /// fields.
        /// </summary>
        internal static DriverInstallResult Result(byte state, byte failed, byte copied, byte installed)
        {
            DriverInstallResult result = new DriverInstallResult();
            result.DriverInstallState = state;
            result.FailedPackages = failed;
            result.CopiedPackages = copied;
            result.InstalledPackages = installed;
            return result;
        }

        /// <summary>
        /// Flattens each iteration to "attempt:state,failed,copied,installed", joins them with
        /// semicolons and appends the last iteration, so one string comparison checks the whole
        /// configuration.
        /// </summary>
        static string Describe(DriverInstallConfigXML config)
        {
            return string.Join(";", config.Iterations.Iteration.Select(i => string.Format("{0}:{1},{2},{3},{4}",
                i.Attempt, i.DriversInstallResult.DriverInstallState, i.DriversInstallResult.FailedPackages,
                i.DriversInstallResult.CopiedPackages, i.DriversInstallResult.InstalledPackages)))
                + " last=" + config.State.LastIteration;
        }

        [Fact]
        public void IterationsAreNumberedAndRoundTripThroughFileAndXml()
        {
            DriverInstallConfigXML config = new DriverInstallConfigXML();
            config.SetIterationResult(Result(0x80, 2, 1, 3));
            config.SetIterationResult(Result(0xC0, 0, 4, 5));
            config.State.LastIteration = 1;
            // Attempts are numbered 1 and 2 in call order; 0x80 and 0xC0 show in decimal as 128
            // and 192.
            Assert.Equal("1:128,2,1,3;2:192,0,4,5 last=1", Describe(config));

            string path = Path.GetTempFileName();
            try
            {
                config.SaveToFile(path);
                Assert.Equal(Describe(config), Describe(XmlSerialized.LoadFromFile<DriverInstallConfigXML>(path)));
            }
            finally
            {
                File.Delete(path);
            }
            Assert.Equal(Describe(config), Describe(XmlSerialized.FromXml<DriverInstallConfigXML>(config.ToXml())));
        }

        [Fact]
        public void FromXmlRejectsMalformedXmlAndDtds()
        {
            Assert.Throws<XmlException>(() => XmlSerialized.FromXml<DriverInstallConfigXML>("<DriverInstallConfiguration><State>"));
            // Apart from its DTD this document is well-formed and its attribute value is valid, so
            // the expected exception comes from the DTD.
            Assert.Throws<XmlException>(() => XmlSerialized.FromXml<DriverInstallConfigXML>(
                "<!DOCTYPE DriverInstallConfiguration [<!ENTITY e \"1\">]><DriverInstallConfiguration><State lastIteration=\"&e;\"/></DriverInstallConfiguration>"));
        }
    }
}

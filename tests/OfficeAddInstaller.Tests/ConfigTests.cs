/*
 * Checks that the appconfig.json copied beside the tests parses into the expected add-ins and
 * settings. It also checks that an ini value written by one IniOperation is read back by another.
 */
using System;
using System.IO;
using Xunit;

namespace OfficeAddInstaller.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void FromJsonReadsTheShippedAddins()
        {
            var appConfig = AppConfig.FromJson(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appconfig.json")));

            Assert.Equal("10.0.40219", appConfig.VstoMinVersion);
            Assert.Equal("b2ccbb58f94c769f", appConfig.PublicKeyToken);
            Assert.StartsWith("<RSAKeyValue>", appConfig.PublicKey);
            Assert.EndsWith("vstor_redist.exe", appConfig.DepsDownloadUrl);
            // Assert.Equal compares the key sequences in order, so the add-ins must enumerate in
            // this order.
            Assert.Equal(new[] { "writermtg", "addinmtg" }, appConfig.Addins.Keys);
            var word = appConfig.Addins["writermtg"];
            Assert.Equal("writermtg", word.Id);
            Assert.Equal("word", word.Host);
            Assert.Equal(new[] { "WINWORD.EXE" }, word.HostImageNames);
            Assert.Equal("writermtg.vsto", word.VstoPath);
            Assert.Equal("AutoCatalog for Word", word.FriendlyName["en"]);
            Assert.Equal("AutoCatalogVSTO for Word", word.Description["en"]);
            Assert.Equal(3, word.LoadBehavior);
            Assert.Equal("excel", appConfig.Addins["addinmtg"].Host);
        }

        [Fact]
        public void IniWritesWhatANewReaderReadsBack()
        {
            // A fresh GUID file name keeps runs apart, and the finally block deletes the file.
            var iniPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            try
            {
                Assert.True(new IniOperation(iniPath, null).WriteIni("app", "language", "zh"));

                // A second instance shows the value reached the file rather than staying in the
                // writer. A key that was never written returns the given default.
                var reader = new IniOperation(iniPath, null);
                Assert.Equal("zh", reader.ReadIni("app", "language", "en"));
                Assert.Equal("none", reader.ReadIni("app", "region", "none"));
            }
            finally
            {
                File.Delete(iniPath);
            }
        }
    }
}

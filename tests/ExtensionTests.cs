using System.IO;
using System.Xml;
using Watchfire.AppScan.Configuration;
using Watchfire.AppScan.Extensibility;
using Watchfire.AppScan.Scan.Data;
using Watchfire.AppScan.Scan.ScanExpert;
using Xunit;

namespace SEHacmeAnalysisExt.Tests
{
    /// <summary>
    /// Loads, evaluates and applies the extension on the stand-in host, as the example does.
    /// </summary>
    public class ExtensionTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from a new
        /// configuration.
        /// </summary>
        private Host host = new Host();

        private static string Recommendation(string id, string text)
        {
            return "<Recommendation id=\"" + id + "\"><ShortDescription>" + text + "</ShortDescription><Description>" + text
                + "</Description><ExtendedInfo><Tunes/></ExtendedInfo></Recommendation>";
        }

        private static string Analysis(string locale, string indicator, string text)
        {
            return "<Analysis name=\"Hacme\" locale=\"" + locale + "\"><Setting name=\"Indicator\">" + indicator + "</Setting>"
                + Recommendation("UseTemplate", text) + "</Analysis>";
        }

        /// <summary>
        /// en-US uses indicator Hacme and texts "english", while fr-FR uses indicator Autre and
        /// texts "french".
        /// </summary>
        private static readonly string Locales = "<ScanExpert>" + Analysis("en-US", "Hacme", "english") + Analysis("fr-FR", "Autre", "french") + "</ScanExpert>";

        /// <summary>
        /// Pages go into the host before CreateAnalysis is called, and the temp directory is passed
        /// as the extension directory.
        /// </summary>
        private IScanExpertAnalysis Load(string locale, string xml, params string[] pages)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(dir, "hacme_config.xml"), xml);
            foreach (string page in pages)
            {
                host.ScanData.AppTreeRoot.GetApplicationData().VisitedUrls.Add(new BaseUrl(page));
            }
            return new SEHacmeAnalysisExt().CreateAnalysis(host, dir, locale);
        }

        private IScanExpertAnalysis LoadEnglish(params string[] pages)
        {
            return Load("en-US", "<ScanExpert>" + Analysis("en-US", "Hacme", "tune") + "</ScanExpert>", pages);
        }

        [Fact]
        public void FileWithoutScanExpertRootGivesNoAnalysis()
        {
            // A file whose root is not ScanExpert must give null, even though it holds an en-US
            // analysis.
            Assert.Null(Load("en-US", "<Other>" + Analysis("en-US", "Hacme", "tune") + "</Other>"));
        }

        [Fact]
        public void HeldLocaleGivesItsTextsWithTheEnglishIndicator()
        {
            // The page holds Hacme, not Autre, so getting one recommendation shows that the en-US
            // indicator still applies alongside the French texts.
            Assert.Equal("french", Assert.Single(Load("fr-FR", Locales, "Hacme").Evaluate(false)).ShortDescription);
        }

        [Theory]
        [InlineData("de-DE")]
        [InlineData("x\"y")]
        public void OtherLocalesFallBackToEnglish(string locale)
        {
            // A locale that contains a double quote must fall back to English just like an unknown
            // locale, rather than fail.
            Assert.Equal("english", Assert.Single(Load(locale, Locales, "Hacme").Evaluate(false)).Description);
        }

        [Fact]
        public void MatchingPageOnNewConfigurationGivesTheRecommendation()
        {
            IScanExpertRecommendation rec = Assert.Single(LoadEnglish("<p>other</p>", "<p>Hacme Bank</p>").Evaluate(false));

            Assert.Equal("Hacme-UseTemplate", rec.Id);
            // ExtendedInfo must be a whole document that starts with an XML 1.0 declaration, with
            // the template's Tunes element as its root.
            Assert.Equal("1.0", Assert.IsType<XmlDeclaration>(rec.ExtendedInfo.FirstChild).Version);
            Assert.Equal("Tunes", rec.ExtendedInfo.DocumentElement.Name);
        }

        [Fact]
        public void NoMatchingPageGivesNone()
        {
            Assert.Empty(LoadEnglish().Evaluate(false));
            Assert.Empty(LoadEnglish("<p>other</p>").Evaluate(false));
        }

        [Fact]
        public void DemoLoginCountsOnlyInBand()
        {
            IScanExpertAnalysis analysis = LoadEnglish("Hacme");
            IScanConfiguration config = host.ScanData.Config;
            config.PathLimit.Enabled = true;
            config.PathLimit.Value = 80;
            config.IgnorePathCase = true;
            config.JavaScriptLinksExecution = true;
            config.FormFill.FormProperties[0].Value = "demo_user";
            config.FormFill.FormProperties[1].Value = "PASSWORD_PLACEHOLDER";
            // Everything Apply sets is in place except the session mode, which is still None, so
            // the configuration still counts as untuned.
            Assert.Single(analysis.Evaluate(false));

            config.SessionManagement.Mode = SessionManagementMode.InBand;
            Assert.Empty(analysis.Evaluate(false));

            config.FormFill.FormProperties[1].Value = "other";
            // Changing only the password brings the recommendation back, so the demo credentials
            // are part of the tuned state.
            Assert.Single(analysis.Evaluate(false));
        }

        [Fact]
        public void DebugSuggestionRecommendsWithoutPages()
        {
            string xml = "<ScanExpert>" + Analysis("en-US", "Hacme", "tune").Replace("</Analysis>", Recommendation("DEBUG_SCAN_EXPERT", "debug") + "</Analysis>") + "</ScanExpert>";

            // There are no pages, yet the DEBUG_SCAN_EXPERT entry makes UseTemplate be
            // recommended, and that entry is not returned itself.
            Assert.Equal("Hacme-UseTemplate", Assert.Single(Load("en-US", xml).Evaluate(false)).Id);
        }

        [Fact]
        public void ApplyTunesTheSettingsAndLogin()
        {
            IScanExpertAnalysis analysis = LoadEnglish("Hacme");
            IScanConfiguration config = host.ScanData.Config;
            // These lists are seeded so the test can see Apply empty them.
            config.CustomErrorPages.Add("/error.html");
            config.PathFilters.List.Add("/admin");

            Assert.Single(analysis.Evaluate(false)).Apply();

            Assert.Empty(config.CustomErrorPages);
            Assert.True(config.PathLimit.Enabled);
            Assert.Equal(80, config.PathLimit.Value);
            Assert.True(config.IgnorePathCase);
            Assert.Empty(config.PathFilters.List);
            Assert.True(config.JavaScriptLinksExecution);
            Assert.Equal(SessionManagementMode.InBand, config.SessionManagement.Mode);
            Assert.Equal(new[] { "demo_user", "PASSWORD_PLACEHOLDER" }, config.FormFill.FormProperties.ConvertAll(f => f.Value));
            // After Apply, the same analysis sees the configuration as tuned and recommends
            // nothing.
            Assert.Empty(analysis.Evaluate(false));
        }
    }
}

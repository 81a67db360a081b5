// Stand-in for the scanner host's SDK: the types that the extension and the example call, with the
// host's part of loading an analysis, evaluating it and applying its recommendations.
using System.Collections.Generic;
using System.Xml;
using Watchfire.AppScan.Configuration;
using Watchfire.AppScan.Configuration.ScanExpert;
using Watchfire.AppScan.Scan.Data;
using Watchfire.AppScan.Scan.ScanExpert;

namespace Watchfire.AppScan
{
    public interface IAppScan
    {
        IScanManager Scan { get; }
    }

    public interface IScanManager
    {
        ScanData ScanData { get; }
        ScanExpertService ScanExpert { get; }
    }
}

namespace Watchfire.AppScan.Extensibility
{
    /// <summary>
    /// The host object that loads extensions: one scan with a new configuration.
    /// </summary>
    public class Host : IAppScan, IScanManager
    {
        public IScanManager Scan { get { return this; } }
        public ScanData ScanData { get; } = new ScanData();
        public ScanExpertService ScanExpert { get; } = new ScanExpertService();
    }
}

namespace Watchfire.AppScan.Scan.Data
{
    public class ScanData
    {
        public IScanConfiguration Config { get; } = new ScanConfiguration();
        public AppTreeNode AppTreeRoot { get; } = new AppTreeNode();
    }

    public class AppTreeNode
    {
        private ApplicationData data = new ApplicationData();

        public ApplicationData GetApplicationData() { return data; }
    }

    public class ApplicationData
    {
        public List<IBaseUrl> VisitedUrls { get; } = new List<IBaseUrl>();
    }

    public interface IBaseUrl
    {
        Request Request { get; }
    }

    /// <summary>
    /// A crawled URL whose request holds the response body.
    /// </summary>
    public class BaseUrl : IBaseUrl
    {
        public Request Request { get; } = new Request();

        public BaseUrl(string responseBody)
        {
            Request.ResponseBody = responseBody;
        }
    }

    public class Request
    {
        public string ResponseBody { get; set; } = string.Empty;
    }
}

namespace Watchfire.AppScan.Configuration
{
    public enum SessionManagementMode { None, InBand }

    public interface IScanConfiguration
    {
        List<string> CustomErrorPages { get; }
        PathLimit PathLimit { get; }
        bool IgnorePathCase { get; set; }
        PathFilters PathFilters { get; }
        bool JavaScriptLinksExecution { get; set; }
        SessionManagement SessionManagement { get; }
        FormFill FormFill { get; }
    }

    public interface IFormProperty
    {
        string GroupName { get; }
        string Value { get; set; }
    }

    /// <summary>
    /// What a new scan has: nothing tuned, and the login's user name and password fields empty.
    /// </summary>
    public class ScanConfiguration : IScanConfiguration
    {
        public List<string> CustomErrorPages { get; } = new List<string>();
        public PathLimit PathLimit { get; } = new PathLimit();
        public bool IgnorePathCase { get; set; }
        public PathFilters PathFilters { get; } = new PathFilters();
        public bool JavaScriptLinksExecution { get; set; }
        public SessionManagement SessionManagement { get; } = new SessionManagement();
        public FormFill FormFill { get; } = new FormFill();
    }

    public class PathLimit
    {
        public bool Enabled { get; set; }
        public int Value { get; set; }
    }

    public class PathFilters
    {
        public List<string> List { get; } = new List<string>();
    }

    public class SessionManagement
    {
        public SessionManagementMode Mode { get; set; }
    }

    public class FormFill
    {
        public List<IFormProperty> FormProperties { get; } = new List<IFormProperty>
        {
            new FormProperty("InternalAppScanUserName"), new FormProperty("InternalAppScanPassword")
        };
    }

    public class FormProperty : IFormProperty
    {
        public string GroupName { get; }
        public string Value { get; set; } = string.Empty;

        public FormProperty(string groupName)
        {
            GroupName = groupName;
        }
    }
}

namespace Watchfire.AppScan.Configuration.ScanExpert
{
    public interface IScanExpertAnalysisConfiguration
    {
        IDictionary<string, ScanExpertSetting> ExtendedConfiguration { get; }
    }

    public class ScanExpertSetting
    {
        public object Value { get; set; }
    }
}

namespace Watchfire.AppScan.Scan.ScanExpert
{
    /// <summary>
    /// What the host loads from an extension's assembly.
    /// </summary>
    public abstract class ScanExpertExtension
    {
        public abstract IScanExpertAnalysis CreateAnalysis(IAppScan appScan, string extensionDir, string locale);
    }

    public interface IScanExpertAnalysisLogic
    {
        IList<IScanExpertRecommendation> Evaluate(IScanExpertAnalysisConfiguration configuration, bool automatic, IDictionary<string, ScanExpertRecommendationDescription> possibleSuggestions);
        void Reset();
    }

    public interface IScanExpertRecommendationLogic
    {
        void Apply();
        bool Edit();
    }

    public interface IScanExpertAnalysis
    {
        IList<IScanExpertRecommendation> Evaluate(bool automatic);
    }

    public interface IScanExpertRecommendation
    {
        string Id { get; }
        string ShortDescription { get; }
        string Description { get; }
        XmlDocument ExtendedInfo { get; }
        void Apply();
    }

    public class ScanExpertRecommendationDescription
    {
        public string ShortDescriptionString { get; set; }
        public string DescriptionFormatString { get; set; }
        public string ExtendedInfoXmlFormatString { get; set; }
        public string ConfigurationItem { get; set; }
    }

    /// <summary>
    /// The host's Scan Expert service: turns an extension's templates into an analysis and its logic into
    /// recommendations.
    /// </summary>
    public class ScanExpertService
    {
        /// <summary>
        /// Reads the settings from the template and the suggestions from the localized template:
        /// <code>
        /// &lt;Analysis name="Hacme" locale="en-US"&gt;
        ///   &lt;Setting name="Indicator"&gt;regular expression&lt;/Setting&gt;
        ///   &lt;Recommendation id="UseTemplate" configurationItem="..."&gt;
        ///     &lt;ShortDescription/&gt; &lt;Description/&gt; &lt;ExtendedInfo&gt;one root element&lt;/ExtendedInfo&gt;
        ///   &lt;/Recommendation&gt;
        /// &lt;/Analysis&gt;
        /// </code>
        /// </summary>
        public IScanExpertAnalysis CreateAnalysis(IScanExpertAnalysisLogic logic, string name, XmlNode template, XmlNode localizedTemplate)
        {
            Analysis analysis = new Analysis(logic);
            foreach (XmlElement setting in template.SelectNodes("Setting"))
            {
                analysis.ExtendedConfiguration[setting.GetAttribute("name")] = new ScanExpertSetting { Value = setting.InnerText };
            }
            foreach (XmlElement suggestion in localizedTemplate.SelectNodes("Recommendation"))
            {
                analysis.PossibleSuggestions[suggestion.GetAttribute("id")] = new ScanExpertRecommendationDescription
                {
                    ShortDescriptionString = suggestion["ShortDescription"].InnerText,
                    DescriptionFormatString = suggestion["Description"].InnerText,
                    ExtendedInfoXmlFormatString = suggestion["ExtendedInfo"].InnerXml,
                    ConfigurationItem = suggestion.GetAttribute("configurationItem")
                };
            }
            return analysis;
        }

        public IScanExpertRecommendation CreateRecommendation(IScanExpertRecommendationLogic logic, string id, string shortDescription, string description, XmlDocument extendedInfo, object data, bool selected, bool editable, string configurationItem)
        {
            return new Recommendation { Logic = logic, Id = id, ShortDescription = shortDescription, Description = description, ExtendedInfo = extendedInfo };
        }

        private class Analysis : IScanExpertAnalysis, IScanExpertAnalysisConfiguration
        {
            private IScanExpertAnalysisLogic logic;

            public IDictionary<string, ScanExpertSetting> ExtendedConfiguration { get; } = new Dictionary<string, ScanExpertSetting>();
            public Dictionary<string, ScanExpertRecommendationDescription> PossibleSuggestions { get; } = new Dictionary<string, ScanExpertRecommendationDescription>();

            public Analysis(IScanExpertAnalysisLogic logic)
            {
                this.logic = logic;
            }

            public IList<IScanExpertRecommendation> Evaluate(bool automatic)
            {
                return logic.Evaluate(this, automatic, PossibleSuggestions);
            }
        }

        private class Recommendation : IScanExpertRecommendation
        {
            public IScanExpertRecommendationLogic Logic;
            public string Id { get; set; }
            public string ShortDescription { get; set; }
            public string Description { get; set; }
            public XmlDocument ExtendedInfo { get; set; }

            public void Apply()
            {
                Logic.Apply();
            }
        }
    }
}

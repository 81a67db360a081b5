/*
 * Adds a scan-expert analysis that looks for a configured regular expression in the responses of
 * already visited URLs and, on a match, offers one recommendation that rewrites scan settings.
 * SEHacmeAnalysisExt.CreateAnalysis loads an XML template from the extension directory and
 * registers a HacmeAnalysis with it. The host then calls Evaluate, which returns either an empty
 * list or a single recommendation wrapping a HacmeRecommendation. Applying that recommendation
 * sets six groups of configuration values. Evaluate checks those same six groups, so once all of
 * them already hold, no recommendation is offered. Both classes work on the scan configuration
 * object taken from the scan manager.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.CodeDom.Compiler;
using System.Resources;
using System.Xml;
using System.Text.RegularExpressions;
using AppScan = Watchfire.AppScan;
using AppScanExtensability = Watchfire.AppScan.Extensibility;
using AppScanScanExpert = Watchfire.AppScan.Scan.ScanExpert;
using AppScanConfig = Watchfire.AppScan.Configuration;



namespace SEHacmeAnalysisExt
{
    public class SEHacmeAnalysisExt : Watchfire.AppScan.Scan.ScanExpert.ScanExpertExtension
    {
        /// <summary>
        /// Returns null when the XML has no top-level ScanExpert element, and no analysis is
        /// registered in that case.
        /// </summary>
        public override AppScanScanExpert.IScanExpertAnalysis CreateAnalysis(AppScan.IAppScan appScan , string extensionDir , string locale)
        {
        	// The file must exist in extensionDir, because Load throws otherwise and nothing in
        	// this method catches it.
        	string XML_FILENAME = Path.Combine(extensionDir, "hacme_config.xml");
            XmlDocument ExtensionDoc = new XmlDocument();
            ExtensionDoc.Load(XML_FILENAME);
            XmlNode Extension = ExtensionDoc.SelectSingleNode("ScanExpert");
			if (Extension == null)
			{
				return null;
			}
			// The en-US node is always passed as the base template, and a localized node can only
			// replace the fourth argument.
			XmlNode AnalysisTemplate = Extension.SelectSingleNode("Analysis[@name=\"Hacme\" and @locale=\"en-US\"]");
            XmlNode AnalysisTemplateLocalized = AnalysisTemplate;

            // For example, locale "fr-FR" selects the fr-FR Analysis node if there is one. If it
            // is missing, or the selection throws, the en-US node is kept.
            if ( (locale != string.Empty) && (locale != "en-US") )
            {
                try
                {
		            AnalysisTemplateLocalized = Extension.SelectSingleNode("Analysis[@name=\"Hacme\" and @locale=\"" + locale + "\"]");
		            if ( AnalysisTemplateLocalized == null )
		                AnalysisTemplateLocalized = AnalysisTemplate;
	            }
                catch ( Exception )
                {

                }
            }

            // The analysis name "Hacme" passed here matches the name attribute used in both XPath
            // queries above.
            return appScan.Scan.ScanExpert.CreateAnalysis(new HacmeAnalysis(appScan.Scan), "Hacme", AnalysisTemplate, AnalysisTemplateLocalized);
        }
    }

    /// <summary>
    /// Recommendation logic that overwrites the shared scan configuration with the settings
    /// Evaluate checks for.
    /// </summary>
    class HacmeRecommendation : Watchfire.AppScan.Scan.ScanExpert.IScanExpertRecommendationLogic
    {
        private Watchfire.AppScan.Configuration.IScanConfiguration scanConfig;

        public HacmeRecommendation(Watchfire.AppScan.Configuration.IScanConfiguration scan_config)
        {
            scanConfig = scan_config;
        }

        public void Apply()
        {
            // Each assignment here corresponds to one decrement in Evaluate's numSettings count,
            // so the two methods must be changed together.
            scanConfig.CustomErrorPages.Clear();
            scanConfig.PathLimit.Enabled = true;
            scanConfig.PathLimit.Value = 80;
            scanConfig.IgnorePathCase = true;
            scanConfig.PathFilters.List.Clear();
            scanConfig.JavaScriptLinksExecution = true;
            scanConfig.SessionManagement.Mode = AppScanConfig.SessionManagementMode.InBand;
            
            // Counts the credential fields set so far, and the loop stops once two matches have
            // been made.
            int numFields = 0;
            foreach(AppScanConfig.IFormProperty FormField in scanConfig.FormFill.FormProperties)
            {
            	if (FormField.GroupName == "InternalAppScanPassword")
            	{
            		FormField.Value = "PASSWORD_PLACEHOLDER";
			        numFields++;
            	}
            	if (FormField.GroupName == "InternalAppScanUserName")
            	{
            		FormField.Value = "demo_user";
			        numFields++;
				}
				if (numFields == 2)
					break;
            }
        }


        /// <summary>
        /// Editing is not supported, so the recommendation can only be applied as it is.
        /// </summary>
        public bool Edit() { throw new NotSupportedException(); }

    }

    class HacmeAnalysis : Watchfire.AppScan.Scan.ScanExpert.IScanExpertAnalysisLogic
    {
        private AppScan.IScanManager scanManager;

        public HacmeAnalysis(AppScan.IScanManager scanManager)
        {
            this.scanManager = scanManager;
        }

        /// <summary>
        /// Returns at most one recommendation, and the same "UseTemplate" suggestion entry is used
        /// to build it on both paths.
        /// </summary>
        public IList<AppScanScanExpert.IScanExpertRecommendation> Evaluate(AppScan.Configuration.ScanExpert.IScanExpertAnalysisConfiguration configuration , bool automatic , IDictionary<string , AppScan.Scan.ScanExpert.ScanExpertRecommendationDescription> possibleSuggestions)
        {
            List<AppScan.Scan.ScanExpert.IScanExpertRecommendation> result = new List<AppScan.Scan.ScanExpert.IScanExpertRecommendation>();

            ICollection<AppScan.Scan.Data.IBaseUrl> visitedUrls = scanManager.ScanData.AppTreeRoot.GetApplicationData().VisitedUrls;

            // When the DEBUG_SCAN_EXPERT key is present, the recommendation is returned at once,
            // without checking URLs or current settings.
            if (possibleSuggestions.Keys.Contains("DEBUG_SCAN_EXPERT"))
            {
                string description = possibleSuggestions["UseTemplate"].DescriptionFormatString;
                XmlDocument extended_info = new XmlDocument();
                // The extended-info string must be well-formed XML; an XML 1.0 declaration is put
                // in front of its root element.
                extended_info.LoadXml(possibleSuggestions["UseTemplate"].ExtendedInfoXmlFormatString);
                XmlDeclaration xmldecl;
                xmldecl = extended_info.CreateXmlDeclaration("1.0", null, null);
                extended_info.InsertBefore(xmldecl, extended_info.DocumentElement);

                AppScanScanExpert.IScanExpertRecommendation rec = scanManager.ScanExpert.CreateRecommendation(
                    new HacmeRecommendation(scanManager.ScanData.Config), "Hacme-UseTemplate",
                    possibleSuggestions["UseTemplate"].ShortDescriptionString, description, extended_info,
                    null, true, false, possibleSuggestions["UseTemplate"].ConfigurationItem);

                result.Add(rec);
                return result;
            }

            bool isHacme = false;

            // With no visited URLs, isHacme stays false and an empty list is returned.
            if (visitedUrls.Count > 0)
            {
                // The pattern comes from the "Indicator" entry of the extended configuration, and
                // the first response body that matches ends the search.
                string hacme_regex = (string)configuration.ExtendedConfiguration["Indicator"].Value;

                foreach ( Watchfire.AppScan.Scan.Data.IBaseUrl url in visitedUrls)
                {
                    if (System.Text.RegularExpressions.Regex.IsMatch(url.Request.ResponseBody, hacme_regex))
                    {
                        isHacme = true;
                        break;
                    }
                }
            }


            if (isHacme)
            {
                // Starts at six and subtracts one for each setting that Apply would not change.
                // For example, if the first five already hold but session mode is not InBand,
                // numSettings ends at 1 and the recommendation is still made.
                int numSettings = 6;
                AppScanConfig.IScanConfiguration scanConfig = scanManager.ScanData.Config;
                if (scanConfig.CustomErrorPages.Count == 0)
                    numSettings--;
                if (scanConfig.PathLimit.Enabled && scanConfig.PathLimit.Value == 80)
                    numSettings--;
                if (scanConfig.IgnorePathCase)
                    numSettings--;
                if (scanConfig.PathFilters.List.Count == 0)
                    numSettings--;
                if (scanConfig.JavaScriptLinksExecution)
                    numSettings--;

                int numFields = 0;
                // The credential values count as one setting, and they only count when session
                // mode is InBand and both fields hold the values that Apply writes.
                if (scanConfig.SessionManagement.Mode == AppScanConfig.SessionManagementMode.InBand)
                {
                    foreach(AppScanConfig.IFormProperty FormField in scanConfig.FormFill.FormProperties)
                    {
                        if (FormField.GroupName == "InternalAppScanPassword" && FormField.Value == "PASSWORD_PLACEHOLDER")
                        {
    				        numFields++;
                        }
                        if (FormField.GroupName == "InternalAppScanUserName" && FormField.Value == "demo_user")
                        {
    				        numFields++;
                        }
    				    if (numFields == 2)
    				        break;
    				}
    				if (numFields == 2)
    				    numSettings--;
    		    }

                // Zero means the configuration already matches what Apply would set, so offering
                // the recommendation would change nothing.
                if (numSettings == 0)
                    isHacme = false;
            }

            if (isHacme)
            {
                string description = possibleSuggestions["UseTemplate"].DescriptionFormatString;
                XmlDocument extended_info = new XmlDocument();
                extended_info.LoadXml(possibleSuggestions["UseTemplate"].ExtendedInfoXmlFormatString);
                XmlDeclaration xmldecl;
                xmldecl = extended_info.CreateXmlDeclaration("1.0", null, null);
                extended_info.InsertBefore(xmldecl, extended_info.DocumentElement);

                AppScanScanExpert.IScanExpertRecommendation rec = scanManager.ScanExpert.CreateRecommendation(
                    new HacmeRecommendation(scanManager.ScanData.Config), "Hacme-UseTemplate",
                    possibleSuggestions["UseTemplate"].ShortDescriptionString, description, extended_info,
                    null, true, false, possibleSuggestions["UseTemplate"].ConfigurationItem);

                result.Add(rec);
            }

            return result;
        }

        /// <summary>
        /// Nothing needs clearing, because the only state is the scan manager set in the
        /// constructor.
        /// </summary>
        public void Reset()
        {
        }
    }
}

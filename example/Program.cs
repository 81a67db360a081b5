// Does the host's part: dotnet run --project example -- EXTENSION_DIR LOCALE PAGE...
// Each PAGE file becomes a visited URL; the analysis is evaluated, its recommendations applied, and evaluated again.
using System;
using System.IO;
using Watchfire.AppScan.Extensibility;
using Watchfire.AppScan.Scan.Data;
using Watchfire.AppScan.Scan.ScanExpert;

Host host = new Host();
for (int i = 2; i < args.Length; i++)
{
    host.ScanData.AppTreeRoot.GetApplicationData().VisitedUrls.Add(new BaseUrl(File.ReadAllText(args[i])));
}
IScanExpertAnalysis analysis = new SEHacmeAnalysisExt.SEHacmeAnalysisExt().CreateAnalysis(host, args[0], args[1]);
if (analysis == null)
{
    Console.WriteLine("no analysis");
    return 1;
}
foreach (IScanExpertRecommendation rec in analysis.Evaluate(false))
{
    Console.WriteLine(rec.Id);
    Console.WriteLine(rec.ShortDescription);
    Console.WriteLine(rec.Description);
    Console.WriteLine(rec.ExtendedInfo.OuterXml);
    rec.Apply();
}
Console.WriteLine(analysis.Evaluate(false).Count + " remaining");
return 0;

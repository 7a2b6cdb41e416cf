using InspectSpy.Core;
using Xunit;

namespace InspectSpy.Tests;

public class BehaviorEngineTests
{
    static List<BehaviorChain> Build(string[] tags, params string[][] scopes) =>
        BehaviorEngine.Build(new HashSet<string>(tags), new AnalysisReport(),
            scopes.Select(s => new HashSet<string>(s)).ToList());

    [Fact]
    public void StealerTiersDependOnSendingAndNetwork()
    {
        Assert.Contains(Build(["steal.browser", "exfil.webhook"]), b => b.Title == "Info-stealer" && b.Severity == Severity.Critical);
        Assert.Contains(Build(["steal.browser", "net.http"]), b => b.Title == "Credential access" && b.Severity == Severity.High);
        var local = Build(["steal.browser"]);
        Assert.Contains(local, b => b.Title == "Sensitive data paths");
        Assert.DoesNotContain(local, b => b.Title == "Info-stealer" || b.Title == "Credential access");
    }

    [Fact]
    public void DownloadAndRunMustShareAScope()
    {
        string[] tags = ["net.download", "exec.process"];
        Assert.DoesNotContain(Build(tags, ["net.download"], ["exec.process"]), b => b.Title.StartsWith("Download"));
        Assert.Contains(Build(tags, ["net.download", "exec.process"]), b => b.Title.StartsWith("Download"));
    }
}

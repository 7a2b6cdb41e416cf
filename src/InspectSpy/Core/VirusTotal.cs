/*
 * The VirusTotal look-up link for a file, by its SHA-256.
 */
namespace InspectSpy.Core;

public static class VirusTotal
{
    public static string ReportUrl(string sha256) => "https://www.virustotal.com/gui/file/" + sha256.ToLowerInvariant();
}

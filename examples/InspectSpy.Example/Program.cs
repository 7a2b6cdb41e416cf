// Opens the file named on the command line with AssemblySession and prints the report's verdict,
// findings and resources.
using InspectSpy.Core;

if (args.Length != 1) { Console.Error.WriteLine("usage: InspectSpy.Example <file>"); return 2; }
var path = args[0];
var session = AssemblySession.Load(path, File.ReadAllBytes(path), null, ReadMode.Auto);
var r = session.Report;
Console.WriteLine($"{r.FileName}  {(r.IsNative ? "native" : ".NET")}  score {r.Score}  {r.Verdict}");
Console.WriteLine($"findings ({r.Findings.Count}):");
foreach (var f in r.Findings)
    Console.WriteLine($"  [{f.Severity}] {f.Category}: {f.Title}" + (f.Location.Length > 0 ? "  @ " + f.Location : ""));
Console.WriteLine($"resources ({r.Resources.Count}):");
foreach (var res in r.Resources)
    Console.WriteLine($"  {res.Name}  {res.Kind}  {res.Size} bytes  entropy {res.Entropy:F2}");
return 0;

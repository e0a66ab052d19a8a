using System.Text.Json;
using ReportGenerator;

// Read the report's data from the JSON file given first
var report = JsonSerializer.Deserialize<Report>(await File.ReadAllTextAsync(args[0]));

// Generate the report, with the application's base directory as the app data URL
var pdf = await new ReportBuilder().GenerateReport(report, new Uri(AppContext.BaseDirectory).AbsoluteUri);

// Write the PDF to the path given second
await File.WriteAllBytesAsync(args[1], pdf);

/*
 * Exercises ReportBuilder.GenerateReport end to end. Every test builds its Report through
 * NewReport, which writes a fresh SVG beside the test assembly. Two tests read the PDF back as
 * text with PdfPig and check which words appear. The other two change DeviceImageUrl to a bad path
 * and expect an exception.
 */
using UglyToad.PdfPig;

namespace ReportGenerator.Tests
{
    public class ReportBuilderTests
    {
        // Build a report for a device whose image is a tiny SVG in the assembly's directory
        private static Report NewReport(params Section[] sections)
        {
            // The GUID gives each report its own image file, so tests that run in parallel never
            // share or overwrite one.
            var image = Path.Combine(AppContext.BaseDirectory, $"device-{Guid.NewGuid()}.svg");
            File.WriteAllText(image, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"10\" height=\"10\"><rect width=\"10\" height=\"10\"/></svg>");
            return new Report { DeviceName = "Pump P-7", DeviceImageUrl = image, HeaderTitle = "Pump sheet", HeaderDate = "Made", Sections = [.. sections] };
        }

        private static Section NewSection(string name, string group, params DeviceProperty[] properties)
        {
            return new Section { Name = name, Text = "", SectionGroups = [new SectionGroup { Name = group, Text = "", DeviceProperties = [.. properties] }] };
        }

        // Generate the report as a caller does and read back the PDF's words
        private static async Task<string> GenerateText(Report report)
        {
            var pdf = await new ReportBuilder().GenerateReport(report, new Uri(AppContext.BaseDirectory).AbsoluteUri);
            using var document = PdfDocument.Open(pdf);
            // Joining words with spaces lets a multi-word value such as "42 l/min" match with
            // Contains when its words come out in reading order.
            return string.Join(" ", document.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
        }

        [Fact]
        public async Task ReportHoldsDeviceSectionsHeaderAndFooter()
        {
            var text = await GenerateText(NewReport(
                NewSection("Hydraulics", "Flow", new DeviceProperty { Name = "Rate", Text = "", Value = "42 l/min" }),
                NewSection("Electrics", "Motor", new DeviceProperty { Name = "Power", Text = "", Value = "1.5 kW" })));

            foreach (var expected in new[] { "Pump P-7", "Hydraulics", "Flow", "42 l/min", "Electrics", "Motor", "1.5 kW", "Pump sheet" })
            {
                Assert.Contains(expected, text);
            }
            // The date is the day the test runs in dd/MM/yyyy form, for example "Made 05/03/2025".
            Assert.Contains($"Made {DateTime.Now.ToString("dd/MM/yyyy")}", text);
            Assert.Contains(DateTime.Now.Year.ToString(), text);
        }

        [Fact]
        public async Task SectionWithoutPropertiesIsLeftOut()
        {
            var text = await GenerateText(NewReport(
                NewSection("Hydraulics", "Flow", new DeviceProperty { Name = "Rate", Text = "", Value = "42 l/min" }),
                NewSection("Accessories", "Mounting")));

            Assert.Contains("Hydraulics", text);
            // The Accessories section has a group but no properties, so neither its name nor its
            // group's name may reach the PDF.
            Assert.DoesNotContain("Accessories", text);
            Assert.DoesNotContain("Mounting", text);
        }

        [Fact]
        public async Task MissingDeviceImageThrows()
        {
            var report = NewReport();
            report.DeviceImageUrl = "no-such-device.svg";

            // The bare name does not exist under the assembly directory, so a
            // FileNotFoundException is expected.
            await Assert.ThrowsAsync<FileNotFoundException>(() => new ReportBuilder().GenerateReport(report, "file:///"));
        }

        [Fact]
        public async Task DeviceImageOutsideAssemblyDirectoryThrows()
        {
            var report = NewReport();
            var outside = Path.Combine(Path.GetTempPath(), $"device-{Guid.NewGuid()}.svg");
            File.Copy(report.DeviceImageUrl, outside);
            // The file exists, but its relative path climbs out of the base directory through
            // "..", so access is expected to be refused.
            report.DeviceImageUrl = Path.GetRelativePath(AppContext.BaseDirectory, outside);

            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new ReportBuilder().GenerateReport(report, "file:///"));
        }
    }
}

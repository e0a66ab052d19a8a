// Stand-in for the SelectPdf HTML-to-PDF converter, which can't be had here.
// It holds only the members ReportBuilder calls, and hands the printing on to
// PuppeteerSharp driving Debian's Chromium (/usr/bin/chromium, or the path in CHROMIUM_PATH).
// Chromium prints the header and footer on every page, whatever DisplayOn* say, and AutoFitHeight is kept unused.
using System.Globalization;
using PuppeteerSharp;
using PuppeteerSharp.Media;

namespace SelectPdf
{
    public enum PdfPageSize { A4 }

    public enum PdfPageOrientation { Portrait }

    public enum HtmlToPdfPageFitMode { AutoFit }

    // The converter's options; margins are in points
    public class HtmlToPdfOptions
    {
        public PdfPageSize PdfPageSize { get; set; }
        public PdfPageOrientation PdfPageOrientation { get; set; }
        public int MarginTop { get; set; }
        public int MarginBottom { get; set; }
        public int MarginLeft { get; set; }
        public int MarginRight { get; set; }
        public bool DisplayHeader { get; set; }
        public bool DisplayFooter { get; set; }
    }

    // An HTML section of a header or footer; Chromium loads no address in these, so baseUrl goes unused
    public class PdfHtmlSection
    {
        public PdfHtmlSection(string html, string baseUrl)
        {
            Html = html;
        }

        public string Html { get; }
        public HtmlToPdfPageFitMode AutoFitHeight { get; set; }
    }

    // A page header or footer; its height is in points
    public class PdfPageSection
    {
        public bool DisplayOnFirstPage { get; set; }
        public bool DisplayOnOddPages { get; set; }
        public bool DisplayOnEvenPages { get; set; }
        public int Height { get; set; }
        internal List<PdfHtmlSection> Sections { get; } = [];

        public void Add(PdfHtmlSection section)
        {
            Sections.Add(section);
        }

        internal string Html => string.Concat(Sections.Select(s => s.Html));
    }

    // A converted PDF document
    public class PdfDocument
    {
        private readonly byte[] data;

        internal PdfDocument(byte[] data)
        {
            this.data = data;
        }

        public void Save(Stream stream)
        {
            stream.Write(data);
        }

        public void Close()
        {
        }
    }

    // The HTML to PDF converter
    public class HtmlToPdf
    {
        public HtmlToPdfOptions Options { get; } = new HtmlToPdfOptions();
        public PdfPageSection Header { get; } = new PdfPageSection();
        public PdfPageSection Footer { get; } = new PdfPageSection();

        // Print the HTML, whose relative addresses resolve against baseUrl
        public PdfDocument ConvertHtmlString(string html, string baseUrl)
        {
            return new PdfDocument(Task.Run(() => PrintAsync(html, baseUrl)).GetAwaiter().GetResult());
        }

        private async Task<byte[]> PrintAsync(string html, string baseUrl)
        {
            var launchOptions = new LaunchOptions
            {
                Headless = true,
                ExecutablePath = Environment.GetEnvironmentVariable("CHROMIUM_PATH") ?? "/usr/bin/chromium",
                Args = ["--no-sandbox", "--disable-gpu", "--disable-quic", "--disable-background-networking"]
            };
            await using var browser = await Puppeteer.LaunchAsync(launchOptions);
            await using var page = await browser.NewPageAsync();

            // Set the base address in the head, or before the HTML where it has none
            var baseTag = $"<base href=\"{baseUrl}\">";
            var head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
            await page.SetContentAsync(head < 0 ? baseTag + html : html.Insert(head + "<head>".Length, baseTag));

            // A4 portrait, the one size and orientation the enums hold; the header and footer heights widen the margins
            return await page.PdfDataAsync(new PdfOptions
            {
                Format = PaperFormat.A4,
                PrintBackground = true,
                DisplayHeaderFooter = Options.DisplayHeader || Options.DisplayFooter,
                HeaderTemplate = Options.DisplayHeader ? Header.Html : "<span></span>",
                FooterTemplate = Options.DisplayFooter ? Footer.Html : "<span></span>",
                MarginOptions = new MarginOptions
                {
                    Top = Pixels(Options.MarginTop + (Options.DisplayHeader ? Header.Height : 0)),
                    Bottom = Pixels(Options.MarginBottom + (Options.DisplayFooter ? Footer.Height : 0)),
                    Left = Pixels(Options.MarginLeft),
                    Right = Pixels(Options.MarginRight)
                }
            });
        }

        // Points to CSS pixels
        private static string Pixels(int points)
        {
            return (points * 96 / 72.0).ToString(CultureInfo.InvariantCulture) + "px";
        }
    }
}

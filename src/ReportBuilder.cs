using HandlebarsDotNet;
using SelectPdf;
using System.Security.AccessControl;

namespace ReportGenerator
{
    // The report generation class
    public class ReportBuilder
    {
        // Get the current assembly's directory name
        readonly string AssemblyDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

        // Generate a report from the received data
        public async Task<byte[]> GenerateReport(Report reportValues, string appDataUrl)
        {
            // Variables for storing the generated report's HTML contents
            string reportBodyHtml = "";
            string reportHeaderHtml = "";
            string reportFooterHtml = "";

            // Generate the report body's HTML
            try
            {
                // Load the template file
                string reportTemplateHtml = await GetFileStringAsync("Templates", "ReportTemplate.html");

                // Load the CSS file
                string reportTemplateStyle = await GetFileStringAsync("Styles", "ReportTemplate.min.css");
                // Every ".." in the stylesheet becomes the app data URL with forward slashes, so
                // "url(../fonts/a.woff)" with "C:\app" becomes "url(C:/app/fonts/a.woff)".
                reportTemplateStyle = reportTemplateStyle.Replace("..", appDataUrl.Replace("\\", "/"));


                // Set the check children helper
                SetCheckChildrenHelper();
                // Both helpers are registered before the template is compiled, so the template can
                // use CheckChildren and EmptyString.
                SetCheckEmptyStringHelper();

                // Compile the template 
                var reportTemplate = Handlebars.Compile(reportTemplateHtml);

                // Prepare the device image
                string deviceImageBase64 = "data:image/svg+xml;base64," + Convert.ToBase64String(await GetFileBytesAsync(reportValues.DeviceImageUrl));

                // Compile the data
                var reportData = new
                {
                    style = reportTemplateStyle,
                    report = reportValues,
                    deviceImage = deviceImageBase64,
                };

                // The body is rendered before the header and footer, and all three exist before
                // the converter is set up.
                reportBodyHtml = reportTemplate(reportData);
            }
            catch (Exception e)
            {
                // Handle exceptions
                throw;
            }

            // Generate the header's HTML
            try
            {
                // Load the template file
                string headerTemplateHtml = await GetFileStringAsync("Templates", "HeaderTemplate.html");

                // Load the CSS file
                string headerTemplateStyle = await GetFileStringAsync("Styles", "HeaderTemplate.min.css");
                // Same ".." rewrite as the body stylesheet, so header assets resolve against the
                // app data URL.
                headerTemplateStyle = headerTemplateStyle.Replace("..", appDataUrl.Replace("\\", "/"));

                // Compile the template 
                var headerTemplate = Handlebars.Compile(headerTemplateHtml);

                // Prepare the company logo
                string companyLogoBase64 = "data:image/svg+xml;base64," + Convert.ToBase64String(await GetFileBytesAsync("wwwroot/icons/dalnelor-logo.svg"));

                // Compile the data
                var headerData = new
                {
                    style = headerTemplateStyle,
                    companyLogo = companyLogoBase64,
                    reportName = reportValues.HeaderTitle,
                    reportCreated = $"{reportValues.HeaderDate} {DateTime.Now.ToString("dd/MM/yyyy")}"
                };

                // Call the template with the provided data to get the HTML string
                reportHeaderHtml = headerTemplate(headerData);
            }
            catch (Exception e)
            {
                // Handle exceptions
                throw;
            }

            // Generate the footer's HTML
            try
            {
                // Load the template file
                string footerTemplateHtml = await GetFileStringAsync("Templates", "FooterTemplate.html");

                // Load the CSS file
                string footerTemplateStyle = await GetFileStringAsync("Styles", "FooterTemplate.min.css");
                // Same ".." rewrite as the body stylesheet, so footer assets resolve against the
                // app data URL.
                footerTemplateStyle = footerTemplateStyle.Replace("..", appDataUrl.Replace("\\", "/"));

                // Compile the template 
                var footerTemplate = Handlebars.Compile(footerTemplateHtml);

                // Prepare the data
                var footerData = new
                {
                    style = footerTemplateStyle,
                    reportYear = DateTime.Now.Year.ToString()
                };

                // Call the template with the provided data to get the HTML string
                reportFooterHtml = footerTemplate(footerData);
            }
            catch (Exception e)
            {
                // Handle exceptions
                throw;
            }

            // Set the variable for storing the final report's binary data
            byte[] res;

            // The document is saved into the stream before ToArray, and the stream is disposed
            // after the bytes are copied.
            try
            {
                // Create the output memory stream for the final report's binary data
                using (MemoryStream ms = new MemoryStream())
                {

                    // Instantiate the HTML to PDF converter
                    HtmlToPdf converter = new HtmlToPdf();

                    // Set the options for the converter
                    converter.Options.PdfPageSize = PdfPageSize.A4;
                    converter.Options.PdfPageOrientation = PdfPageOrientation.Portrait;
                    converter.Options.MarginTop = 14;
                    converter.Options.MarginBottom = 16;
                    converter.Options.MarginLeft = 20;
                    converter.Options.MarginRight = 20;

                    // Set the header
                    converter.Options.DisplayHeader = true;
                    // The header appears on the first, odd and even pages, which together cover
                    // every page.
                    converter.Header.DisplayOnFirstPage = true;
                    converter.Header.DisplayOnOddPages = true;
                    converter.Header.DisplayOnEvenPages = true;
                    converter.Header.Height = 30;
                    // appDataUrl is the base URL for relative resources in the header HTML;
                    // AutoFit fits the content into the header height.
                    PdfHtmlSection headerHtml = new PdfHtmlSection(reportHeaderHtml, appDataUrl) { AutoFitHeight = HtmlToPdfPageFitMode.AutoFit };
                    converter.Header.Add(headerHtml);

                    // Set the footer
                    converter.Options.DisplayFooter = true;
                    converter.Footer.DisplayOnFirstPage = true;
                    converter.Footer.DisplayOnOddPages = true;
                    converter.Footer.DisplayOnEvenPages = true;
                    converter.Footer.Height = 22;
                    PdfHtmlSection footerHtml = new PdfHtmlSection(reportFooterHtml, appDataUrl) { AutoFitHeight = HtmlToPdfPageFitMode.AutoFit };
                    converter.Footer.Add(footerHtml);

                    // Convert the HTML to PDF
                    PdfDocument doc = converter.ConvertHtmlString(reportBodyHtml, appDataUrl);

                    // Save the final PDF report to the memory stream
                    doc.Save(ms);

                    // Close the PDF document
                    doc.Close();

                    // Return the report's binary data from the memory stream
                    res = ms.ToArray();
                }
            }
            catch (Exception e)
            {
                // Handle exceptions
                throw;
            }

            // Return the report's binary data
            return res;
        }

        // Helper function for getting the contents of a file as bytes from a sub-folder of the Assembly's directory
        private async Task<byte[]> GetFileBytesAsync(string file)
        {
            // The catch only rethrows, so read failures reach the caller unchanged; a null
            // assembly directory yields an empty array.
            try
            {
                // Get the directory name for the Assembly's files
                if (AssemblyDirectory != null)
                {
                    // Resolve the file's full path and keep it inside the Assembly's directory
                    string directory = Path.GetFullPath(AssemblyDirectory + Path.DirectorySeparatorChar);
                    // GetFullPath collapses ".." segments, and Combine returns the file unchanged
                    // when it is rooted, so paths like "../x" or an absolute path resolve outside
                    // the directory and are rejected below.
                    string path = Path.GetFullPath(Path.Combine(directory, file));
                    // The trailing separator added to the directory stops a sibling folder that
                    // shares its prefix, such as "app2" beside "app", from passing this ordinal
                    // prefix check.
                    if (!path.StartsWith(directory, StringComparison.Ordinal))
                    {
                        // Thrown inside the try, so the catch rethrows it to the caller of
                        // GenerateReport.
                        throw new UnauthorizedAccessException($"The file '{file}' is outside the assembly's directory");
                    }

                    // Load and return the file's contents as a byte array
                    return await File.ReadAllBytesAsync(path);
                }
                // No directory name was found, return an empty array
                return [];
            }
            catch (Exception e)
            {
                // Handle exceptions
                throw;
            }
        }

        // Helper function for getting the contents of a file as a string from a sub-folder of the Assembly's directory
        private async Task<string> GetFileStringAsync(string folder, string file)
        {
            // The folder and file are joined under the assembly directory; a missing file throws
            // and propagates out of GenerateReport.
            try
            {
                // Get the directory name for the Assembly's files
                if (AssemblyDirectory != null)
                {
                    // Load and return the file's contents as a string
                    return await File.ReadAllTextAsync(Path.Combine(AssemblyDirectory, folder, file));
                }
                // No directory name was found, return an empty string
                return "";
            }
            catch (Exception e)
            {
                // Handle exceptions
                throw;
            }
        }

        // Function used to register the specific Handlebar template helpers
        private static void SetCheckChildrenHelper()
        {
            // Create a helper function for the custom handlebar
            HandlebarsBlockHelper helper = (EncodedTextWriter output, BlockHelperOptions options, Context context, Arguments arguments) =>
            {
                // Set a flag to indicate when to display HTML based on the child record count
                bool checkChildrenRes = false;

                // Get the arguments
                var sectionDataArg = (List<SectionGroup>)arguments[0];

                // iterate through the section groups
                foreach(var sectionGroup in sectionDataArg)
                {
                    // Check if, for any section group, the device properties count is != 0
                    if (sectionGroup.DeviceProperties.Count != 0)
                    {
                        // Set the flag to indicate we should show the contents
                        checkChildrenRes = true;
                    }
                }

                // If any device properties exist, display the HTML
                if (checkChildrenRes)
                {
                    // The block renders only when at least one group has properties; an empty list
                    // renders nothing. Each group's DeviceProperties must be non-null, and the
                    // argument must be a List<SectionGroup>, or the cast fails.
                    options.Template(output, context);
                }
            };

            // Register the custom handlebars helper
            Handlebars.RegisterHelper("CheckChildren", helper);
        }
        /// <summary>
        /// Helpers are registered on the shared static Handlebars environment, and each call
        /// re-registers under the same name, replacing the earlier helper.
        /// </summary>
        private static void SetCheckEmptyStringHelper()
        {
            // Create a helper function for the custom handlebar
            HandlebarsBlockHelper helper = (EncodedTextWriter output, BlockHelperOptions options, Context context, Arguments arguments) =>
            {
                // The argument must be a string or null; any other type makes this cast throw.
                var str = (string)arguments[0];

                // Only the exact empty string hides the block, so a null value still renders it.
                if(str != "")
                {
                    options.Template(output, context);
                }
            };

            // Register the custom handlebars helper
            Handlebars.RegisterHelper("EmptyString", helper);
        }
    }
}

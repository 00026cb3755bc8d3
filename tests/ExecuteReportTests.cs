using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CreateCrystalReport.Tests
{
    // Needs the database, user and tables that tests/run.sh creates.
    public class ExecuteReportTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so this initializer gives every
        /// test a folder of its own.
        /// </summary>
        private readonly String Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        /// <summary>
        /// The template is always saved as Orders.rpt, so the stub reports it under that name;
        /// Output defaults to Orders.pdf in the same folder.
        /// </summary>
        private String Run(String Template, String Parameters, String Password = "secret", String Output = null)
        {
            String TemplatePath = Path.Combine(Folder, "Orders.rpt");
            File.WriteAllText(TemplatePath, Template);
            ICreateCrystalReport Report = new CreateCrystalReport();
            return Report.ExecuteReport(TemplatePath, Parameters, "MariaDB Unicode", "localhost", "reports", "reporter", Password, false,
                Output ?? Path.Combine(Folder, "Orders.pdf"));
        }

        [Fact]
        public void ExportsPdfWithParametersAndSubreportTables()
        {
            // The template gives one main table, Orders, and one subreport table, OrderLines in
            // Lines; "Note" has no '=' and is expected to be left out of the PDF.
            Assert.Equal("", Run("Orders\nLines/OrderLines\n", "Year=2020;Span=[1 .. 9];Note"));

            Process PdfToText = Process.Start(new ProcessStartInfo("pdftotext", Path.Combine(Folder, "Orders.pdf") + " -")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            });
            String Text = PdfToText.StandardOutput.ReadToEnd();
            Assert.Contains("Year = 2020", Text);
            Assert.Contains("Span = 1 .. 9", Text);
            Assert.Contains("Orders", Text);
            Assert.Contains("Lines/OrderLines", Text);
            Assert.DoesNotContain("Note", Text);
        }

        [Fact]
        public void FailuresComeBackAsText()
        {
            String Missing = Path.Combine(Folder, "missing");
            // An output path in a missing folder, or a missing template, is each expected to come
            // back as a one-line message naming that path.
            Assert.Equal("Folder " + Missing + " does not exist.", Run("Orders", "", Output: Path.Combine(Missing, "Orders.pdf")));
            Assert.Equal("Report template " + Missing + " does not exist.",
                new CreateCrystalReport().ExecuteReport(Missing, "", "", "", "", "", "", false, Path.Combine(Folder, "Orders.pdf")));

            String WrongPassword = Run("Orders\nLines/OrderLines", "", "wrong");
            // A wrong password is expected to fail on the first main table, and the message shows
            // the connection settings but never the password itself.
            Assert.StartsWith("Failed to apply connection information. Error: Connection to table Orders failed.", WrongPassword);
            Assert.Contains("Windows Authentication=[No]", WrongPassword);
            Assert.DoesNotContain("wrong", WrongPassword);
            Assert.Contains("Connection to table Missing failed.", Run("Orders\nLines/Missing", ""));

            // Naming a parameter twice, or giving one parameter two ranges, is expected to surface
            // a dictionary's duplicate-key message.
            Assert.Contains("same key", Run("Orders", "Year=2020;Year=2021"));
            Assert.Contains("same key", Run("Orders", "Span=[1 .. 3][5 .. 9]"));
        }

        [Fact]
        public void ConnectionStringLeavesOutCredentialsUnderWindowsAuthentication()
        {
            ConnectionProperties Connection = new ConnectionProperties("P", "D", "S", "B", "U", "W", false);
            // The driver name is wrapped in braces; with Windows authentication on, Uid and Pwd
            // give way to Trusted_Connection=yes.
            Assert.Equal("Provider=P;Driver={D};Server=S;Database=B;Uid=U;Pwd=W;", Connection.ToString());
            Connection.WindowsAuthentication = true;
            Assert.Equal("Provider=P;Driver={D};Server=S;Database=B;Trusted_Connection=yes;", Connection.ToString());
        }
    }
}

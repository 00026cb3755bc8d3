// Stand-in for the Crystal Reports runtime, which needs Windows and which no registry serves. It
// holds only what src/Class1.cs uses. A template is a text file naming one table a line, and
// "Sub/table" for a table of the subreport Sub; Export writes a one-page PDF that lists the
// template, the parameters and the tables.
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Text;
using CrystalDecisions.Shared;

namespace CrystalDecisions.Shared
{
    public enum ConnectionInfoType { SQL }
    public enum ExportDestinationType { DiskFile }
    public enum ExportFormatType { PortableDocFormat }
    public enum ReportObjectKind { SubreportObject }

    public class ConnectionInfo
    {
        public ConnectionInfoType Type { get; set; }
        public Boolean AllowCustomConnection { get; set; }
        public String ServerName { get; set; }
        public String DatabaseName { get; set; }
        public String UserID { get; set; }
        public String Password { get; set; }
        public Boolean IntegratedSecurity { get; set; }
    }

    public class TableLogOnInfo
    {
        public ConnectionInfo ConnectionInfo { get; set; } = new ConnectionInfo();
    }

    public class ParameterDiscreteValue
    {
        public object Value { get; set; }
    }

    public class ParameterRangeValue
    {
        public object StartValue { get; set; }
        public object EndValue { get; set; }
    }

    public class DiskFileDestinationOptions
    {
        public String DiskFileName { get; set; }
    }

    public class ExportOptions
    {
        public DiskFileDestinationOptions DestinationOptions { get; set; }
        public ExportDestinationType ExportDestinationType { get; set; }
        public ExportFormatType ExportFormatType { get; set; }
    }
}

namespace CrystalDecisions.CrystalReports.Engine
{
    public class Table
    {
        public String Name { get; set; }
        public String Location { get; set; }
        public TableLogOnInfo LogOnInfo { get; private set; } = new TableLogOnInfo();

        public void ApplyLogOnInfo(TableLogOnInfo LogOnInfo)
        {
            this.LogOnInfo = LogOnInfo;
        }

        public Boolean TestConnectivity()
        {
            // The server name carries the whole ODBC connection string.
            try
            {
                using (OdbcConnection Connection = new OdbcConnection(LogOnInfo.ConnectionInfo.ServerName))
                {
                    Connection.Open();
                    new OdbcCommand("SELECT * FROM " + Location + " WHERE 1 = 0", Connection).ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class Database
    {
        public List<Table> Tables { get; } = new List<Table>();
    }

    public class ReportObject
    {
        public ReportObjectKind Kind { get; protected set; }
    }

    public class SubreportObject : ReportObject
    {
        private readonly ReportDocument Subreport;

        public SubreportObject(String SubreportName, ReportDocument Subreport)
        {
            Kind = ReportObjectKind.SubreportObject;
            this.SubreportName = SubreportName;
            this.Subreport = Subreport;
        }

        public String SubreportName { get; }

        /// <summary>
        /// The argument is ignored and the subreport handed to the constructor comes back, whereas
        /// Crystal Reports opens the subreport with the given name.
        /// </summary>
        public ReportDocument OpenSubreport(String SubreportName)
        {
            return Subreport;
        }
    }

    public class ReportObjects : List<ReportObject> { }

    public class Section
    {
        public ReportObjects ReportObjects { get; } = new ReportObjects();
    }

    public class Sections : List<Section> { }

    public class ReportDefinition
    {
        public Sections Sections { get; } = new Sections { new Section() };
    }

    public class ReportDocument : IDisposable
    {
        private String FileName = "";
        private readonly Dictionary<String, ReportDocument> Subreports = new Dictionary<String, ReportDocument>();
        private readonly Dictionary<String, object> Parameters = new Dictionary<String, object>();

        public Database Database { get; } = new Database();
        public ReportDefinition ReportDefinition { get; } = new ReportDefinition();
        /// <summary>
        /// Load never adds to this list, so it stays empty in this stub, whereas Crystal Reports
        /// fills it with the connections of the loaded report.
        /// </summary>
        public List<ConnectionInfo> DataSourceConnections { get; } = new List<ConnectionInfo>();
        public ExportOptions ExportOptions { get; } = new ExportOptions();

        public void Load(String FileName)
        {
            this.FileName = Path.GetFileName(FileName);
            foreach (String Line in File.ReadAllLines(FileName))
            {
                String[] Parts = Line.Trim().Split('/');
                if (Parts[0] == "") continue;
                ReportDocument Owner = this;
                if (Parts.Length > 1 && !Subreports.TryGetValue(Parts[0], out Owner))
                {
                    Owner = Subreports[Parts[0]] = new ReportDocument { FileName = Parts[0] };
                    ReportDefinition.Sections[0].ReportObjects.Add(new SubreportObject(Parts[0], Owner));
                }
                String Name = Parts[Parts.Length - 1];
                Owner.Database.Tables.Add(new Table { Name = Name, Location = Name });
            }
        }

        public void SetParameterValue(String Name, object Value)
        {
            Parameters[Name] = Value;
        }

        /// <summary>
        /// ExportFormatType and ExportDestinationType are not read here: this stub always writes a
        /// PDF to DiskFileName, whereas Crystal Reports exports in the chosen format to the chosen
        /// destination.
        /// </summary>
        public void Export()
        {
            List<String> Lines = new List<String> { "Report " + FileName };
            foreach (KeyValuePair<String, object> Parameter in Parameters)
            {
                ParameterRangeValue Range = Parameter.Value as ParameterRangeValue;
                Lines.Add(Parameter.Key + " = " + (Range != null ? Range.StartValue + " .. " + Range.EndValue
                    : ((ParameterDiscreteValue)Parameter.Value).Value));
            }
            foreach (Table ReportTable in Database.Tables) Lines.Add("Table " + ReportTable.Location);
            foreach (ReportDocument Subreport in Subreports.Values)
            {
                foreach (Table ReportTable in Subreport.Database.Tables) Lines.Add("Table " + Subreport.FileName + "/" + ReportTable.Location);
            }
            WritePdf(ExportOptions.DestinationOptions.DiskFileName, Lines);
        }

        // Unloads the template; the stand-in holds no engine job or temporary file to release.
        public void Close()
        {
            FileName = "";
            Database.Tables.Clear();
            ReportDefinition.Sections[0].ReportObjects.Clear();
            Subreports.Clear();
            Parameters.Clear();
        }

        public void Dispose()
        {
            Close();
        }

        // One page of Helvetica text lines, with the cross-reference table that PDF readers need.
        private static void WritePdf(String Path, List<String> Lines)
        {
            StringBuilder Text = new StringBuilder("BT /F1 12 Tf 14 TL 50 800 Td\n");
            foreach (String Line in Lines)
            {
                Text.Append("(" + Line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '\n");
            }
            Text.Append("ET");
            String[] Objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Length " + Text.Length + " >>\nstream\n" + Text + "\nendstream"
            };
            StringBuilder Pdf = new StringBuilder("%PDF-1.4\n");
            StringBuilder Xref = new StringBuilder("xref\n0 6\n0000000000 65535 f \n");
            for (int I = 0; I < Objects.Length; I++)
            {
                Xref.Append(Pdf.Length.ToString("D10") + " 00000 n \n");
                Pdf.Append((I + 1) + " 0 obj\n" + Objects[I] + "\nendobj\n");
            }
            Pdf.Append(Xref + "trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n" + Pdf.Length + "\n%%EOF\n");
            File.WriteAllBytes(Path, Encoding.GetEncoding(1252).GetBytes(Pdf.ToString()));
        }
    }
}

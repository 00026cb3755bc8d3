/*
 * Exports a Crystal Reports template to a PDF file through a COM-callable entry point and reports
 * the outcome as a string. ExecuteReport packs its connection arguments into ConnectionProperties
 * and passes them to GenerateReport. GenerateReport parses the "name=value;" parameter text,
 * checks that the output folder and template exist, and loads the report. It then applies logon
 * details to the main report and every subreport through Connect and SetConnectionInfo, sets the
 * parameters and exports. An empty return means success; otherwise the text describes the first
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;

using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using System.Text.RegularExpressions;

namespace CreateCrystalReport
{
    /// <summary>
    /// The fixed GUID gives COM clients a stable identity for this interface, and DispId 1 lets
    /// late-bound callers invoke ExecuteReport by dispatch number.
    /// </summary>
    [
        Guid("D17EC3B1-7BD3-49E2-94CA-2C33785DE613")
    ]
    public interface ICreateCrystalReport
    {
        [DispId(1)]
        String ExecuteReport(String ReportTemplate, String Parameters, String Driver, String Server, String Database, String Username, String Password,
            bool WindowsAuthentication, String OutputLocation);
    }

    /// <summary>
    /// With ClassInterfaceType.None, COM clients reach this class only through
    /// ICreateCrystalReport.
    /// </summary>
    [
        Guid("F62E49AD-0001-4194-9F1E-D45A709D13F3"),
        ClassInterface(ClassInterfaceType.None),
        ComSourceInterfaces(typeof(CrystalReport2Pdf_Events))
    ]
    public class CreateCrystalReport : ICreateCrystalReport
    {
        /// <summary>
        /// Null string arguments become "" through the ConnectionProperties setters, so later
        /// formatting never sees null.
        /// </summary>
        public String ExecuteReport(String ReportTemplate, String Parameters, String Driver, String Server, String Database, String Username, String Password, bool WindowsAuthentication, String OutputLocation)
        {
            ConnectionProperties ReportConnection = new ConnectionProperties
            {
                Driver = Driver,
                Server = Server,
                Database = Database,
                Username = Username,
                Password = Password,
                WindowsAuthentication = WindowsAuthentication
            };

            return GenerateReport(ReportTemplate, Parameters, ReportConnection, OutputLocation);
        }

        /// <summary>
        /// For "From=[1 .. 10];Region=North", From maps to a range with start "1" and end "10", and
        /// Region maps to a discrete "North". A piece without '=', such as the empty piece after a
        /// trailing ';', is skipped. Anything after a second '=' in a piece is not used.
        /// </summary>
        private static Dictionary<String, object> ExtractParameters(String Params)
        {
            var paramDict = new Dictionary<String, object>();

            if (Params == null) Params = "";
            Params.Split(';').ToList().ForEach(x =>
            {
                string[] paramVal = x.Split('=');
                if (paramVal.Length < 2) return;

                // A range needs a non-space start, whitespace, "..", whitespace and a non-space
                // end inside brackets. It may sit anywhere in the value, and both ends are kept as
                // strings.
                Regex r = new Regex(@"\[(?<startValue>\S+)\s+\.\.\s+(?<endValue>\S+)\]");
                MatchCollection m = r.Matches(paramVal[1]);

                if (m.Count > 0)
                {
                    foreach (Match match in m)
                    {
                        ParameterRangeValue rangeValue = new ParameterRangeValue
                        {
                            StartValue = match.Groups["startValue"].Value,
                            EndValue = match.Groups["endValue"].Value
                        };
                        // A parameter value holding several bracketed ranges adds its name once
                        // per range, so the second Add throws on the duplicate key; GenerateReport
                        // returns that message as error text.
                        paramDict.Add(paramVal[0], rangeValue);
                    }
                }
                else
                {
                    // A value that fails the range pattern is kept whole as a string, so "[1..10]"
                    // without spaces stays a discrete value with its brackets.
                    ParameterDiscreteValue discreteValue = new ParameterDiscreteValue { Value = paramVal[1] };
                    // A name repeated across pairs also throws here on the duplicate key.
                    paramDict.Add(paramVal[0], discreteValue);
                }

            });

            return paramDict;
        }

        private static String GenerateReport(String ReportTemplate, String Parameters, ConnectionProperties Connection, String OutputLocation)
        {
            String Error;
            ReportDocument Report = null;
            try
            {
                // Parsed inside the try so that a repeated parameter name comes back as error text.
                Dictionary<String, object> HashParameters = ExtractParameters(Parameters);
                // A bare file name gives an empty folder, which Directory.Exists rejects. The
                // output path therefore needs a directory part. A null folder skips the check.
                String Folder = Path.GetDirectoryName(OutputLocation);
                if ((Folder != null) && (!Directory.Exists(Folder))) return "Folder " + Folder + " does not exist.";

                // The document is created before the template check so the finally block also
                // closes it on that early return.
                Report = new ReportDocument();
                if (!File.Exists(ReportTemplate)) return "Report template " + ReportTemplate + " does not exist.";
                Report.Load(ReportTemplate);
                // Logon details are applied before parameters are set and before export, because
                // export reads the tables.
                if (!Connect(Report, Connection, out Error)) return "Failed to apply connection information. Error: " + Error;

                foreach (KeyValuePair<String, object> Param in HashParameters)
                {
                    Report.SetParameterValue(Param.Key, Param.Value);
                }

                // The export writes the report as PDF to OutputLocation.
                ExportOptions op = Report.ExportOptions;
                op.DestinationOptions = new DiskFileDestinationOptions { DiskFileName = OutputLocation };
                op.ExportDestinationType = ExportDestinationType.DiskFile;
                op.ExportFormatType = ExportFormatType.PortableDocFormat;
                Report.Export();

                // An empty string is the success signal to the COM caller.
                return "";
            }
            catch (Exception E)
            {
                // Exceptions from parsing, loading, setting parameters or exporting all come back
                // as their message text rather than crossing the COM boundary.
                return E.Message;
            }
            finally
            {
                // Closing on every return, early or not, releases the engine's print job and
                // temporary files.
                if (Report != null)
                {
                    Report.Close();
                    Report.Dispose();
                }
            }
        }

        /// <summary>
        /// A single ConnectionInfo is built and applied first to the main report and then to each
        /// subreport found in any section. The method stops at the first failure, leaving Error set
        /// by the failing call. ServerName carries the full connection string from
        /// ConnectionProperties.ToString, not just a host name.
        /// </summary>
        private static bool Connect(ReportDocument Report, ConnectionProperties Connection, out String Error)
        {
            Report.DataSourceConnections.Clear();
            var ReportConnectionInfo = new ConnectionInfo
            {
                Type = ConnectionInfoType.SQL,
                AllowCustomConnection = true,
                ServerName = Connection.ToString(),
                DatabaseName = Connection.Database,
                UserID = Connection.Username,
                Password = Connection.Password,
                IntegratedSecurity = Connection.WindowsAuthentication
            };

            if (!SetConnectionInfo(Report, ReportConnectionInfo, out Error)) return false;

            foreach (CrystalDecisions.CrystalReports.Engine.Section Seccion in Report.ReportDefinition.Sections)
            {
                foreach (ReportObject ReportObject in Seccion.ReportObjects)
                {
                    if (ReportObject.Kind == ReportObjectKind.SubreportObject)
                    {
                        var Subreport = (SubreportObject)ReportObject;
                        // Each subreport is opened as its own document, so its tables need the
                        // same logon applied separately.
                        ReportDocument subReportDocument = Subreport.OpenSubreport(Subreport.SubreportName);
                        if (!SetConnectionInfo(subReportDocument, ReportConnectionInfo, out Error)) return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Applies the logon to each table in turn and tests it. It returns false with a message
        /// naming the first table that cannot connect, and returns true with Error empty when every
        /// table passes or there are no tables.
        /// </summary>
        private static bool SetConnectionInfo(ReportDocument Report, ConnectionInfo Connection, out String Error)
        {
            Error = "";
            // The error text lists server, database, user and authentication mode but leaves the
            // password out, so the Pwd part of the connection string in ServerName is cut.
            var ParamsAsString = String.Format("Server=[{0}] Database=[{1}] User=[{2}] Windows Authentication=[{3}]",
                    Regex.Replace(Connection.ServerName, "Pwd=[^;]*;", ""), Connection.DatabaseName, Connection.UserID, Connection.IntegratedSecurity ? "Yes" : "No");
            foreach (CrystalDecisions.CrystalReports.Engine.Table CrystalTable in Report.Database.Tables)
            {
                TableLogOnInfo logOnInfo = CrystalTable.LogOnInfo;
                logOnInfo.ConnectionInfo = Connection;
                CrystalTable.ApplyLogOnInfo(logOnInfo);
                if (!CrystalTable.TestConnectivity())
                {
                    Error = String.Format("Connection to table {0} failed. Parameters: {1}.", CrystalTable.Name, ParamsAsString);
                    return false;
                }
                CrystalTable.Location = CrystalTable.Location; //Sin esta línea no genera el informe bien, puesto que no carga los datos de las tablas
            }
            return true;
        }
    }

    /// <summary>
    /// Hidden from COM; it only carries connection values inside the assembly. Every string field
    /// starts non-null, with the provider defaulting to MSDASQL.1.
    /// </summary>
    [ComVisible(false)]
    public class ConnectionProperties
    {
        private bool FWindowsAuthentication;
        private String FProvider = "MSDASQL.1";
        private String FDriver = "";
        private String FServer = "";
        private String FDatabase = "";
        private String FUsername = "";
        private String FPassword = "";
        private int FPort = 1433;

        public ConnectionProperties() { }

        public ConnectionProperties(String Provider, String Driver, String Server, String Database, String Username, String Password, Boolean WindowsAuthentication)
        {
            this.Provider = Provider;
            this.Driver = Driver;
            this.Server = Server;
            this.Database = Database;
            this.Username = Username;
            this.Password = Password;
            this.WindowsAuthentication = WindowsAuthentication;
        }

        public String Provider
        {
            get { return FProvider; }
            set
            {
                // A null value is stored as "", so the getter never returns null. Equals(null) is
                // false, so null always reaches that branch.
                if (!FProvider.Equals(value))
                    FProvider = (value == null) ? "" : value;
            }
        }

        public String Driver
        {
            get { return FDriver; }
            set
            {
                if (!FDriver.Equals(value))
                    FDriver = (value == null) ? "" : value;
            }
        }

        public String Server
        {
            get { return FServer; }
            set
            {
                if (!FServer.Equals(value))
                    FServer = (value == null) ? "" : value;
            }
        }

        public String Database
        {
            get { return FDatabase; }
            set
            {
                if (!FDatabase.Equals(value))
                    FDatabase = (value == null) ? "" : value;
            }
        }

        public String Username
        {
            get { return FUsername; }
            set
            {
                if (!FUsername.Equals(value))
                    FUsername = (value == null) ? "" : value;
            }
        }

        public String Password
        {
            get { return FPassword; }
            set
            {
                if (!FPassword.Equals(value))
                    FPassword = (value == null) ? "" : value;
            }
        }

        public Boolean WindowsAuthentication
        {
            get { return FWindowsAuthentication; }
            set
            {
                if (!FWindowsAuthentication.Equals(value))
                    FWindowsAuthentication = value;
            }
        }

        public int Port
        {
            get { return FPort; }
            set
            {
                if (!FPort.Equals(value))
                    FPort = value;
            }
        }

        /// <summary>
        /// With Driver "SQL Server", Server "db1", Database "Sales", user "u" and password "p", the
        /// result is "Provider=MSDASQL.1;Driver={SQL
        /// Server};Server=db1;Database=Sales;Uid=u;Pwd=p;". The trailing ';' after Pwd is what the
        /// redaction pattern in SetConnectionInfo relies on. With WindowsAuthentication set,
        /// Trusted_Connection=yes replaces Uid and Pwd.
        /// </summary>
        public override String ToString()
        {
            if (WindowsAuthentication) return String.Format("Provider={0};Driver={1};Server={2};Database={3};Trusted_Connection=yes;",
                Provider, "{" + Driver + "}", Server, Database);
            else return String.Format("Provider={0};Driver={1};Server={2};Database={3};Uid={4};Pwd={5};",
                Provider, "{" + Driver + "}", Server, Database, Username, Password);
        }
    }
}

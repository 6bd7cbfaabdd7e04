/*
 * Reads the open company files from an Access database into a list of companies, each holding its
 * divisions, and builds the provider and connection string for that database. GetOleDbProvider
 * picks an OLEDB provider from the process bitness and from what AccessDatabaseDetector reports.
 * GetCompanyDetails and GetConnectionString both call it, so the provider is chosen again on each
 * call. GetCompanyDetails reports failures through the optional logActivity callback instead of
 * throwing, and returns whatever it had gathered.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using NorreRio.Models;

namespace NorreRio.Helpers
{
    public static class DatabaseHelper
    {
        /// <summary>
        /// Retrieves company details from an Access DB using the given base path.
        /// Uses the Jet/ACE OLEDB provider.
        /// </summary>
        public static List<Company> GetCompanyDetails(string basePath, string companyName, string shortCompanyName, Action<string> logActivity)
        {
            var companies = new List<Company>();
            string mdbPath = Path.Combine(basePath, "melreria_data.mdb");
            string provider = GetOleDbProvider(logActivity);
            // companyName and shortCompanyName appear only in log messages; the query does not
            // filter by them.
            string label = companyName + " - " + shortCompanyName;

            if (logActivity != null)
                logActivity($"Connecting using provider: {provider}");

            try
            {
                using (OleDbConnection conn = new OleDbConnection($"Provider={provider};Data Source={mdbPath};Jet OLEDB:Database Password=<database-password>"))
                {
                    conn.Open();
                    OleDbCommand cmd = new OleDbCommand(
                        "SELECT * FROM Company_Files WHERE [CLOSED] = FALSE", conn);
                    OleDbDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        string companyKey = reader["API_COMPANYKEY"].ToString();
                        string divisionKey = reader["API_DIVISIONKEY"].ToString();
                        // A null USE_API or LOCKED counts as false instead of reaching
                        // Convert.ToBoolean.
                        bool useApi = reader["USE_API"] != DBNull.Value && Convert.ToBoolean(reader["USE_API"]);
                        bool locked = reader["LOCKED"] != DBNull.Value && Convert.ToBoolean(reader["LOCKED"]);

                        // Each row becomes one division, grouped by company key through a linear
                        // search. The company name and UseApi come from the first row with that
                        // key, and later rows only add divisions. Example: rows (K1, A), (K1, B),
                        // (K2, C) give two companies, with K1 holding divisions A and B.
                        var company = companies.FirstOrDefault(c => c.CompanyKey == companyKey);
                        if (company == null)
                        {
                            company = new Company
                            {
                                CompanyKey = companyKey,
                                CompanyName = reader["COMPANY"].ToString(),
                                UseApi = useApi,
                                Divisions = new List<Division>()
                            };
                            companies.Add(company);
                        }
                        // A null YEARX or MONTHX becomes 0 in the division's YEARZ or MONTHZ.
                        var division = new Division
                        {
                            CompanyKey = companyKey,
                            DivisionKey = divisionKey,
                            DivisionName = reader["SHORT_NAME"].ToString(),
                            UseApi = useApi,
                            YEARZ = reader["YEARX"] != DBNull.Value ? Convert.ToInt32(reader["YEARX"]) : 0,
                            MONTHZ = reader["MONTHX"] != DBNull.Value ? Convert.ToInt32(reader["MONTHX"]) : 0,
                            Locked = locked
                        };
                        company.Divisions.Add(division);
                    }
                    if (companies.Count == 0)
                    {
                        if (logActivity != null)
                            logActivity($"No valid company record found for {label}");
                    }
                }
            }
            catch (Exception ex)
            {
                // If opening or reading fails partway, the returned list holds the companies read
                // before the error, which may be none.
                if (logActivity != null)
                    logActivity($"Error reading company details for {label}: {ex.Message}");
            }
            return companies;
        }

        /// <summary>
        /// Chooses the appropriate OLEDB provider based on process architecture and Access Database Engine detection.
        /// </summary>
        internal static string GetOleDbProvider(Action<string> logActivity)
        {
            // The default follows process bitness: ACE 12.0 for 64-bit and Jet 4.0 for 32-bit. It
            // stays in place if detection throws or reports neither "64-bit" nor "32-bit".
            string provider = Environment.Is64BitProcess
                ? "Microsoft.ACE.OLEDB.12.0"
                : "Microsoft.Jet.OLEDB.4.0";

            try
            {
                string accessDbInfo = AccessDatabaseDetector.GetAccessDatabaseEngineInfo();
                if (logActivity != null)
                    logActivity($"Detected Access Database Engine: {accessDbInfo}");

                if (accessDbInfo.Contains("64-bit"))
                {
                    // For a 64-bit engine, "16.0" anywhere in the report selects ACE 16.0 and
                    // anything else selects ACE 12.0.
                    provider = accessDbInfo.Contains("16.0")
                        ? "Microsoft.ACE.OLEDB.16.0"
                        : "Microsoft.ACE.OLEDB.12.0";
                }
                else if (accessDbInfo.Contains("32-bit"))
                {
                    provider = "Microsoft.ACE.OLEDB.12.0";
                }
            }
            catch (Exception ex)
            {
                if (logActivity != null)
                    logActivity($"Error detecting OLEDB provider: {ex.Message}");
            }

            return provider;
        }

        /// <summary>
        /// The connection string GetCompanyDetails opens, for code that reads the same database
        /// directly.
        /// </summary>
        public static string GetConnectionString(string basePath, Action<string> logActivity)
        {
            // Builds the same string that GetCompanyDetails opens, so a change to either one must
            // be repeated in the other.
            return $"Provider={GetOleDbProvider(logActivity)};Data Source={Path.Combine(basePath, "melreria_data.mdb")};Jet OLEDB:Database Password=<database-password>";
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data.OleDb;
using NorreRio.Models;

namespace NorreRio.Services
{
    /// <summary>
    /// Reads a company's divisions from the Company_Files table of the desktop database, mapped as
    /// DatabaseHelper.GetCompanyDetails maps them.
    /// </summary>
    public class DivisionsRepository
    {
        private readonly string _connectionString;

        public DivisionsRepository(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// The open (not CLOSED) divisions of the company, each with its current year and month.
        /// </summary>
        public List<Division> GetCompanyDivisions(string? companyKey)
        {
            var divisions = new List<Division>();
            using var conn = new OleDbConnection(_connectionString);
            conn.Open();
            using var cmd = new OleDbCommand(
                "SELECT API_DIVISIONKEY, YEARX, MONTHX FROM Company_Files WHERE API_COMPANYKEY = ? AND [CLOSED] = FALSE", conn);
            cmd.Parameters.AddWithValue("?", (object?)companyKey ?? DBNull.Value);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                divisions.Add(new Division
                {
                    CompanyKey = companyKey,
                    DivisionKey = reader["API_DIVISIONKEY"].ToString(),
                    YEARZ = reader["YEARX"] != DBNull.Value ? Convert.ToInt32(reader["YEARX"]) : 0,
                    MONTHZ = reader["MONTHX"] != DBNull.Value ? Convert.ToInt32(reader["MONTHX"]) : 0
                });
            }
            return divisions;
        }
    }
}

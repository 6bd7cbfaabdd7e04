using System;
using System.Collections.Generic;
using System.Data.OleDb;
using NorreRio.Models;

namespace NorreRio.Services
{
    /// <summary>
    /// Reads the companies straight from the desktop database, without the online subscription
    /// check. Only the direct posting run uses it, and nothing starts that run.
    /// </summary>
    public class CompaniesRepository
    {
        private readonly string _connectionString;

        public CompaniesRepository(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Companies of the Company table that have an open (not CLOSED) company file, with their
        /// online id, last completed update and full-sync start period.
        /// </summary>
        public List<Company> GetActiveCompanies()
        {
            var companies = new List<Company>();
            using var conn = new OleDbConnection(_connectionString);
            conn.Open();
            using var cmd = new OleDbCommand(
                "SELECT c.id, c.company_key, c.update_completed, c.full_sync_yearx, c.full_sync_monthx FROM Company AS c " +
                "WHERE EXISTS (SELECT 1 FROM Company_Files AS f WHERE f.API_COMPANYKEY = c.company_key AND f.[CLOSED] = FALSE)", conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                companies.Add(new Company
                {
                    id = reader["id"] != DBNull.Value ? Convert.ToInt32(reader["id"]) : 0,
                    CompanyKey = reader["company_key"].ToString(),
                    update_completed = reader["update_completed"] != DBNull.Value ? Convert.ToDateTime(reader["update_completed"]) : null,
                    full_sync_yearx = reader["full_sync_yearx"] != DBNull.Value ? Convert.ToInt32(reader["full_sync_yearx"]) : 0,
                    full_sync_monthx = reader["full_sync_monthx"] != DBNull.Value ? Convert.ToInt32(reader["full_sync_monthx"]) : 0
                });
            }
            return companies;
        }
    }
}

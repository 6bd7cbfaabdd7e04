/*
 * Writes one row per company into a LicenseInformation table of a SQLite file, creating the table
 * on first use. INSERT OR REPLACE keyed on CompanyKey overwrites a company's earlier row, and each
 * row takes the value of PayrollSync.CloudSyncModificationDateUtcIso at write time as its cache
 * stamp.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorreRio.Models;

namespace NorreRio.Services
{
    /// <summary>
    /// Keeps the companies' subscription details, as they are known, in the local SQLite cache.
    /// It records them only and grants nothing.
    /// </summary>
    public static class CacheValidator
    {
        public static void SetLicenseInformation(List<Company> companies, string dbPath)
        {
            using var conn = new SqliteConnection($"Data Source={dbPath}");
            conn.Open();
            using (var create = new SqliteCommand(
                "CREATE TABLE IF NOT EXISTS LicenseInformation (CompanyKey TEXT PRIMARY KEY, CompanyName TEXT, " +
                "SubscriptionStatus TEXT, SubscriptionStartDate TEXT, SubscriptionEndDate TEXT, CachedAtUtc TEXT)", conn))
                create.ExecuteNonQuery();
            // No transaction wraps the loop, so each insert commits alone, and an exception leaves
            // the earlier companies written. An empty list only creates the table.
            foreach (var company in companies)
            {
                using var cmd = new SqliteCommand(
                    "INSERT OR REPLACE INTO LicenseInformation VALUES ($key, $name, $status, $start, $end, $cachedAt)", conn);
                cmd.Parameters.AddWithValue("$key", (object?)company.CompanyKey ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$name", (object?)company.CompanyName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$status", (object?)company.SubscriptionStatus ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$start", (object?)company.SubscriptionStartDate ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$end", (object?)company.SubscriptionEndDate ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$cachedAt", PayrollSync.CloudSyncModificationDateUtcIso());
                cmd.ExecuteNonQuery();
            }
        }
    }
}

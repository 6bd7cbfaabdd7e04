/*
 * Loads and saves AppSettings as indented JSON, preferring appsettings.json in a NorreRio folder
 * under the user's roaming application data and falling back to the copy beside the executable.
 * Loading tries the roaming file, then the executable's copy, then built-in defaults, and passes
 * any file it reads through EnsureServerIdentity. That method gives the settings a ServerId tied
 * to the current machine id and saves whenever it changes anything. Because every save tries the
 * roaming path first, settings read from the executable folder are written to roaming storage when
 * EnsureServerIdentity changes them, if that folder is writable.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using NorreRio.Models;

namespace NorreRio
{
    public static class SettingsManager
    {
        private static readonly string RoamingFolder = System.IO.Path.Combine( System.Environment.GetFolderPath( System.Environment.SpecialFolder.ApplicationData ), "NorreRio" );
        private static readonly string RoamingPath = System.IO.Path.Combine( RoamingFolder, "appsettings.json" );
        /// <summary>
        /// Trailing separators are trimmed before Path.Combine; AppDomain's base directory is used
        /// only when AppContext gives null.
        /// </summary>
        private static readonly string ExeFolder = System.AppContext.BaseDirectory?.TrimEnd( [System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar] )
                                                   ?? AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string ExePath = System.IO.Path.Combine( ExeFolder, "appsettings.json" );

        public static void SaveSettings( AppSettings settings )
        {
            string json = JsonConvert.SerializeObject( settings, Formatting.Indented );

            try
            {
                if ( !Directory.Exists( RoamingFolder ) )
                {
                    Directory.CreateDirectory( RoamingFolder );
                }

                File.WriteAllText( RoamingPath, json );
            }
            catch
            {
                // Fallback to EXE folder settings for existing installations or restricted roaming storage.
                try
                {
                    File.WriteAllText( ExePath, json );
                }
                catch ( Exception ex )
                {
                    // Only the executable-path failure becomes the inner exception; the roaming
                    // failure that led here is not kept.
                    throw new IOException(
                        $"Failed to save settings to either " +
                            $"'{RoamingPath}' or '{ExePath}'. " +
                            $"Ensure the application has write permissions.",
                        ex );
                }
            }
        }

        public static AppSettings LoadSettings()
        {
            try
            {
                if ( File.Exists( RoamingPath ) )
                {
                    string json = File.ReadAllText( RoamingPath );
                    var loaded = JsonConvert.DeserializeObject<AppSettings>( json );
                    // A file holding only null deserializes to null and falls through to the next
                    // source, as a missing, unreadable or malformed file does.
                    if ( loaded != null )
                    {
                        // If this save fails on both paths, its IOException is caught below and
                        // the executable copy is tried, where the same check runs again.
                        EnsureServerIdentity( loaded );
                        return loaded;
                    }
                }
            }
            catch
            {
                // Ignore and fallback to default or EXE folder settings.
            }

            try
            {
                if ( File.Exists( ExePath ) )
                {
                    string json = File.ReadAllText( ExePath );
                    var loaded = JsonConvert.DeserializeObject<AppSettings>( json );
                    if ( loaded != null )
                    {
                        EnsureServerIdentity( loaded );
                        return loaded;
                    }
                }
            }
            catch
            {
                // Ignore and fallback to default values.
            }

            // The defaults are returned without being saved, so each call that reaches this point
            // makes a different ServerId until something calls SaveSettings.
            return new AppSettings
            {
                LocalApiUrl = "http://localhost:7080/api/melreria/",
                RemoteApiUrl = "https://payroll-sync.example/api/",
                SyncIntervalMinutes = 30,
                LocalServer = "localhost",
                LocalPort = "7080",
                ServerId = CreateServerId(),
                MachineId = GetCurrentMachineId()
            };
        }

        public static void ChangeServerId( AppSettings settings )
        {
            // SaveSettings can throw IOException after these two values have already been changed
            // on the object passed in.
            settings.ServerId = CreateServerId();
            settings.MachineId = GetCurrentMachineId();
            SaveSettings( settings );
        }

        public static string GetPreferredSavePath()
        {
            return RoamingPath;
        }

        public static string? GetExistingSettingsPath()
        {
            // Checked in the same order as LoadSettings, but a roaming file is returned even if it
            // cannot be read or parsed, where LoadSettings would have used the executable copy
            // instead.
            if ( File.Exists( RoamingPath ) )
            {
                return RoamingPath;
            }

            if ( File.Exists( ExePath ) )
            {
                return ExePath;
            }

            return null;
        }

        private static void EnsureServerIdentity( AppSettings settings )
        {
            var machineId = GetCurrentMachineId();
            var shouldSave = false;

            if ( string.IsNullOrWhiteSpace( settings.ServerId ) )
            {
                settings.ServerId = CreateServerId();
                shouldSave = true;
            }
            if ( string.IsNullOrWhiteSpace( settings.MachineId ) )
            {
                settings.MachineId = machineId;
                shouldSave = true;
            }
            else if ( !string.Equals( settings.MachineId, machineId, StringComparison.OrdinalIgnoreCase ) )
            {
                settings.ServerId = CreateServerId();
                settings.MachineId = machineId;
                shouldSave = true;
            }

            if ( shouldSave )
            {
                SaveSettings( settings );
            }
        }

        private static string CreateServerId()
        {
            // Format N gives 32 hex digits without hyphens, upper-cased here.
            return Guid.NewGuid().ToString( "N" ).ToUpperInvariant();
        }

        private static string GetCurrentMachineId()
        {
            try
            {
                // Registry.GetValue gives null when the key or value is absent, and that falls
                // back to the machine name just as an exception does.
                var registryMachineId = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                    "MachineGuid",
                    null )?.ToString();
                if ( !string.IsNullOrWhiteSpace( registryMachineId ) )
                {
                    // The registry value keeps its own case while the fallback is upper-cased;
                    // EnsureServerIdentity compares ignoring case, so a change of case alone never
                    // replaces ServerId.
                    return registryMachineId.Trim();
                }
            }
            catch
            {
                // Fall back to machine name when the hardware GUID is not available.
            }

            return Environment.MachineName.Trim().ToUpperInvariant();
        }
    }
}

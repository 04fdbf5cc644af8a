/*
 * Loads and saves the app's settings as indented JSON on disk. Load prefers the current settings
 * file and falls back to the legacy one. It returns defaults when neither file exists or reading
 * fails, and settings read from the legacy path are rewritten to the current path. Save writes a
 * temporary file first and then moves it over the target.
 */
using System.IO;
using System.Text.Json;
using GallaRia.Services;
using GallaRia.Models;
using System;
using System.Collections.Generic;

namespace GallaRia.Services
{
    /// <summary>
    /// Persists user-selected application preferences in a small local JSON document.
    /// </summary>
    public sealed class ApplicationSettingsStore
    {
        private readonly AppPaths _paths;
        /// <summary>
        /// Case-insensitive matching lets files whose property names differ only in letter case
        /// still bind.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        public ApplicationSettingsStore(AppPaths paths)
        {
            _paths = paths;
        }

        public ApplicationSettings Load()
        {
            var settingsPath = File.Exists(_paths.SettingsFile) ? _paths.SettingsFile : File.Exists(_paths.LegacySettingsFile) ? _paths.LegacySettingsFile : null;
            if (settingsPath == null)
            {
                return CreateDefaults();
            }

            try
            {
                var json = File.ReadAllText(settingsPath);
                // A JSON literal null deserializes to null, which is replaced by defaults.
                var settings = JsonSerializer.Deserialize<ApplicationSettings>(json, _jsonOptions) ?? CreateDefaults();
                settings.BackupDestinationPath = ResolveBackupDestination(settings.BackupDestinationPath);
                settings.Language = LocalizationService.NormalizeLanguage(settings.Language);
                // Reading from the legacy file migrates it: the settings are saved to the current
                // path. I/O or permission failures there are ignored, so Load still returns the
                // values it read.
                if (!settingsPath.Equals(_paths.SettingsFile, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        Save(settings);
                    }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                return settings;
            }
            catch
            {
                // Any failure to read or parse, including malformed JSON, yields defaults rather
                // than an exception.
                return CreateDefaults();
            }
        }

        public void Save(ApplicationSettings settings)
        {
            ArgumentNullException.ThrowIfNull(settings);

            Directory.CreateDirectory(Path.GetDirectoryName(_paths.SettingsFile)!);
            var tempPath = _paths.SettingsFile + ".tmp";
            var json = JsonSerializer.Serialize(settings, _jsonOptions);
            // Writing the .tmp file first and then replacing the target means a failed write
            // leaves the existing settings file as it was.
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, _paths.SettingsFile, true);
        }

        private ApplicationSettings CreateDefaults()
        {
            return new ApplicationSettings
            {
                BackupDestinationPath = _paths.DefaultBackupDirectory,
                StartWithWindows = false,
                AutomaticUpdates = true,
                EncryptBackups = true,
                ConfirmBeforeRestore = true,
                AppTheme = "light",
                Language = "pt-BR",
                WinPeTheme = "dark-liquid",
                AutoSelectRestoreTargets = true,
                ProtectedDiskIdentities = new List<string>(),
                WinPeInstanceIds = new List<string>()
            };
        }

        private string ResolveBackupDestination(string path)
        {
            // Keep user-selected destinations intact; fall back to the default only when empty.
            if (!string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            return _paths.DefaultBackupDirectory;
        }
    }
}

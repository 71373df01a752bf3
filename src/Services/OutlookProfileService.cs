/*
 * Lists the PST files of the current user's default Outlook profile. It walks the Office registry
 * versions from newest to oldest and stops at the first version whose default profile key opens.
 * Each subkey of that profile is checked for a PST path value, and paths that exist on disk and
 * are not already listed are returned with name and size. Any error is logged, and the files
 * gathered so far are still returned.
 */
using System.IO;
using System.Text;
using IxsaTra.loggers;
using IxsaTra.Models;
using Microsoft.Win32;

namespace IxsaTra.Services
{
    /// <summary>
    /// Reads the PST files of the default Outlook profile from the registry
    /// (HKCU\Software\Microsoft\Office\&lt;version&gt;\Outlook\Profiles\&lt;default profile&gt;).
    /// </summary>
    public sealed class OutlookProfileService
    {
        private const string OfficeKey = @"Software\Microsoft\Office";
        /// <summary>
        /// The two value names are tried in this order. ReadPstPath decodes the first as UTF-16 and
        /// the second with the system's default code page.
        /// </summary>
        private static readonly string[] PstPathValues = { "001f6700", "001e6700" };

        public List<OutlookPstInfo> GetPstFilesFromCurrentProfile()
        {
            var result = new List<OutlookPstInfo>();
            // The registry is only available on Windows, so every other platform gets an empty
            // list.
            if (!OperatingSystem.IsWindows())
            {
                return result;
            }

            try
            {
                using RegistryKey office = Registry.CurrentUser.OpenSubKey(OfficeKey);
                if (office == null)
                {
                    return result;
                }

                // Version names are sorted as invariant-culture numbers, highest first, so 16.0
                // comes before 15.0. A name that does not parse sorts as 0.
                foreach (string version in office.GetSubKeyNames().OrderByDescending(v => double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double n) ? n : 0))
                {
                    using RegistryKey outlook = office.OpenSubKey(version + @"\Outlook");
                    string profileName = outlook?.GetValue("DefaultProfile") as string;
                    if (string.IsNullOrEmpty(profileName))
                    {
                        continue;
                    }

                    using RegistryKey profile = outlook.OpenSubKey(@"Profiles\" + profileName);
                    if (profile == null)
                    {
                        continue;
                    }

                    foreach (string subKeyName in profile.GetSubKeyNames())
                    {
                        using RegistryKey section = profile.OpenSubKey(subKeyName);
                        string path = ReadPstPath(section);
                        // Paths are compared without regard to case, so a file named by two
                        // sections is added only once.
                        if (string.IsNullOrEmpty(path) || !File.Exists(path) ||
                            result.Any(p => string.Equals(p.FilePath, path, StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }

                        result.Add(new OutlookPstInfo
                        {
                            FileName = Path.GetFileName(path),
                            FilePath = path,
                            FileSize = new FileInfo(path).Length
                        });
                    }

                    // Reached once a profile key has opened, so older versions are skipped even
                    // when this profile yielded no files.
                    break;
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("GetPstFilesFromCurrentProfile failed: " + ex.Message);
            }

            return result;
        }

        private static string ReadPstPath(RegistryKey section)
        {
            if (section == null || !OperatingSystem.IsWindows())
            {
                return null;
            }

            for (int i = 0; i < PstPathValues.Length; i++)
            {
                object value = section.GetValue(PstPathValues[i]);
                if (value is byte[] bytes)
                {
                    string text = i == 0 ? Encoding.Unicode.GetString(bytes) : Encoding.Default.GetString(bytes);
                    // Trailing null characters are trimmed from both byte and string values.
                    return text.TrimEnd('\0');
                }

                if (value is string s)
                {
                    return s.TrimEnd('\0');
                }
            }

            return null;
        }
    }
}

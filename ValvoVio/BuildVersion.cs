/*
 * Builds version and build-time strings for the running executable. Both methods read the file
 * version of the process image and take the build time from the file's last write time, shown in
 * Pacific time. GetBuildVersionText wraps this in labelled lines for display, while
 * GetBuildVersionData returns it as a pipe-separated pair. Each method catches every exception and
 * falls back to an empty result instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ValvoVio
{
    public class BuildVersion
    {
        /// <summary>
        /// Returns two blank-line-prefixed lines, one for version and build date and one for
        /// installation type and environment, or an empty string if anything throws.
        /// </summary>
        public string GetBuildVersionText(bool inDocker, string environment)
        {
            string txt = string.Empty;

            try
            {
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(System.Environment.ProcessPath);
                string version = fileVersionInfo.FileVersion;
                string file = System.Environment.ProcessPath;

                string buildPart = fileVersionInfo.FileBuildPart.ToString();
                // The build number needs at least five digits, or Substring throws and the method
                // returns an empty string.
                int minute = Convert.ToInt32(buildPart.Substring(2, 3));
                int hour = Convert.ToInt32(buildPart.Substring(0, 2));
                string joindate;
                DateTime fillDate;

                //Date of build on hour of all read
                Convert.ToDateTime("1/1/" + hour.ToString());
                // Only the local time of day of the last write is kept here; the date part comes
                // from the UTC read further down.
                joindate = File.GetLastWriteTime(file).ToLongTimeString();
                DateTime buildTimehour = DateTime.Parse(joindate);

                //Build hour on zulu time UTC
                fillDate = buildTimehour.ToUniversalTime();

                //Read last build time in UTC
                joindate = File.GetLastWriteTimeUtc(file).ToShortDateString();

                //Convert to the PST time zone
                DateTime utcTime = Convert.ToDateTime(joindate);
                // Adds the UTC time of day to the UTC date, then converts to Pacific time. For
                // example, a write at 14:30:00 UTC shows as 07:30:00 under daylight time or
                // 06:30:00 otherwise.
                DateTime utcTimeOs = TimeZoneInfo.ConvertTimeFromUtc(utcTime + new TimeSpan(0, fillDate.Hour, fillDate.Minute, fillDate.Second, fillDate.Millisecond), TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time"));

                //Format String
                txt = utcTimeOs.ToString("yyyy/MM/dd HH:mm:ss");

                txt = Environment.NewLine + Environment.NewLine + "Api version: " + version + "     Build Date: " + txt;
                string LocalEnv = Environment.NewLine + Environment.NewLine + "System: Native installation, ";
                
                // The docker flag only switches the installation label; the environment name is
                // appended as given.
                if (inDocker)
                    LocalEnv = Environment.NewLine + Environment.NewLine + "System: Composed installation, ";

                txt = txt + LocalEnv + " " + environment + " environment.";

            }
            catch { }

            return txt;
        }
        /// <summary>
        /// Gives the same version and build time as GetBuildVersionText, joined by a pipe with no
        /// labels.
        /// </summary>
        public string GetBuildVersionData()
        {
            try
            {
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(System.Environment.ProcessPath);
                string version = fileVersionInfo.FileVersion;
                string file = System.Environment.ProcessPath;

                string buildPart = fileVersionInfo.FileBuildPart.ToString();
                int minute = Convert.ToInt32(buildPart.Substring(2, 3));
                int hour = Convert.ToInt32(buildPart.Substring(0, 2));
                string joindate;
                DateTime fillDate;

                //Date of build on hour of all read
                Convert.ToDateTime("1/1/" + hour.ToString());
                joindate = File.GetLastWriteTime(file).ToLongTimeString();
                DateTime buildTimehour = DateTime.Parse(joindate);

                //Build hour on zulu time UTC
                fillDate = buildTimehour.ToUniversalTime();

                //Read last build time in UTC
                joindate = File.GetLastWriteTimeUtc(file).ToShortDateString();

                //Convert to the PST time zone
                DateTime utcTime = Convert.ToDateTime(joindate);
                DateTime utcTimeOs = TimeZoneInfo.ConvertTimeFromUtc(utcTime + new TimeSpan(0, fillDate.Hour, fillDate.Minute, fillDate.Second, fillDate.Millisecond), TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time"));

                //Format String
                string txt = utcTimeOs.ToString("yyyy/MM/dd HH:mm:ss");

                return version + "|" + txt;

            }
            catch { }

            // On failure this still returns a single pipe, so callers that split on it get two
            // empty fields.
            return string.Empty + "|" + string.Empty;
        }

    }
}

/*
 * Tests License against a temporary file whose section holds fr, n, x and k entries that later
 * instances read back. They cover first-run recording, persisted trial expiry, the MD5 helper,
 * online key checks and browser navigation. Key checks run inside ShowsMessageBox, which closes
 * any dialog the call raises.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace EmployeeMonitor
{
    public class LicenseTests
    {
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets its own freshly created
        /// temp file.
        /// </summary>
        string strPath = Path.GetTempFileName();

        License NewLicense()
        {
            return new License(strPath, "EmployeeMonitor", 30, 1);
        }

        [Fact]
        public void FirstRunRecordsDateThatLaterRunsRead()
        {
            // With no file, the next License treats this as a first run and records the current
            // time.
            File.Delete(strPath);
            License first = NewLicense();
            Assert.Contains("[EmployeeMonitor]\nfr=" + first.dtFirstRunDateTime, File.ReadAllText(strPath));
            Assert.Equal(30, first.GetDaysLeft());

            License second = NewLicense();
            // Dates are compared as text because the file stores the default string form, which
            // drops fractions of a second.
            Assert.Equal(first.dtFirstRunDateTime.ToString(), second.dtFirstRunDateTime.ToString());
            Assert.False(second.IsRegistered());
            Assert.Equal(1, second.intNumberOfLicenses);
            Assert.False(second.IsSoftwareExpired());
        }

        [Fact]
        public void TrialPastItsDaysStaysExpired()
        {
            // A first run 40 days back exceeds the 30 trial days; n=5 sets the licence count.
            File.WriteAllText(strPath, "[EmployeeMonitor]\nfr=" + DateTime.Now.AddDays(-40) + "\nn=5\n");
            Assert.True(NewLicense().IsSoftwareExpired());
            // Expiry is stored as x=1, so a later instance reads it and stays expired.
            Assert.Contains("x=1", File.ReadAllText(strPath));

            License later = NewLicense();
            Assert.Equal("1", later.strIsMarkedExpired);
            Assert.True(later.IsSoftwareExpired());
            Assert.Equal(5, later.intNumberOfLicenses);
        }

        [Fact]
        public void GetMD5GivesHexDigest()
        {
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", NewLicense().getMD5("abc"));
        }

        // Runs the call, closing the MessageBox it may show; says whether it showed one.
        bool ShowsMessageBox(Action call)
        {
            bool blnShown = false;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 500;
            // A Windows Forms timer ticks only while messages are pumped, as a modal MessageBox
            // does, so a tick during the call means a dialog was open.
            timer.Tick += delegate
            {
                blnShown = true;
                Application.OpenForms[0].Close();
            };
            timer.Start();
            call();
            timer.Stop();
            return blnShown;
        }

        [Fact]
        public void KeyServerStandInRefusesKey()
        {
            License license = NewLicense();
            bool blnAccepted = true;
            Assert.False(ShowsMessageBox(() => blnAccepted = license.ValidateKeyOnline(Environment.GetEnvironmentVariable("KEYSERVER_URL"), "ABC-123")));
            Assert.False(blnAccepted);
            Assert.False(license.IsRegistered());
            Assert.Equal(1, license.intNumberOfLicenses);
            // A refused key must leave no k= entry behind.
            Assert.DoesNotContain("k=", File.ReadAllText(strPath));
        }

        [Fact]
        public void UnreachableServerShowsMessageAndRefuses()
        {
            bool blnAccepted = true;
            // Loopback port 9 normally refuses connections, so the request fails and a message box
            // is expected.
            Assert.True(ShowsMessageBox(() => blnAccepted = NewLicense().ValidateKeyOnline("http://127.0.0.1:9/check?key=", "ABC-123")));
            Assert.False(blnAccepted);
        }

        [Fact]
        public void NavigateToURLOpensBrowserWithQuoteEscaped()
        {
            string strLog = strPath + ".log";
            Environment.SetEnvironmentVariable("IEXPLORE_LOG", strLog);
            NewLicense().NavigateToURL("http://127.0.0.1/buy?plan=\"pro\"");
            // Polls up to 50 times at 100 ms, about five seconds, for the log to appear.
            for (int i = 0; i < 50 && !File.Exists(strLog); i++)
                Thread.Sleep(100);
            // The double quotes must arrive escaped as %22.
            Assert.Equal("http://127.0.0.1/buy?plan=%22pro%22\n", File.ReadAllText(strLog));
        }
    }
}

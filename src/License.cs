/*
 * Keeps the program's trial and registration state in one section of an INI file, read and written
 * through the Windows profile-string calls. The constructor loads everything once. If no "fr"
 * timestamp exists, it records the current time as the first run. It then loads the stored key,
 * the expired marker and the license count, using the trial count when none is stored. Expiry is
 * worked out from the first-run time and, once reached, saved under "x". Online validation fetches
 * a comma-separated reply and compares its first field to getMD5 of the key plus "ok". On a match
 * it saves the key and the count.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Xml;

namespace EmployeeMonitor
{
    public class License
    {
        #region Variables
        /// <summary>
        /// Path of the INI file used by every read and write.
        /// </summary>
        public string strPath;
        /// <summary>
        /// Used as the INI section name for all stored keys.
        /// </summary>
        public string strSoftwareCode;
        public string strRegisterationKey;

        /// <summary>
        /// Set to the trial count, the stored "n" value, or the count returned by a successful
        /// online validation.
        /// </summary>
        public volatile int intNumberOfLicenses;
        public int intTrialPeriodDays;
        public int intTrialNumberOfLicenses;

        /// <summary>
        /// Any non-empty value counts as expired, because IsSoftwareExpired checks only its length.
        /// </summary>
        public string strIsMarkedExpired;

        public DateTime dtFirstRunDateTime;
        #endregion

        #region Win API Functions

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section,
            string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key,
            string def, StringBuilder retVal, int size, string filePath);
        #endregion

        #region Constructor

        public License(string r_strPath, string r_strSoftwareCode, int r_intTrialPeriodDays, int r_intTrialNumberOfLicenses)
        {
            this.strPath = r_strPath;
            this.strSoftwareCode = r_strSoftwareCode;
            this.intTrialPeriodDays = r_intTrialPeriodDays;
            this.intTrialNumberOfLicenses = r_intTrialNumberOfLicenses;

            // IniReadValue returns an empty string when the key is missing, and that is what marks
            // the first run.
            string x = IniReadValue(this.strSoftwareCode, "fr");
            if (x.Length == 0)
            {
                //first run; create date value
                dtFirstRunDateTime = DateTime.Now;
                // Written in the current culture's default date format, which Convert.ToDateTime
                // below parses back.
                x = dtFirstRunDateTime.ToString();
                IniWriteValue(this.strSoftwareCode, "fr", x);
            }
            else
            {
                //Convert found into variable
                dtFirstRunDateTime = Convert.ToDateTime(x);
            }

            this.strRegisterationKey = IniReadValue(this.strSoftwareCode, "k");
            this.strIsMarkedExpired = IniReadValue(this.strSoftwareCode, "x");

            x = IniReadValue(this.strSoftwareCode, "n");
            if (x.Length == 0)
            {
                this.intNumberOfLicenses = this.intTrialNumberOfLicenses;
            }
            else
            {
                // Convert.ToInt32 throws FormatException if the stored "n" text is not a number.
                this.intNumberOfLicenses = Convert.ToInt32(x);
            }
        }
        #endregion

        #region Ini File Functions

        private void IniWriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, this.strPath);
        }

        private string IniReadValue(string Section, string Key)
        {
            // Stored values longer than this buffer come back truncated.
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(Section, Key, "", temp, 255, this.strPath);
            return temp.ToString();
        }
        #endregion

        #region Utitlity Functions
        public bool IsRegistered()
        {
            // Any non-empty stored key counts as registered, and the key is not checked again
            // here.
            if (strRegisterationKey.Length == 0)
                return false;

            return true;
        }

        public int GetDaysLeft()
        {
            // TimeSpan.Days drops the partial day. With a 30-day trial, 5 days and 1 hour after
            // the first run the span is 25 days 23 hours, so x is 25. At the exact first-run
            // instant the span is exactly 31 days, which the check below clamps to 30.
            int x = this.dtFirstRunDateTime.AddDays(intTrialPeriodDays + 1).Subtract(DateTime.Now).Days;
            if (x == this.intTrialPeriodDays + 1)
            {
                x = intTrialPeriodDays;
            }
            return x;
        }

        public bool IsSoftwareExpired()
        {
            // The stored marker is checked first, so once it is set the result is true whatever
            // GetDaysLeft returns.
            if (strIsMarkedExpired.Length > 0)
                return true;
            else if (GetDaysLeft() <= 0)
            {
                strIsMarkedExpired = "1";
                IniWriteValue(strSoftwareCode, "x", strIsMarkedExpired);
                return true;
            }
            else
                return false;
        }

        public bool ValidateKeyOnline(string r_Url, string r_Key)
        {
            // The key is appended with no separator, so r_Url must end where the key belongs.
            // Stripping ':', ' ' and '/' from the timestamp makes the URL differ on each call.
            string serviceurl = r_Url + r_Key + "&ts=" + DateTime.Now.ToString().Replace(":", "").Replace(" ", "").Replace("/", "");
            StringBuilder returnresulttext = new StringBuilder();
            StringWriter writer = new StringWriter(returnresulttext);
            XmlTextReader reader = new XmlTextReader(serviceurl);
            reader.DtdProcessing = DtdProcessing.Prohibit;
            XmlTextWriter xmwriter = new XmlTextWriter(writer);
            try
            {

                while (reader.Read())
                {
                    // Copies every node of the reply, the html wrapper included, as text into
                    // returnresulttext.
                    xmwriter.WriteNode(reader, true);
                }
                reader.Close();
                xmwriter.Close();
            }
            catch (Exception)
            {
                MessageBox.Show("Could not reach server at this moment. Please make sure your internet access is ready. Please try again.");
                return false;
            }

            string strGet = returnresulttext.ToString();
            strGet = strGet.Replace("<html>", "");
            strGet = strGet.Replace("</html>", "");
            // The reply must hold exactly one comma, splitting it into a hash and a count, e.g.
            // "hash,5".
            string[] strArr = strGet.Split(',');
            if (strArr.Length != 2)
            {
                MessageBox.Show("Could not speak to key authentication server at this moment. Please try again.");
                return false;
            }
            // getMD5 gives lowercase hex, and Equals compares case-sensitively, so the server's
            // hash must match exactly.
            if (getMD5(r_Key + "ok").Equals(strArr[0]))
            {
                this.strRegisterationKey = r_Key;
                IniWriteValue(strSoftwareCode, "k", strRegisterationKey);

                this.intNumberOfLicenses = Convert.ToInt32(strArr[1]);
                // The count is saved as the raw text from the reply.
                IniWriteValue(strSoftwareCode, "n", strArr[1]);
                return true;
            }
            else
            {
                return false;
            }
        }

        public string getMD5(string strToEncrypt)
        {
            //convert the input text to array of bytes
            System.Text.UTF8Encoding ue = new System.Text.UTF8Encoding();
            byte[] hashBytes = ue.GetBytes(strToEncrypt);

            //create new instance of md5
            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();

            //compute the hash value from the source
            byte[] arrHash = md5.ComputeHash(hashBytes);

            //convert output to string
            string strHash = "";

            for (int i = 0; i < arrHash.Length; i++)
            {
                // Each byte becomes two lowercase hex digits; PadLeft puts back the leading zero
                // Convert.ToString drops, so 0x0A gives "0a".
                strHash += Convert.ToString(arrHash[i], 16).PadLeft(2, '0');
            }

            return strHash.PadLeft(32, '0');

        }

        public void NavigateToURL(string r_Url)
        {
            Process myProcess = new Process();
            myProcess.EnableRaisingEvents = false;
            myProcess.StartInfo.FileName = "iexplore";
            // Wraps the URL in quotes as a single argument and encodes any embedded quote as %22
            // so it cannot end the argument early. A null URL becomes empty.
            myProcess.StartInfo.Arguments = "\"" + (r_Url ?? "").Replace("\"", "%22") + "\"";
            myProcess.Start();
        }

        #endregion
    }
}

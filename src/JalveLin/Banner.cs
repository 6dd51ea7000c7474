/*
 * Picks banners from a downloaded list, fetches the chosen banner's image to disk and exposes it
 * through three public fields. Init must run first: it builds the settings-file, image and
 * download locations and records a first-run date in the current user's registry. Each
 * GetBannerInformation call loads and parses the list on the first call only. It then moves
 * round-robin through the entries, ordered by descending priority, skips those that IsExpired
 * rejects and publishes the first one whose image downloads.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using System.Net;
using System.IO;
using System.Runtime.InteropServices;

namespace JalveLin
{
    class CBannerInfo : System.IComparable
    {
        public String sBannerUrl;
        public String sUploadDate;
        public String sStartDate;
        public String sEndDate;
        public int iExpires;
        public int iPriority;
        public String sShopLink;
        public int iDuration;
        public int iLanguage;

        /// <summary>
        /// Orders higher iPriority first, so aBanners.Sort yields descending priority; entries with
        /// equal priority keep no guaranteed order.
        /// </summary>
        public int CompareTo(object obj)
        {
            CBannerInfo Other = (CBannerInfo)obj;
            if (this.iPriority > Other.iPriority) return -1;
            if (this.iPriority < Other.iPriority) return 1;
            return 0;
        }
    }

    public class CLorlaLor
    {
        /* public variables */
        public int iLorlaLorDuration;
        public string sLorlaLorImage = "";
        public string sLorlaLorShopLink = "";

        /* private variables */
        System.Collections.ArrayList aBanners = new System.Collections.ArrayList();
        /// <summary>
        /// Negative one means the list has not been fetched yet; after that it is the index of the
        /// next entry to try.
        /// </summary>
        int iLastBanner = -1;
        String sPath = "";
        String sImagePath = "";
        String sImageUrl = "";
        /// <summary>
        /// The first-run date as an eight-digit yyyyMMdd string, so two dates compare correctly as
        /// integers.
        /// </summary>
        String sBannerInitDate;
        String sIniPath = "";
        String sIniUrl = "";

        [DllImportAttribute("kernel32")]
        static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImportAttribute("kernel32")]
        static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath);

        /* (public) Initialize Banner Class */
        public void Init(string sAppManufacturer, string sAppName, string sAppID, int iAppLCID)
        {
            RegistryKey OurKey = Registry.CurrentUser;
            String sSubKey = "SOFTWARE\\" + sAppManufacturer + "\\" + sAppName;
            RegistryKey Key = OurKey.OpenSubKey(sSubKey);
            // When the subkey or value is missing, the exception is swallowed and the date stays
            // null, which triggers the first-run branch.
            try { sBannerInitDate = Key.GetValue("BannerInitDate").ToString(); } catch { };
            if (Key != null) Key.Close();
            if (sBannerInitDate == null)
            {
                Key = OurKey.CreateSubKey(sSubKey);
                System.DateTime now = System.DateTime.Now;
                String sYear = now.Year.ToString();
                String sMonth = now.Month.ToString();
                // Zero-padding keeps the date at eight digits: month 3 becomes "03".
                if (sMonth.Length <= 1) sMonth = "0" + sMonth;
                String sDay = now.Day.ToString();
                if (sDay.Length <= 1) sDay = "0" + sDay;
                sBannerInitDate = sYear + sMonth + sDay;
                Key.SetValue("BannerInitDate", sBannerInitDate);
                Key.Close();
            }
            sPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            sPath = sPath + "\\" + sAppManufacturer + "\\" + sAppName;
            System.IO.DirectoryInfo PathInfo = new System.IO.DirectoryInfo(sPath);
            try
            {
                if (!PathInfo.Exists) PathInfo.Create();
            }
            catch { };
            sIniPath = sPath + "\\" + sAppName + ".ini";
            sIniUrl = "http://www.banner-service.example/banner/get.php?id=" + sAppID + "&lid=" + iAppLCID;

            sImagePath = sPath + "\\" + sAppName + ".dat";
            sLorlaLorImage = sImagePath;
            sLorlaLorShopLink = "http://www.shop-site.example";
        }

        /* (public) Returns all information of the next banner */
        public void GetBannerInformation()
        {
            // Setting the index to 0 before downloading means a failed download or parse is never
            // retried; later calls see an empty list and return at once.
            if (iLastBanner == -1)
            {
                iLastBanner = 0;
                bool bReturnValue;
                bReturnValue = DownloadIni();
                if (bReturnValue == false) return;
                bReturnValue = ParseIni();
                if (bReturnValue == false) return;
            }
            if (aBanners.Count == 0) return;
            int iChecked = 0;
            // IsExpired advances iLastBanner past each expired entry, so this loop checks at most
            // Count entries, wrapping to 0 when it runs off the end.
            while (iChecked < aBanners.Count && IsExpired())
            {
                if (iLastBanner >= aBanners.Count) iLastBanner = 0;
                iChecked++;
            }
            // Every entry was expired, so the public fields keep their previous values.
            if (iChecked >= aBanners.Count) return;
            CBannerInfo BannerInfo = (CBannerInfo)aBanners[iLastBanner];
            sImageUrl = BannerInfo.sBannerUrl;
            // The published values change only when the image was written. The index still
            // advances on a failed download, so the next call tries the following entry.
            if (DownloadImage())
            {
                sLorlaLorImage = sImagePath;
                sLorlaLorShopLink = BannerInfo.sShopLink;
                iLorlaLorDuration = BannerInfo.iDuration;
            }
            iLastBanner++;
            if (iLastBanner == aBanners.Count) iLastBanner = 0;
        }

        /* (private) Check if the banner is valid */
        private bool IsExpired()
        {
            CBannerInfo BannerInfo = (CBannerInfo)aBanners[iLastBanner];
            // An iExpires of zero or less means the entry never expires.
            if (BannerInfo.iExpires > 0)
            {
                String sUploadDate = "";
                // Expects "yyyy-mm-dd" at the start. The year is the first four characters, the
                // month is characters 5–6, and the day runs from index 8 to the end. Any trailing
                // text stays attached to the day, so the number parse below fails and the upload
                // date counts as 0.
                if (BannerInfo.sUploadDate != null && BannerInfo.sUploadDate.Length >= 10)
                {
                    String sUploadDateYear = BannerInfo.sUploadDate;
                    sUploadDateYear = sUploadDateYear.Remove(4);
                    String sUploadDateMonth = BannerInfo.sUploadDate;
                    sUploadDateMonth = sUploadDateMonth.Remove(7);
                    sUploadDateMonth = sUploadDateMonth.Remove(0, 5);
                    String sUploadDateDay = BannerInfo.sUploadDate;
                    sUploadDateDay = sUploadDateDay.Remove(0, 8);
                    sUploadDate = sUploadDateYear + sUploadDateMonth + sUploadDateDay;
                }

                int iInit = System.Convert.ToInt32(sBannerInitDate, 10);
                int iUpload;
                if (!int.TryParse(sUploadDate, out iUpload)) iUpload = 0;
                int iInitDate = iInit;
                // The reference date is the later of the first-run date and the upload date, so a
                // banner uploaded after installation is timed from its upload.
                if (iUpload > iInit) iInitDate = iUpload;

                System.DateTime datenow = System.DateTime.Now;
                // Subtracting more days than have passed since DateTime.MinValue would throw in
                // AddDays, so such an entry is treated as valid.
                if (BannerInfo.iExpires >= (datenow - System.DateTime.MinValue).TotalDays) return false;
                datenow = datenow.AddDays(-BannerInfo.iExpires);
                String sYear = datenow.Year.ToString();
                String sMonth = datenow.Month.ToString();
                if (sMonth.Length <= 1) sMonth = "0" + sMonth;
                String sDay = datenow.Day.ToString();
                if (sDay.Length <= 1) sDay = "0" + sDay;
                String sCalcDate = sYear + sMonth + sDay;
                int iCalcDate = System.Convert.ToInt32(sCalcDate, 10);
                // The cutoff is today minus iExpires days. With iExpires 30 and a reference date
                // 40 days ago, the cutoff lies 10 days after the reference date, so the entry is
                // expired.
                if (iCalcDate > iInitDate)
                {
                    // banner is expired
                    iLastBanner++;
                    return true;
                }
            }
            // banner is valid
            return false;
        }

        /* (private) Download Banner Info File */
        private bool DownloadIni()
        {
            WebClient Web = new WebClient();
            bool bReturnValue = false;
            try
            {
                // Any network or file error is caught and reported as false; the file on disk
                // keeps whatever the last successful download wrote.
                Web.DownloadFile(sIniUrl, sIniPath);
                bReturnValue = true;
            }
            catch { bReturnValue = false; }
            finally { Web.Dispose(); };
            return bReturnValue;
        }

        /* (private) Download Banner Image */
        private bool DownloadImage()
        {
            WebClient Web = new WebClient();
            bool bReturnValue = false;
            try
            {
                // Every banner overwrites the same .dat file, so sLorlaLorImage always names one
                // path and only its contents change.
                File.WriteAllBytes(sImagePath, Web.DownloadData(sImageUrl));
                bReturnValue = true;
            }
            catch { bReturnValue = false; }
            finally { Web.Dispose(); };
            return bReturnValue;
        }

        /* (private) Parse Banner Info File */
        private bool ParseIni()
        {
            System.Text.StringBuilder retVal = new System.Text.StringBuilder(512);
            // Each read copies at most 511 characters into the shared buffer, and a missing key
            // yields the empty default.
            int iReturnValue = GetPrivateProfileString("general", "redirect", "", retVal, 512, sIniPath);
            String sResult = retVal.ToString();
            iReturnValue = GetPrivateProfileString("general", "version", "", retVal, 512, sIniPath);
            int iVersion;
            if (!int.TryParse(retVal.ToString(), out iVersion)) return false;
            // Only version 1 of the list format is accepted; any other or missing version leaves
            // aBanners empty.
            if (iVersion != 1) return false;
            iReturnValue = GetPrivateProfileString("general", "count", "", retVal, 512, sIniPath);
            int iCount;
            if (!int.TryParse(retVal.ToString(), out iCount)) return false;
            if (iCount <= 0) return false;
            int iCounter = iCount;
            int iInsert = 0;
            // Sections are named by number and read from "count" down to "1". Each entry is
            // inserted at the next index, so before sorting the list runs from the highest section
            // number to 1.
            while (iCounter > 0)
            {
                CBannerInfo BannerInfo = new CBannerInfo();
                iReturnValue = GetPrivateProfileString(iCounter.ToString(), "image", "", retVal, 512, sIniPath);
                BannerInfo.sBannerUrl = retVal.ToString();
                iReturnValue = GetPrivateProfileString(iCounter.ToString(), "upload", "", retVal, 512, sIniPath);
                BannerInfo.sUploadDate = retVal.ToString();
                iReturnValue = GetPrivateProfileString(iCounter.ToString(), "start_date", "", retVal, 512, sIniPath);
                BannerInfo.sStartDate = retVal.ToString();
                iReturnValue = GetPrivateProfileString(iCounter.ToString(), "end_date", "", retVal, 512, sIniPath);
                BannerInfo.sEndDate = retVal.ToString();
                iReturnValue = GetPrivateProfileString(iCounter.ToString(), "expires", "", retVal, 512, sIniPath);
                String sReturnValue = retVal.ToString();
                // GetPrivateProfileString returns the number of characters copied. A missing or
                // non-numeric value therefore leaves the field at 0, which for expires means never
                // expiring.
                if(iReturnValue > 0) int.TryParse(sReturnValue, out BannerInfo.iExpires);
                iReturnValue = GetPrivateProfileString(iCounter.ToString(), "priority", "", retVal, 512, sIniPath);
                sReturnValue = retVal.ToString();
                if (iReturnValue > 0) int.TryParse(sReturnValue, out BannerInfo.iPriority);
                iReturnValue = GetPrivateProfileString(iCounter.ToString(), "shop_link", "", retVal, 512, sIniPath);
                BannerInfo.sShopLink = retVal.ToString();
                iReturnValue = GetPrivateProfileString(iCounter.ToString(), "duration", "", retVal, 512, sIniPath);
                sReturnValue = retVal.ToString();
                if (iReturnValue > 0) int.TryParse(sReturnValue, out BannerInfo.iDuration);
                iReturnValue = GetPrivateProfileString(iCounter.ToString(), "language", "", retVal, 512, sIniPath);
                sReturnValue = retVal.ToString();
                if (iReturnValue > 0) int.TryParse(sReturnValue, out BannerInfo.iLanguage);
                aBanners.Insert(iInsert, BannerInfo);
                iInsert++;
                iCounter--;
            }
            // Sorting uses CompareTo, putting the highest priority first, which is the order
            // GetBannerInformation steps through.
            aBanners.Sort();
            return true;
        }

    }
}

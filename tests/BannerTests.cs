/*
 * Tests CLorlaLor against a python server that acts as the HTTP proxy and serves banners.ini and
 * numbered png files from a temporary folder. Each test writes a list through Serve and Section,
 * creates a banner object with Start, then calls GetBannerInformation and checks the shop link,
 * duration and image bytes, all of which encode the banner number. The fixture is shared by every
 * test in the class, so each Serve overwrites the same banners.ini, while distinct app names keep
 * the registry keys apart.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using JalveLin;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /* The banner-service stand-in on a free port and a temporary folder, reached as the HTTP proxy. */
    public class BannerService : IDisposable
    {
        public readonly string sFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly Process Server;

        public BannerService()
        {
            Directory.CreateDirectory(sFolder);
            // Port 0 lets the system pick a free port; the listener is stopped so the python
            // server can bind that port.
            TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            int iPort = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Listener.Stop();
            Server = Process.Start(new ProcessStartInfo("python3", "server.py " + iPort + " \"" + sFolder + "\"")
                { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
            // Routes every WebRequest, including those for the example hosts, through the local
            // server.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + iPort);
            // Polls up to 100 times, 100 ms apart (about ten seconds), until the server accepts a
            // connection; if it never does, the constructor still returns.
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", iPort).Close(); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            Server.Kill();
            // Recursive, so served images and banners.ini go with the folder.
            Directory.Delete(sFolder, true);
        }
    }

    public class BannerTests : IClassFixture<BannerService>
    {
        const string sManufacturer = "JalveLin Tests";
        /// <summary>
        /// Computed once, so uploads dated today are never out of date.
        /// </summary>
        static readonly string sToday = DateTime.Now.ToString("yyyy-MM-dd");
        readonly BannerService Service;

        public BannerTests(BannerService Service)
        {
            this.Service = Service;
        }

        static string General(int iVersion, int iCount)
        {
            return "[general]\nversion=" + iVersion + "\ncount=" + iCount + "\n";
        }

        /* Banner n: image n.png holding the byte n, shop link .../n, duration n. */
        string Section(int n, int iPriority, int iExpires, string sUpload)
        {
            // The image holds the single byte n, so the copied file shows which banner was
            // fetched; the byte cast wraps above 255.
            File.WriteAllBytes(Path.Combine(Service.sFolder, n + ".png"), new byte[] { (byte)n });
            return "[" + n + "]\nimage=http://www.banner-service.example/" + n + ".png\nupload=" + sUpload
                + "\nexpires=" + iExpires + "\npriority=" + iPriority + "\nshop_link=http://www.shop-site.example/" + n
                + "\nduration=" + n + "\nlanguage=1033\n";
        }

        void Serve(string sIni)
        {
            string sIniFile = Path.Combine(Service.sFolder, "banners.ini");
            // Null removes the list so that no banners.ini is served.
            if (sIni == null) File.Delete(sIniFile);
            else File.WriteAllText(sIniFile, sIni);
        }

        static CLorlaLor Start(string sApp, string sBannerInitDate = null)
        {
            // Seeds BannerInitDate in the app's registry key only when a date is given.
            if (sBannerInitDate != null)
                Registry.CurrentUser.CreateSubKey("SOFTWARE\\" + sManufacturer + "\\" + sApp).SetValue("BannerInitDate", sBannerInitDate);
            CLorlaLor Banner = new CLorlaLor();
            Banner.Init(sManufacturer, sApp, "1", 1033);
            return Banner;
        }

        static void AssertInitValues(CLorlaLor Banner, string sApp)
        {
            Assert.EndsWith(sApp + ".dat", Banner.sLorlaLorImage);
            Assert.Equal("http://www.shop-site.example", Banner.sLorlaLorShopLink);
            Assert.Equal(0, Banner.iLorlaLorDuration);
        }

        static void AssertShows(CLorlaLor Banner, int n)
        {
            Banner.GetBannerInformation();
            Assert.Equal("http://www.shop-site.example/" + n, Banner.sLorlaLorShopLink);
            Assert.Equal(n, Banner.iLorlaLorDuration);
            Assert.Equal(new byte[] { (byte)n }, File.ReadAllBytes(Banner.sLorlaLorImage));
        }

        [Fact]
        public void BannersRotateByPriority()
        {
            Serve(General(1, 3) + Section(1, 10, 0, sToday) + Section(2, 30, 0, sToday) + Section(3, 20, 0, sToday));
            CLorlaLor Banner = Start("Rotation");
            // Priorities 10, 30 and 20 give the order 2, 3, 1, then the rotation returns to 2.
            foreach (int n in new[] { 2, 3, 1, 2 }) AssertShows(Banner, n);
        }

        [Fact]
        public void ExpiredBannersAreSkipped()
        {
            // Banner 1 was uploaded in 2000 with expires 30, so only banner 2 is current.
            Serve(General(1, 2) + Section(1, 20, 30, "2000-01-01") + Section(2, 10, 30, sToday));
            CLorlaLor Banner = Start("Expiry", "20000101");
            AssertShows(Banner, 2);
            AssertShows(Banner, 2);

            Serve(General(1, 2) + Section(1, 20, 30, "2000-01-01") + Section(2, 10, 30, "2000-01-01"));
            // A new app name gives a fresh registry key for the all-expired case.
            Banner = Start("AllExpired", "20000101");
            Banner.GetBannerInformation();
            AssertInitValues(Banner, "AllExpired");
        }

        [Fact]
        public void FailedImageDownloadKeepsShownImage()
        {
            Serve(General(1, 2) + Section(1, 20, 0, sToday) + Section(2, 10, 0, sToday));
            // Removing 2.png makes the image download for banner 2 fail.
            File.Delete(Path.Combine(Service.sFolder, "2.png"));
            CLorlaLor Banner = Start("FailedImage");
            AssertShows(Banner, 1);
            Banner.GetBannerInformation();
            // After the failed download, the image file still holds banner 1's byte.
            Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(Banner.sLorlaLorImage));
        }

        [Theory]
        [InlineData(false, 1, 1)]
        [InlineData(true, 2, 1)]
        [InlineData(true, 1, 0)]
        public void UnusableListKeepsInitValues(bool bListed, int iVersion, int iCount)
        {
            Serve(bListed ? General(iVersion, iCount) + Section(1, 10, 0, sToday) : null);
            // Gives each case its own name, for example UnusableTrue21.
            string sApp = "Unusable" + bListed + iVersion + iCount;
            CLorlaLor Banner = Start(sApp);
            Banner.GetBannerInformation();
            AssertInitValues(Banner, sApp);
        }
    }
}

using System;

namespace JalveLin.Examples
{
    /* The host application's part: show the next banner a few times. */
    class Program
    {
        static void Main()
        {
            CLorlaLor Banner = new CLorlaLor();
            Banner.Init("Example Maker", "Example App", "1", 1033);
            for (int i = 0; i < 4; i++)
            {
                Banner.GetBannerInformation();
                Console.WriteLine(Banner.sLorlaLorImage + " | " + Banner.sLorlaLorShopLink + " | " + Banner.iLorlaLorDuration);
            }
        }
    }
}

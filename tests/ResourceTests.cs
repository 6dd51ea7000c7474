/*
 * Uses reflection over the internal static properties of the resource classes to load every Bitmap
 * and to check that every string is non-empty.
 */
using System.Drawing;
using System.Reflection;
using Xunit;

namespace Tests
{
    public class ResourceTests
    {
        /// <summary>
        /// Matches the internal static accessors on the resource classes.
        /// </summary>
        const BindingFlags Internal = BindingFlags.Static | BindingFlags.NonPublic;

        [Fact]
        public void EveryBitmapLoads()
        {
            foreach (PropertyInfo Property in typeof(CodecChecker.Properties.Resources).GetProperties(Internal))
                if (Property.PropertyType == typeof(Bitmap))
                    Assert.IsType<Bitmap>(Property.GetValue(null));
        }

        [Fact]
        public void EveryStringHasText()
        {
            foreach (PropertyInfo Property in typeof(CodecChecker.WinFormStrings).GetProperties(Internal))
                if (Property.PropertyType == typeof(string))
                    Assert.NotEmpty((string)Property.GetValue(null));
        }
    }
}

using System.Collections.Generic;
using Plugin.Iconize;

namespace ValtaNor.Xamarin.Forms
{
    /// <summary>
    /// The glyphs of the library's icon font. The app hands in its own table at start-up.
    /// </summary>
    public static class TelralorIconCollection
    {
        public static IEnumerable<IIcon> Icons { get; set; } = new List<IIcon>();
    }
}

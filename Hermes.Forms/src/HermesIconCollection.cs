/*
 * Builds one shared list in a static constructor, pairing each icon name with a single character;
 * the list is filled before Icons is first read.
 */
using System.Collections.Generic;

using Plugin.Iconize;

namespace Hermes.Forms
{
    public static class HermesIconCollection
    {
        /// <summary>
        /// The property is getter-only, so only the static constructor assigns it, yet the list
        /// stays mutable and callers could still add or remove entries.
        /// </summary>
        public static IList<IIcon> Icons { get; }

        static HermesIconCollection()
        {
            Icons = new List<IIcon>();

            // Each call adds one name-character pair through a two-argument Add extension, since
            // IList itself has no such overload; all names in the list are distinct.
            Icons.Add("ic_gear", '\ue801');
            Icons.Add("ic_share_ios", '\ue815');
            Icons.Add("ic_search", '\ue817');
            Icons.Add("ic_book", '\ue818');
            Icons.Add("ic_learning", '\ue82c');
            Icons.Add("evil_share_android_outline", '\ue82d');
            Icons.Add("miu_bookmark_outline", '\ue81e');
            Icons.Add("miu_bookmark", '\ue81f');
            Icons.Add("miu_heart_outline", '\ue82a');
            Icons.Add("miu_heart", '\ue820');
            Icons.Add("ic_chevron_left_light", '\ue800');
            Icons.Add("ic_heart_strike_outline", '\ue827');
            Icons.Add("ic_heart_strike", '\ue82b');
            Icons.Add("ic_shuffle", '\ue822');
            Icons.Add("miu_document_outline", '\ue823');
            Icons.Add("miu_document", '\ue824');
            Icons.Add("ic_twitter", '\ue825');
            Icons.Add("ic_facebook", '\ue826');
            Icons.Add("ic_copy", '\ue802');
            Icons.Add("ic_bot", '\ue803');
            Icons.Add("ic_chat", '\ue829');
            Icons.Add("ic_categorize", '\ue804');
            Icons.Add("ic_send", '\ue805');
        }
    }
}

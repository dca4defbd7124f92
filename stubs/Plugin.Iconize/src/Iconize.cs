// Stand-in for Plugin.Iconize (not served by any registry): icons by key, grouped in modules, and the
// icon label. Only the members that Hermes calls.
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Plugin.Iconize
{
    public interface IIcon
    {
        string Key { get; }
        char Character { get; }
    }

    public class Icon : IIcon
    {
        public string Key { get; }
        public char Character { get; }

        public Icon(string key, char character)
        {
            Key = key;
            Character = character;
        }
    }

    public static class IconCollectionExtensions
    {
        public static void Add(this IList<IIcon> icons, string key, char character)
        {
            icons.Add(new Icon(key, character));
        }
    }

    public interface IIconModule
    {
        string FontFamily { get; }
        string FontPath { get; }
        IEnumerable<IIcon> Characters { get; }
        IIcon GetIcon(string key);
    }

    public class IconModule : IIconModule
    {
        public string FontFamily { get; }
        public string FontPath { get; }
        public IEnumerable<IIcon> Characters { get; }

        /// <summary>
        /// In this stub fontName is accepted but not kept.
        /// </summary>
        public IconModule(string fontFamily, string fontName, string fontPath, IEnumerable<IIcon> characters)
        {
            FontFamily = fontFamily;
            FontPath = fontPath;
            Characters = characters;
        }

        public IIcon GetIcon(string key) => Characters.FirstOrDefault(i => i.Key == key);
    }

    /// <summary>A module with no glyphs: the icon font itself is not shipped here.</summary>
    public class Ionicons : IconModule
    {
        public Ionicons() : base("Ionicons", "Ionicons", "ionicons.ttf", new IIcon[0]) { }
    }

    public static class IconFont
    {
        public const float SizeNormal = 14f;
    }

    public static class Iconize
    {
        static readonly List<IIconModule> Modules = new List<IIconModule>();

        public static void SetModule(IIconModule module)
        {
            lock (Modules)
            {
                Modules.RemoveAll(m => m.FontFamily == module.FontFamily);
                Modules.Add(module);
            }
        }

        public static IIcon FindIconForKey(string key)
        {
            lock (Modules)
                return Modules.Select(m => m.GetIcon(key)).FirstOrDefault(i => i != null);
        }

        public static IIconModule FindModuleOf(this IIcon icon)
        {
            lock (Modules)
                return Modules.FirstOrDefault(m => m.Characters.Contains(icon));
        }
    }

    /// <summary>
    /// In this stub this is a plain Label that shows its text as written, whereas Plugin.Iconize
    /// renders icon keys in the text as glyphs from the registered modules.
    /// </summary>
    public class IconLabel : Label
    {
    }
}

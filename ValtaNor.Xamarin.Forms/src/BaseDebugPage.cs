/*
 * Builds a scrolling debug page line by line. Callers add read-only or editable settings and rows
 * of buttons, each appended in call order to one vertical layout that Clear empties.
 */
using System;
using System.Collections.Generic;
using ValtaNor.Core;
using Xamarin.Forms;

namespace ValtaNor.Xamarin.Forms
{
    /// <summary>
    /// A page of debug lines: a setting with its value that can be edited, or a row of actions.
    /// </summary>
    public class BaseDebugPage : ContentPage
    {
        static readonly string Tag = Log.CreateLogTag(typeof(BaseDebugPage));

        readonly StackLayout Lines = new StackLayout { Padding = new Thickness(10), Spacing = 10 };

        public BaseDebugPage()
        {
            Content = new ScrollView { Content = Lines };
        }

        public void Clear() => Lines.Children.Clear();

        public void Add(View view) => Lines.Children.Add(view);

        public void AddActionLine(string title, Dictionary<string, EventHandler> actions)
        {
            // The title leads the row, and each dictionary entry adds a button named by its key,
            // in the dictionary's enumeration order.
            var row = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { new Label { Text = title, VerticalOptions = LayoutOptions.Center } } };
            foreach (var action in actions)
            {
                var button = new Button { Text = action.Key };
                // The handler is attached as given, so it receives the button as sender.
                button.Clicked += action.Value;
                row.Children.Add(button);
            }
            Add(row);
        }

        /// <summary>
        /// An editable text line; read-only when onChange is null. A value that onChange refuses
        /// by throwing changes nothing.
        /// </summary>
        public void AddLine(string key, string value, Action<string> onChange)
        {
            var entry = new Entry { Text = value, IsReadOnly = onChange == null };
            if (onChange != null)
                entry.Completed += (s, e) =>
                {
                    try
                    {
                        onChange(entry.Text);
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged with the key and its message, and is not
                        // rethrown.
                        Log.Warn(Tag, $"{key} keeps its value: {ex.Message}");
                    }
                };
            Add(new StackLayout { Children = { new Label { Text = key, FontAttributes = FontAttributes.Bold }, entry } });
        }

        public void AddLine(string key, bool value, Action<bool> onChange)
        {
            // Without onChange the switch is disabled rather than hidden.
            var toggle = new Switch { IsToggled = value, IsEnabled = onChange != null };
            if (onChange != null)
                toggle.Toggled += (s, e) => onChange(e.Value);
            Add(new StackLayout { Orientation = StackOrientation.Horizontal, Children = { new Label { Text = key, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.FillAndExpand }, toggle } });
        }
    }
}

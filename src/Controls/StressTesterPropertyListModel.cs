/*
 * Builds the stress tester's settings editor at runtime. The public properties of
 * StressTesterConfiguration are parsed into a DotnetObject, and each one becomes a labelled WPF
 * input in the owning control's PropertyListPanel. Every input writes to
 * AppModel.StressTester.Options by property name, so edits land on the live options object, not on
 * the parsed description. The kind of field is picked first by a few special property names and
 * then by the parsed type string, with reflection on the current value for enums, dates and
 * dictionaries. The constructor must run before RenderConfigurationIntoPanel, because rendering
 * reads AppModel, and a render clears the panel first, so calling it again rebuilds the list
 * instead of appending to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using FontAwesome6;
using FontAwesome6.Fonts;
using MahApps.Metro.Controls;
using Westwind.TypeImporter;
using Westwind.Utilities;
using WebSurge.Annotations;
using WebSurge.Core;
using WebSurge.Utilities;
using WebSurge.Windows;
using PasswordBox = System.Windows.Controls.PasswordBox;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;

namespace WebSurge.Controls
{
    public class StressTesterPropertyListModel : INotifyPropertyChanged
    {
        public AppModel AppModel { get; set; }

        public StressTesterPropertyList Control { get; set; }

        public DotnetObject ConfigObject { get; set; }

        public StressTesterPropertyListModel(StressTesterPropertyList control)
        {
            Control = control;
            // Captured once. StressTester and Options are looked up through it again at render
            // time and inside every event handler, so handlers act on whatever StressTester the
            // AppModel holds when they fire.
            AppModel = AppModel.Current;
        }

        public void RenderConfigurationIntoPanel()
        {
            var parser = new ConfigurationParser();
            // The result describes the configuration type's properties (name, type string, help
            // text), not values. Values come from Options during rendering.
            DotnetObject obj = parser.ParseConfigurationObject(typeof(StressTesterConfiguration), false);


            // hide user list in the UI
            var prop = obj.Properties.FirstOrDefault(p => p.Name == "Users");
            // Removing Users here means no field is generated for it. Custom users are edited
            // through the UsersWindow button on the UseCustomUsers row instead.
            if (prop != null)
                obj.Properties.Remove(prop);

            List<ConfigurationPropertyItem> items = new List<ConfigurationPropertyItem>();
            // All properties share one section, so the panel shows a flat list in the parser's
            // order.
            foreach (var objectProperty in obj.Properties)
            {
                items.Add(new ConfigurationPropertyItem()
                {
                    Property = objectProperty,
                    Section = "Session Configuration",
                    SectionDisplayName = "Session Configuration"
                });
            }

            RenderPropertyFields(Control.PropertyListPanel, items);
        }

        /// <summary>
        /// For each property this adds a caption, which is a check box for bool and a TextBlock
        /// otherwise. Non-bool properties then get one editor, picked first by name and then by
        /// type. Bool properties get no second control, because the check box is their editor.
        /// </summary>
        private void RenderPropertyFields(StackPanel panel, List<ConfigurationPropertyItem> listFilteredProperties)
        {
            object instance = null;
            Brush brush = Brushes.LightSteelBlue;

            instance = AppModel.StressTester.Options;
            // This check comes before Clear, so a null Options leaves the existing controls
            // untouched.
            if (instance == null)
                return;

            panel.Children.Clear();

            
                        
            foreach (var item in listFilteredProperties)
            {
                // These two are never rendered. RecentSiteBaseUrlList appears only as the
                // drop-down items of the SiteBaseUrl combo.
                if (item.Property.Name == "NoProgressEvents" ||
                    item.Property.Name == "RecentSiteBaseUrlList")
                    continue;

                // One binding per property, reused by whichever control is created below. Because
                // UpdateSourceTrigger is PropertyChanged, a bound text box writes into Options on
                // each keystroke rather than on focus loss. Path is the parsed property name, so
                // it has to match a property on the Options object for the binding to take effect.
                var binding = new Binding
                {
                    Source = AppModel.StressTester.Options,
                    Mode = BindingMode.TwoWay,
                    BindsDirectlyToSource = true,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                    Path = new PropertyPath(item.Property.Name)
                };


                Grid? checkboxContainer = null;
                // Only UseCustomUsers gets a two-column grid, so its check box and the edit-users
                // button share one row.
                if (item.Property.Name == "UseCustomUsers")
                {
                    checkboxContainer = CustomUsersButtonLayout(true) as Grid;
                }

                if (item.Property.Type == "bool")
                {
                    var check = new CheckBox
                    {
                        Margin = new Thickness(0, 10, 0, 3),
                        FontSize = 13.5,
                        Foreground = brush,
                        FontWeight = FontWeights.SemiBold,
                        Content = new TextBlock
                        {
                            Text = StringUtils.FromCamelCase(item.Property.Name),
                            Foreground = brush,
                            Margin = new Thickness(2,-3,0,0)
                        },
                        ToolTip = item.Property.HelpText
                    };
                    // Both events are hooked so toggling in either direction runs SaveAndRestyle.
                    check.Checked += SaveAndRestyle;
                    check.Unchecked += SaveAndRestyle;
                    
                    BindingOperations.SetBinding(check, CheckBox.IsCheckedProperty, binding);
                    if (checkboxContainer == null)
                        panel.Children.Add(check);
                    else
                    {
                        checkboxContainer.Children.Add(check);
                        // checkboxContainer is non-null only for UseCustomUsers, so this branch
                        // adds the button in column 1 whenever the grid exists.
                        if (item.Property.Name == "UseCustomUsers")
                        {
                            var editButton = CustomUsersButtonLayout();
                            editButton.SetValue(Grid.ColumnProperty, 1);
                            checkboxContainer.Children.Add(editButton);
                        }
                        panel.Children.Add(checkboxContainer);
                    }
                }
                else
                {
                    // The caption turns the camel-case property name into spaced words.
                    var label = new TextBlock
                    {
                        FontSize = 14,
                        Foreground = brush,
                        FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(0, 5, 0, 1),
                        Text = StringUtils.FromCamelCase(item.Property.Name)
                    };
                    panel.Children.Add(label);

                }


                // PasswordBox.Password is not a dependency property and cannot be a binding
                // target. So instead of the shared binding, the PasswordChanged handler copies
                // each change into Options.Password.
                if (item.Property.Name == "Password")
                {
                    var passBox = new PasswordBox
                    {
                        Margin = new Thickness(0, 2, 0, 5),
                        ToolTip = item.Property.HelpText
                    };
                    passBox.LostFocus += SaveAndRestyle;

                    passBox.PasswordChanged += (s, e) =>
                    {
                        var box = s as PasswordBox;
                        AppModel.StressTester.Options.Password = box.Password;
                    };

                    panel.Children.Add(passBox);

                }
                else if (item.Property.Name == "SiteBaseUrl")
                {
                    // The combo is editable, so the user can pick a recent URL or type a new one.
                    // A path of "." makes each string item serve as both its display text and its
                    // value, and SelectedValue carries the two-way binding to SiteBaseUrl.
                    var combo = new ComboBox
                    {
                        Name = "ComboSiteBaseUrl",
                        IsEditable = true,
                        ItemsSource = AppModel.StressTester.Options.RecentSiteBaseUrlList,
                        DisplayMemberPath = ".",
                        SelectedValuePath = "."
                    };
                    combo.LostFocus += (s, e) =>
                    {
                        // On leaving the field, the typed text is trimmed and written to
                        // SiteBaseUrl (null if Text is null). ItemsSource is then read again from
                        // RecentSiteBaseUrlList.
                        AppModel.StressTester.Options.SiteBaseUrl = combo.Text?.Trim();
                        combo.ItemsSource = AppModel.StressTester.Options.RecentSiteBaseUrlList;
                        SaveAndRestyle(s, e);
                    };
                    combo.ToolTip = item.Property.HelpText;
                    BindingOperations.SetBinding(combo, Selector.SelectedValueProperty, binding);

                    panel.Children.Add(combo);
                }
                else if (item.Property.Name == "SessionVariables")
                {
                    // The variables are shown as plain text, one Key=Value line per entry. The
                    // text is built once per render and is not bound, so changes made to the
                    // dictionary elsewhere appear only after the panel is rebuilt.
                    StringBuilder sb = new StringBuilder();
                    foreach (var kv in AppModel.StressTester.Options.SessionVariables)
                    {
                        sb.AppendLine($"{kv.Key}={kv.Value}");
                    }

                    var memo = new TextBox
                    {
                        Margin = new Thickness(0, 2, 0, 5),
                        Height = 72,
                        
                        AcceptsReturn = true,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Text = sb.ToString(),
                        ToolTip = item.Property.HelpText,
                        FontFamily = new FontFamily("Consolas")
                    };

                    // NOTE: This is intentionally done in KeyUp instead of LostFocus
                    //       to ensure that when the Ok button is hit the most
                    //       recent values are updated and reflected in the model first
                    memo.KeyUp += (sender, args) =>
                    {
                        // On every key release the dictionary is cleared and rebuilt from the
                        // whole text, so deleting a line removes its variable. A line is kept only
                        // if it splits into exactly two parts. For example, "Token = abc" becomes
                        // key "Token " (untrimmed) with value "abc", while "a=b=c" or a line
                        // without '=' is dropped. A repeated key keeps the value from its last
                        // line.
                        AppModel.StressTester.Options.SessionVariables.Clear();

                        var textBox = sender as TextBox;
                        string[] lines = StringUtils.GetLines(textBox.Text);
                        foreach (var line in lines)
                        {
                            // Only empty lines are skipped here. A whitespace-only line still
                            // reaches Split and is dropped because it has no '='.
                            if (string.IsNullOrEmpty(line))
                                continue;

                            var kv = line.Split('=');
                            if (kv.Length == 2)
                            {
                                AppModel.StressTester.Options.SessionVariables[kv[0]] = kv[1].Trim();
                            }
                        }
                    };

                    panel.Children.Add(memo);
                }
                else if (item.Property.Type == "string")
                {
                    var textBox = new TextBox()
                    {
                        Margin = new Thickness(0, 2, 0, 5),
                    };
                    textBox.LostFocus += SaveAndRestyle;
                    textBox.ToolTip = item.Property.HelpText;

                    BindingOperations.SetBinding(textBox, TextBox.TextProperty, binding);

                    // This box is narrowed to 80 and left-aligned, matching the numeric fields.
                    if (item.Property.Name == "HttpProtocolVersion")
                    {
                        textBox.Width = 80;
                        textBox.HorizontalAlignment = HorizontalAlignment.Left;
                    }


                    panel.Children.Add(textBox);
                }
                else if (item.Property.Type == "int" ||
                         item.Property.Type == "decimal" ||
                         item.Property.Type == "double")

                {
                    // display pseudo numeric fields as edit field with helptext as tooltip
                    var numberbox = new TextBox()
                    {
                        Margin = new Thickness(0, 2, 0, 5),
                        Width = 80,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        TextAlignment = TextAlignment.Right
                    };
                    numberbox.LostFocus += SaveAndRestyle;
                                        
                    // Unlike the other fields, which take the help string directly, the help text
                    // is placed in a left-aligned TextBlock inside an explicit ToolTip.
                    var tooltip = new ToolTip();
                    numberbox.ToolTip = tooltip;

                    var tipText = new TextBlock();
                    tipText.Text = item.Property.HelpText;
                    tipText.TextAlignment =TextAlignment.Left;
                    tooltip.Content = tipText;

                    // The Text binding converts between the text and the int, decimal or double
                    // property. Text that fails conversion raises a binding validation error and
                    // is not written to Options.
                    BindingOperations.SetBinding(numberbox, TextBox.TextProperty, binding);

                    panel.Children.Add(numberbox);
                }



                else if (item.Property.Type != "bool")
                {
                    Type objType;

                    // The remaining types are handled from the current value read from Options by
                    // reflection. A property whose value is null gets only its caption.
                    object? val = ReflectionUtils.GetProperty(instance, item.Property.Name);
                    if (val != null)
                    {
                        objType = val.GetType();
                        // A string dictionary is not edited here. A link-styled button showing the
                        // message stands in its place.
                        if (val is IDictionary<string, string>)
                        {
                            var editInJsonButton = new Button
                            {
                                Content = "Please edit this list of values in the JSON file",
                                FontWeight = FontWeights.SemiBold,
                                Margin = new Thickness(10, 2, 0, 5),
                            };
                            // SetResourceReference looks the style up dynamically, so the style
                            // applies once the LinkButtonStyle resource is reachable from the
                            // button.
                            editInJsonButton.SetResourceReference(Button.StyleProperty, "LinkButtonStyle");
                            panel.Children.Add(editInJsonButton);
                        }


                        if (objType.IsEnum)
                        {
                            // The list holds key/value pairs. Key is compared with val.ToString()
                            // and parsed back with Enum.Parse, and Value is the text the combo
                            // displays.
                            var enumList = ReflectionUtils.GetEnumList(objType, false);

                            var combo = new ComboBox()
                            {
                                ItemsSource = enumList,
                                DisplayMemberPath = "Value",
                                Margin = new Thickness(0, 2, 0, 8)
                            };

                            if (val != null)
                                combo.SelectedItem = enumList.First(kv => kv.Key == val.ToString());
                            // The options instance travels in Tag. The handler below writes
                            // through Tag rather than the shared binding, because the combo items
                            // are pairs, not enum values.
                            combo.Tag = instance;
                            combo.SelectionChanged += (s, a) =>
                            {
                                var cb = s as ComboBox;
                                // With no SelectedValuePath set, SelectedValue is the selected
                                // pair itself. Its Key is parsed into the enum type captured in
                                // objType, and the result is set on the instance by reflection.
                                var kv = (KeyValuePair<string, string>) cb.SelectedValue;

                                var setVal = Enum.Parse(objType, kv.Key);

                                var property = cb.Tag.GetType()
                                    .GetProperty(item.Property.Name, BindingFlags.Public | BindingFlags.Instance);

                                property.SetValue(cb.Tag, setVal);

                                // Inside a UI event handler, CurrentDispatcher is the UI thread's
                                // dispatcher, so Invoke runs SaveAndRestyle synchronously with a
                                // null sender and null args.
                                Dispatcher.CurrentDispatcher.Invoke(
                                    delegate { SaveAndRestyle(null, null); });
                            };

                            panel.Children.Add(combo);
                        }
                        else if (item.Property.Type == "DateTime")
                        {
                            // This branch is reached only for a non-null, non-enum value whose
                            // parsed type string is "DateTime". The MahApps picker binds its
                            // SelectedDateTime two-way to the property.
                            var dp = new DateTimePicker
                            {
                                Margin = new Thickness(0, 2, 0, 10)
                            };

                            BindingOperations.SetBinding(dp, DateTimePicker.SelectedDateTimeProperty, binding);

                            panel.Children.Add(dp);
                        }
                        else if (objType.IsClass)
                        {
                            var subPanel = new StackPanel
                            {
                                Margin = new Thickness(20, 30, 10, 0)
                            };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Serves two roles chosen by containerStart. True returns the empty grid for the
        /// UseCustomUsers row, with a GridLengthHelper.Star column and an auto-sized column. False
        /// returns the edit-users button that goes into the second column. RenderPropertyFields
        /// calls it once in each mode for that property.
        /// </summary>
        private FrameworkElement CustomUsersButtonLayout(bool containerStart = false)
        {
            if (containerStart)
            {
                var containerGrid = new Grid()
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition
                        {
                            Width = GridLengthHelper.Star
                        },
                        new ColumnDefinition
                        {
                            Width = GridLength.Auto
                        }
                    }
                };

                return containerGrid;
            }

            var sp = new StackPanel()
            {
                Orientation = Orientation.Horizontal
            };

            var icon = new ImageAwesome()
            {
                Icon = EFontAwesomeIcon.Solid_PenToSquare,
                Height = 20,
                Width = 21,
                Margin = new Thickness(0, 0, 3, 0),
                Foreground = Brushes.SteelBlue
            };
            // Text is seeded with the current user count, and the one-way binding on Users.Count
            // set below then takes over the Text property.
            var tb = new TextBlock
            {
                Text = AppModel.StressTester.Options.Users.Count.ToString(),
                Margin = new Thickness(0, 0, 0, 0),
                Foreground = Brushes.Red,
            };
            var bind = new Binding()
            {
                Source = AppModel.StressTester.Options.Users,
                Mode = BindingMode.OneWay,
                BindsDirectlyToSource = true,
                Path = new PropertyPath("Count")
            };
            BindingOperations.SetBinding(tb, TextBlock.TextProperty, bind);


            sp.Children.Add(icon);
            sp.Children.Add(tb);

            var button = new Button()
            {
                ToolTip = "Edit custom users",
                Content = sp,
                FontSize = 10,
                Height = 23,
                FontWeight = FontWeights.Normal,
                BorderThickness = new Thickness(0.2),
                Padding = new Thickness(5, 2, 3, 2),
                Margin = new Thickness(20, 6, 0, 0),
            };
            // Each click opens a new modeless UsersWindow owned by AppModel.Window. Show returns
            // immediately, so more than one editor can be open at a time.
            button.Click += (s, a) =>
            {
                var editor = new UsersWindow();
                editor.Owner = AppModel.Window;
                editor.Show();
            };

            return button;
        }

        /// <summary>
        /// This shared handler signature is attached to the check boxes, text boxes, number boxes,
        /// password box and URL combo. The enum combo calls it with null arguments.
        /// </summary>
        private void SaveAndRestyle(object sender, RoutedEventArgs e)
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional invoke makes raising the event a no-op when nothing is
            // subscribed. CallerMemberName fills propertyName with the name of the calling
            // property when no argument is given.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

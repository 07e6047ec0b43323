/*
 * Gives WPF elements in the add-in F1 help that opens a web page. A class-wide binding of
 * ApplicationCommands.Help on FrameworkElement enables the command when a help URL can be found
 * and, when run, opens that URL with an optional #keyword fragment. The URL comes from the nearest
 * element up the visual tree that has the HelpUrl attached property or whose type appears in the
 * window map; the keyword comes from the nearest Keyword attached property. The binding is
 * registered in the static constructor, so it exists only after some HelpProvider member has been
 * used.
 */
using Seldanix.GISquirrel.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Seldanix.GISquirrel
{
    [ComVisible(false)]
    public static class HelpProvider
    {
        /// <summary>
        /// Trailing slashes are trimmed so that joining with "/" gives exactly one separator.
        /// </summary>
        private static readonly string HelpUrlBase = 
            Resources.HelpBaseUrl.TrimEnd(new char[] { '/' });

        /// <summary>
        /// Matches each capital letter that does not start a word, so inserting a hyphen before it
        /// splits PascalCase names.
        /// </summary>
        private static readonly Regex _upperCaseRegex = new Regex(
            @"\B(?<up>[A-Z])", RegexOptions.Compiled);

        private static readonly List<Type> _excludeHelpWindowTypes = new List<Type>
        {
            typeof(AboutWindow),
            typeof(HelpWindow),
            typeof(MessageWindow),
            typeof(SelectDatabaseTypeWindow),
            typeof(ImportWindow),
            typeof(FeatureClassReportWindow)
        };

        /// <summary>
        /// Built once, on first use, from every type deriving directly from GISquirrelWindow except
        /// the excluded windows. A type named SettingsEditorWindow would lose "Window", become
        /// Settings-Editor, then settings-editor, giving &lt;base&gt;/settings-editor.
        /// </summary>
        internal static Dictionary<Type, string> HelpUrls
        {
            get
            {
                if (_helpUrls == null)
                {
                    _helpUrls = new Dictionary<Type, string>();
                    foreach (Type t in Assembly.GetExecutingAssembly().GetTypes().Where(t => t.BaseType == typeof(GISquirrelWindow)).Except(_excludeHelpWindowTypes))
                    {
                        _helpUrls.Add(
                            t,
                            string.Format("{0}/{1}",
                                HelpUrlBase,
                                _upperCaseRegex.Replace(t.Name.Replace("Window", string.Empty), "-${up}").ToLower()
                            )
                        );
                    }
                }
                return _helpUrls;
            }
        }

        public static readonly DependencyProperty HelpUrlProperty = DependencyProperty.RegisterAttached(
            "HelpUrl", typeof(String), typeof(HelpProvider)
        );
        public static string GetHelpUrl(DependencyObject d)
        {
            return (string)d.GetValue(HelpUrlProperty);
        }
        public static void SetHelpUrl(DependencyObject d, string value)
        {
            d.SetValue(HelpUrlProperty, value);
        }

        public static readonly DependencyProperty KeywordProperty = DependencyProperty.RegisterAttached(
            "Keyword", typeof(String), typeof(HelpProvider));
        public static string GetKeyword(DependencyObject d)
        {
            return (string)d.GetValue(KeywordProperty);
        }
        public static void SetKeyword(DependencyObject d, string value)
        {
            d.SetValue(KeywordProperty, value);
        }

        static HelpProvider()
        {
            CommandManager.RegisterClassCommandBinding(
              typeof(FrameworkElement),
              new CommandBinding(
                ApplicationCommands.Help,
                new ExecutedRoutedEventHandler(Executed),
                new CanExecuteRoutedEventHandler(CanExecute)
              )
            );
        }

        private static Dictionary<Type, string> _helpUrls;

        internal static void Executed(object sender, ExecutedRoutedEventArgs args)
        {
            // Without event args the sender is used; otherwise the element that raised the
            // command, which can sit deeper in the tree than the element handling it.
            DependencyObject dpo = args == null ? sender as DependencyObject : args.OriginalSource as DependencyObject;

            if (dpo != null)
            {
                string keyword = FindKeyWord(dpo);
                // An element in a popup may not reach the window; CanExecute found the URL from the
                // sender.
                string helpUrl = FindHelpUrl(dpo) ?? FindHelpUrl(sender as DependencyObject);

                if (string.IsNullOrEmpty(keyword))
                {
                    System.Diagnostics.Process.Start(helpUrl);
                }
                else
                {
                    System.Diagnostics.Process.Start(string.Format("{0}#{1}", helpUrl, keyword));
                }
            }
        }

        private static void CanExecute(object sender, CanExecuteRoutedEventArgs args)
        {
            FrameworkElement fe = sender as FrameworkElement;
            // CanExecute is only ever set to true here; when no URL is found it is left unchanged.
            if (fe != null && !string.IsNullOrEmpty(FindHelpUrl(fe)))
            {
                args.CanExecute = true;
            }
        }

        private static string FindKeyWord(DependencyObject sender)
        {
            if (sender != null)
            {
                string helpKeyword = GetKeyword(sender);

                if (!string.IsNullOrEmpty(helpKeyword))
                {
                    return helpKeyword;
                }
                else
                {
                    return FindKeyWord(VisualTreeHelper.GetParent(sender));
                }
            }
            return null;
        }

        private static string FindHelpUrl(DependencyObject sender)
        {
            if (sender != null)
            {
                string helpUrl = GetHelpUrl(sender);

                // The attached property takes precedence over the window map, and the map is keyed
                // by the exact runtime type.
                if (!string.IsNullOrEmpty(helpUrl) || HelpUrls.TryGetValue(sender.GetType(), out helpUrl))
                {
                    return helpUrl;
                }
                else
                {
                    return FindHelpUrl(VisualTreeHelper.GetParent(sender));
                }
            }
            return null;
        }
    }
}

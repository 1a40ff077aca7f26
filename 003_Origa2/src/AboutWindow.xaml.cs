/*
 * Builds the About window's content in code: after the XAML is loaded, three rows (Application,
 * Version, Generated) are added to the AboutText panel. Each row is a WrapPanel holding a caption
 * label and a value label. The name and version come from the running assembly, and the timestamp
 * comes from SVN_Info. CloseWindow closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Reflection;

namespace Origa2
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            // Must run before the rows are built, since it creates AboutText, which every row is
            // added to and whose width sizes the value labels.
            InitializeComponent();

            Assembly assem = Assembly.GetExecutingAssembly();
            AssemblyName assemName = assem.GetName();
            Version ver = assemName.Version;

            WrapPanel wrapPanel = new WrapPanel();
            Label label;
            // Fixed caption column width; each value label gets AboutText.Width - 80 - 8, e.g. a
            // 300-wide panel leaves 212 for the value.
            double width = 80;

            label = new Label();
            label.Content = "Application:";
            label.Width = width;
            wrapPanel.Children.Add(label);

            label = new Label();
            label.Content = assemName.Name;
            label.Width = AboutText.Width - width - 8;
            wrapPanel.Children.Add(label);

            AboutText.Children.Add(wrapPanel);

            wrapPanel = new WrapPanel();

            label = new Label();
            label.Content = "Version:";
            label.Width = width;
            wrapPanel.Children.Add(label);

            label = new Label();
            label.Content = ver.ToString();
            label.Width = AboutText.Width - width - 8;
            wrapPanel.Children.Add(label);

            AboutText.Children.Add(wrapPanel);

            wrapPanel = new WrapPanel();

            label = new Label();
            label.Content = "Generated:";
            label.Width = width;
            wrapPanel.Children.Add(label);

            label = new Label();
            label.Content = SVN_INFO.SVN_Info.SVN_REVISION_DATE;
            label.Width = AboutText.Width - width - 8;
            wrapPanel.Children.Add(label);

            AboutText.Children.Add(wrapPanel);

        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

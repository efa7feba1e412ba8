/*
 * Settings control for appearance that binds an AppearanceViewModel and saves the chosen list
 * entry to AccentColors.ini. It also saves the unit text to Config.ini and shows it on the
 * Orbit.instance.Unit label. The unit box is first filled from Orbit.instance.unitstatic, and only
 * later edits are written.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using SatelliteSim.Pages.ListenPages;

namespace SatelliteSim.Pages.Settings
{
    /// <summary>
    /// Appearance.xaml 的交互逻辑
    /// </summary>
    public partial class Appearance : UserControl
    {
        public Appearance()
        {
            InitializeComponent();
            this.DataContext = new AppearanceViewModel();
        }
        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Object selectItem = myListBox.SelectedItem;

            // FileMode.Create replaces any existing file, so it holds only the latest selection,
            // written as the item's ToString text.
            FileStream aFile = new FileStream("AccentColors.ini", FileMode.Create);


            //写到文本  
            StreamWriter sw = new StreamWriter(aFile);
            sw.WriteLine(selectItem);
            sw.Close();
            aFile.Close();
        }

        bool first = true;
        bool firstColor = true;

        private void unitConboBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The first text change only copies Orbit.instance.unitstatic into the box; each later
            // change is saved and shown.
            if (first)
            {
                unitTextBox.Text = Orbit.instance.unitstatic;
                first = false;

            }
            else
            {



                // The file is rewritten on every later change, so it holds only the current text
                // as one line.
                FileStream aFile = new FileStream("Config.ini", FileMode.Create);


                //写到文本  
                StreamWriter sw = new StreamWriter(aFile);
                sw.WriteLine(unitTextBox.Text);
                sw.Close();
                aFile.Close();



                Orbit.instance.Unit.Content = "单位：" + unitTextBox.Text;
            }
        }
    }
}

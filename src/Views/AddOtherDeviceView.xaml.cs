/*
 * Code-behind for the page where an address is entered by hand. Typing refreshes the view model's
 * matches, and picking a match fills the address box. Connect records the address, switches the
 * main window to the connecting page and starts the connection there.
 */
using ConfigApp.Model;
using ConfigApp.Utils;
using ConfigApp.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ConfigApp.Views
{
    /// <summary>
    ///   Interaction logic for AddOtherDeviceView.xaml
    /// </summary>
    public partial class AddOtherDeviceView : UserControl
    {
        private AddOtherDeviceViewModel vm = new AddOtherDeviceViewModel();

        public AddOtherDeviceView()
        {
            InitializeComponent();
            this.DataContext = vm;
        }

        private void AddressTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            vm.CheckMatchedInfo(AddressTextBox.Text);
        }

        private void MatchedListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MatchedListBox.SelectedItem != null)
            {
                // Setting Text raises TextChanged, so choosing a match runs CheckMatchedInfo again
                // with the chosen text.
                AddressTextBox.Text = MatchedListBox.SelectedItem as string;
            }
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed so that surrounding spaces are neither stored nor used as the address; blank
            // or space-only input does nothing.
            string text = AddressTextBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(text))
            {
                // The current time in ticks is stored with the address as the time of this search.
                DBManager.Instance.UpdateSearchedInfo(text, DateTime.Now.Ticks);
                (ViewUtil.GetMainWindow() as MainWindow).SetContentView(CententViewType.ConnectingView);
                (ViewUtil.GetMainWindow() as MainWindow).ConnectingView.ConnectDevice(text);
            }
        }
    }
}

/*
 * A modal dialog, bound to a RegisterViewModel, that gets a license token by registering a serial
 * number or by starting a trial. Each button awaits a Registrations call with the view model's
 * email address. A null reply or a non-blank error shows a message box and leaves the window open.
 * On success the token is copied into both the view model and the public field, DialogResult is
 * set to true and the window closes.
 */
using System;
using System.Windows;
using IxviVex.Models;

namespace IxviVex.UI
{
    /// <summary>
    /// Interaction logic for RegisterForm.xaml
    /// </summary>
    public partial class RegisterForm : Window
    {
        /// <summary>
        /// Set only on a successful registration or trial, so it stays null if the dialog closes
        /// any other way.
        /// </summary>
        public string newRegistrationToken;

        public RegisterForm(RegisterViewModel vm)
        {
            InitializeComponent();
            // Both click handlers cast DataContext back to RegisterViewModel, so it must stay that
            // type.
            this.DataContext = vm;
            if (vm.isInTrial)
            {
                // Hidden rather than Collapsed, so the button keeps its layout space.
                btnTrial.Visibility = Visibility.Hidden;
            }
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            var m = await Registrations.RegisterSerialNumber(((RegisterViewModel)this.DataContext).emailAddress,
                                                             ((RegisterViewModel)this.DataContext).newSerialNumber);
            // A null reply gets a generic message, while server error text is shown as returned.
            if (m == null)
            {
                MessageBox.Show("Unable to register license", "Register Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if (!String.IsNullOrWhiteSpace(m.error))
            {
                MessageBox.Show(m.error, "Register Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                ((RegisterViewModel)this.DataContext).newRegistrationToken = m.token;
                this.newRegistrationToken = m.token;
                // Setting DialogResult needs the window to have been opened with ShowDialog, which
                // then returns true.
                this.DialogResult = true;
                this.Close();
            }

        }

        private async void btnTrial_Click(object sender, RoutedEventArgs e)
        {
            // Starting a trial sends only the email address, with no serial number.
            var license = await Registrations.StartTrial(((RegisterViewModel)this.DataContext).emailAddress);
            if (license == null)
            {
                MessageBox.Show("Unable to contact server", "Start Trial", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if (!String.IsNullOrWhiteSpace(license.error))
            {
                MessageBox.Show($"Unable to start trial, error = '{license.error}'",
                                "Start Trial",
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                ((RegisterViewModel)this.DataContext).newRegistrationToken = license.token;
                this.newRegistrationToken = license.token;
                this.DialogResult = true;
                this.Close();
            }
        }
    }
}

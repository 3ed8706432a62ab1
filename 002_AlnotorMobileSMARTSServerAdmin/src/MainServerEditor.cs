/*
 * User control for the main server settings page that mostly forwards its events to the owning
 * MainWindow passed into the constructor. The service start, stop, restart and apply buttons call
 * the window's handlers directly. Checkbox and load-profile changes set the window's
 * MainServerParametersUpdated flag. Text boxes restrict port input to digits and push their bound
 * values to the source on Enter, and an external-address rule rejects separators and path
 * characters. The window reference must be set before any button is clicked, because those
 * handlers dereference it without a null check.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Text.RegularExpressions;
using Alnotor.Infrastructure;
using Microsoft.Win32;
using Alnotor.Infrastructure.CertManager;
using System.Globalization;
using Alnotor.MobileSMARTS;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Alnotor.MobileSMARTS.ServerAdmin
{
    /// <summary>
    /// Страница невысоких настроек ServerMain
    /// </summary>
    public partial class MainServerEditor : UserControl
    {
        MainWindow _mainWnd;

        public MainServerEditor(MainWindow wnd)
        {
            this._mainWnd = wnd;
            InitializeComponent();
        }

        public MainWindow MainWnd
        {
            get
            {
                return _mainWnd;
            } 
            set
            {
                _mainWnd = value;
            }
        }

        /// <summary>
        /// Source updates are relayed only when a window is attached; unlike the button handlers,
        /// this one tolerates a null window.
        /// </summary>
        void OnMainServerSourceUpdated(object sender, DataTransferEventArgs args)
        {
            if (MainWnd != null)
                MainWnd.OnMainServerSourceUpdated(sender, args);
        }

        
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            Hyperlink hl = sender as Hyperlink;
            if (hl == null) return;


            // The hyperlink's target goes to Utils.OpenPage, which starts it directly if it ends
            // with "exe" and otherwise passes it to explorer.
            Utils.OpenPage(hl.NavigateUri.ToString());
        }

        private void TextBoxPort_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            try
            {
                // Setting Handled to true swallows the keystroke, so any text containing a
                // non-digit, such as "8a" or a pasted "80 80", is blocked, while "8080" passes
                // through.
                e.Handled = Regex.IsMatch(e.Text, "[^0-9]+");
            }
            catch
            {
                // If matching throws, the input is discarded instead of being let through.
                e.Handled = true;
            }
        }

   
        #region -- обработка KeyDown полей (чтобы немедленно применялось на Source --
        private void TextBox_KeyEnterUpdate(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            TextBox tBox = (TextBox)sender;
            // Pressing Enter commits the text at once instead of waiting for focus loss; boxes
            // without a Text binding are left alone.
            BindingExpression expression = BindingOperations.GetBindingExpression(tBox, TextBox.TextProperty);
            if (expression != null)
                expression.UpdateSource();
        }


        #endregion

        private void ButtonStartWinService_Click(object sender, RoutedEventArgs e)
        {
            MainWnd.ButtonStartWinService_Click(sender, e);
        }

        private void ButtonRestartWinService_Click(object sender, RoutedEventArgs e)
        {
            MainWnd.ButtonRestartWinService_Click(sender, e);
        }

        private void ButtonStopWinService_Click(object sender, RoutedEventArgs e)
        {
            MainWnd.ButtonStopWinService_Click(sender, e);
        }

      
        private void ButtonApplyMainServerSettings_Click(object sender, RoutedEventArgs e)
        {
            MainWnd.ButtonApplyMainServerSettings_Click(sender, e);
        }

        private void ButtonRequirements_Click(object sender, RoutedEventArgs e)
        {
            // The requirements window is shown modally, owned by the main window and sharing its
            // icon, so the admin window stays blocked until it closes.
            Window wndRequirements = new Alnotor.Requirements.GUI.MainWindow();
            wndRequirements.Icon = MainWnd.Icon;
            wndRequirements.Owner = MainWnd;
            wndRequirements.ShowDialog();
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            MainWnd.MainServerParametersUpdated = true;
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            MainWnd.MainServerParametersUpdated = true;
        }

        private void certButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The certificate module is opened with a fixed identifier and the configured
                // HTTPS port; any failure is shown as a message box titled like the main window.
                CertMainModule.ShowCertModule(new Guid("5B02142A-A466-41AE-AF16-FBD039BC1AE3"), 
                    _mainWnd.ServerSettings.HttpsPort, 
                    _mainWnd);
            }
            catch (Exception ex) { MessageBox.Show(_mainWnd, ex.GetLastMessage(), _mainWnd.Title); }
        }
        #region Обработка выбора меняет возможность редактирования полей

        private void cmbMainServerLoadParameters_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changing the load profile marks the settings as changed and re-reads the IsEnabled
            // binding of the four thread-count boxes, so their editability follows the new
            // selection without waiting for another notification.
            MainWnd.MainServerParametersUpdated = true;

            TextBox[] textboxes = new[] { tbMaxIOThreads, tbMaxWorkerThreads, tbMinFreeThreads, tbMinLocalRequestFreeThreads };
            foreach (var textBox in textboxes)
            {
                var expression = BindingOperations.GetBindingExpression(textBox, TextBox.IsEnabledProperty);
                if (expression != null)
                    expression.UpdateTarget();
            }
        }

        #endregion

        private ValidationResult OnValidateExternalAddress(object value, CultureInfo cultureInfo)
        {
            // Empty input is accepted. Otherwise a value holding ':', ',', a space, '\' or '/'
            // fails, so "host:8080" or "a/b" is rejected, while "server.local" passes if it is a
            // well-formed relative URI.
            string valueString = (string)value;
            if (string.IsNullOrEmpty(valueString))
                return new ValidationResult(true,null);

            if (valueString.Contains(':') || valueString.Contains(',') || valueString.Contains(' ') || valueString.Contains('\\') || valueString.Contains('/'))
                return new ValidationResult(false, null);

            bool x = Uri.IsWellFormedUriString(valueString, UriKind.Relative);
            if (!x)
                return new ValidationResult(false, null);

            return new ValidationResult(true, null);
        }
    }
}

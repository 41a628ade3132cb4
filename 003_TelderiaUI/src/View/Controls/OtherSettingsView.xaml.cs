/*
 * Fills in mail server settings from a domain name and the chosen inbox protocol, and loads a
 * captcha image on request. Changing the Domain property or the protocol picker rewrites the
 * incoming and outgoing host boxes. The protocol picker and the two SSL check boxes also set the
 * standard port for each server. The captcha path turns a callback-based web request into an
 * awaitable task, then decodes the returned bytes into the image control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;
using Telderia.Api.Network;
using Telderia.Api;
using GestureEventArgs = System.Windows.Input.GestureEventArgs;

namespace Telderia.UI.View.Controls
{
    public partial class OtherSettingsView
    {

        /// <summary>
        /// Defaults to an empty string. Each change goes through OnDomainPropertyChanged, so
        /// setting Domain from code or a binding refreshes the host boxes.
        /// </summary>
        public static readonly DependencyProperty DomainProperty =
        DependencyProperty.Register("Domain", typeof(string), typeof(OtherSettingsView), new PropertyMetadata(string.Empty, OnDomainPropertyChanged));
        public string Domain
        {
            get
            {
                return GetValue(DomainProperty).ToString();
            }
            set
            {
                SetValue(DomainProperty, value);
            }
        }

        private static void OnDomainPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (OtherSettingsView)d;
            view.UpdateDomain(e.NewValue.ToString());
        }

        public OtherSettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds the incoming host from the lowercased picker text plus the new domain. For
        /// example, "IMAP" with "example.org" gives "imap.example.org", and the outgoing host
        /// becomes "smtp.example.org".
        /// </summary>
        private void UpdateDomain(string newDomain)
        {
            // The null checks let this run even when these named elements are not yet assigned.
            if (HostBox != null)
                HostBox.Text = String.Format("{0}.{1}", ((ListPickerItem)InboxProtocolBox.SelectedItem).Content.ToString().ToLowerInvariant(), newDomain);
            if (OutgoingHostBox != null)
                OutgoingHostBox.Text = String.Format("smtp.{0}", Domain);
        }

        /// <summary>
        /// Recomputes both hosts and both ports from the current protocol, domain and SSL state, so
        /// switching protocol leaves no stale values.
        /// </summary>
        private void InboxProtocolBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (HostBox != null)
                HostBox.Text = String.Format("{0}.{1}", ((ListPickerItem)InboxProtocolBox.SelectedItem).Content.ToString().ToLowerInvariant(), Domain);

            // Any protocol text other than "imap" gets the POP3 ports. With SSL, IMAP gets 993 and
            // the others get 995; without SSL, IMAP gets 143 and the others get 110.
            if (PortBox != null)
                PortBox.Text = SslCheckBox.IsChecked.Value
                    ? (((ListPickerItem)InboxProtocolBox.SelectedItem).Content.ToString().ToLowerInvariant().Equals("imap")
                               ? "993"
                               : "995")
                    : (((ListPickerItem)InboxProtocolBox.SelectedItem).Content.ToString().ToLowerInvariant().Equals("imap")
                               ? "143"
                               : "110");

            if (OutgoingPortBox != null)
                OutgoingPortBox.Text = OutgoingSslCheckBox.IsChecked.Value ? "465" : "25";

            if (OutgoingHostBox != null)
                OutgoingHostBox.Text = String.Format("smtp.{0}", Domain);
        }

        /// <summary>
        /// Applies the same outgoing port rule as the selection handler: 465 with SSL and 25
        /// without.
        /// </summary>
        private void OutgoingSslCheckBox_OnTap(object sender, GestureEventArgs e)
        {
            OutgoingPortBox.Text = OutgoingSslCheckBox.IsChecked.Value ? "465" : "25";
        }

        /// <summary>
        /// Keeps the incoming port in step with the SSL box, using the same table as the selection
        /// handler.
        /// </summary>
        private void SslCheckBox_OnTap(object sender, GestureEventArgs e)
        {
            if (SslCheckBox.IsChecked.Value)
                PortBox.Text = ((ListPickerItem)InboxProtocolBox.SelectedItem).Content.ToString().ToLowerInvariant().Equals("imap") ? "993" : "995";
            else
                PortBox.Text = ((ListPickerItem)InboxProtocolBox.SelectedItem).Content.ToString().ToLowerInvariant().Equals("imap") ? "143" : "110";
        }

        /// <summary>
        /// Wraps the callback-based request in a task. A response that is not a stream yields
        /// ServerError with a null ResultObject.
        /// </summary>
        public async Task<CallbackResult<byte[]>> GetCaptchaImageAsync()
        {
            // The callback completes this source exactly once on either branch, and that
            // completion is what the awaited task returns.
            var tcs = new TaskCompletionSource<CallbackResult<byte[]>>();

            WebClientFabric.GetWebClient(WebClientFabric.RequestType.Captcha, RequestContext.UiAuth, "https://captcha.example/c/2", null).ProcessUploadStringAsync("GET", string.Empty,
                        (response) =>
                        {
                            var result = new CallbackResult<byte[]>();
                            // Any response that is not a stream is reported as a server error.
                            var stream = response.ResultObject as Stream;
                            if (stream == null)
                            {
                                result.Result = CallbackResults.ServerError;
                                tcs.SetResult(result);
                                return;
                            }
                            using (var memoryStream = new MemoryStream())
                            {
                                // Copies the response into a byte array, so the result no longer
                                // depends on the response stream.
                                stream.CopyTo(memoryStream);
                                var data = memoryStream.ToArray();
                                result.Result = CallbackResults.Successful;
                                result.ResultObject = data;
                                tcs.SetResult(result);
                            }
                        }, TypeResults.Stream);
            return await tcs.Task;
        }

        /// <summary>
        /// Fires on tap and replaces the captcha image with a freshly fetched one.
        /// </summary>
        private async void RefreshCaptchaOnTap(object sender, GestureEventArgs e)
        {
            var data = await GetCaptchaImageAsync();
            // On a failed fetch the handler returns early, so the current image stays on screen.
            if (data.ResultObject == null)
                return;
            var bitmap = new BitmapImage();
            using (var ms = new MemoryStream(data.ResultObject, true))
            {
                bitmap.SetSource(ms);
            }
            CaptchaImage.Source = bitmap;
        }
    }
}

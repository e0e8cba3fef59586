/*
 * Drives a licensing window for the signed-in server. RefreshLicense reads the license from the
 * server and fills the text fields. When the server is linked, it also reads the website's
 * seat-management data. Run wraps each button action with the shared busy flag: it performs the
 * action, reloads the license, notifies listeners, and sends any failure to the detail box and the
 * owner's log. UpdateLicenseButtons derives every enabled state from busy, info and management, so
 * it is called after each of them changes.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Mirara.Core;

namespace Mirara.Desktop;

public sealed partial class MainWindow
{
    private sealed class LicenseDialog
    {
        public Button link;
        public bool busy;
        public LicenseInfo? info;
        public TextBox label;
        public Button refresh;
        public SeatManagement? management;
        public TextBox extra;
        public Button assign;
        public Api connection;
        public TextBox identity;
        public TextBlock summary;
        public TextBox detail;
        public TextBlock pool;
        public Action? changed;
        public MainWindow owner;

        internal void UpdateLicenseButtons()
        {
            // Linking is possible only once the license has loaded and is not linked yet; the
            // label box follows the link button. Refresh needs either an existing link or a
            // pending pair code.
            link.IsEnabled = !busy && info != null && !info.Linked; label.IsEnabled = link.IsEnabled; refresh.IsEnabled = !busy && (info?.Linked == true || !string.IsNullOrEmpty(info?.PairCode));
            // Management is non-null whenever Status equals "linked", so the null-forgiving reads
            // below are reached only after that check passes.
            var ready = !busy && management?.Status == "linked" && management.DesktopLimit > 0; extra.IsEnabled = ready;
            // Worked example: with DesktopLimit 5, Available 2, Reserved 1 and Allocation 1, the
            // accepted targets are 0, 2 and 3. A target of 1 is the current value, and 4 exceeds
            // Available plus Reserved.
            assign.IsEnabled = ready && int.TryParse(extra.Text, out var target) && target >= 0 && target <= management!.DesktopLimit && target <= management.Available + management.Reserved && target != management.Allocation;
        }

        internal async Task RefreshLicense()
        {
            // A failure here propagates to the caller; inside Run it is caught and shown in the
            // detail box.
            info = await connection.Get<LicenseInfo>("v1/admin/license");
            identity.Text = info.ServerId;
            summary.Text = $"{info.ActiveUsers} assigned / {info.Seats} server licenses · {Math.Max(0, info.Seats - info.ActiveUsers)} available for users · {info.TotalUsers} accounts · {info.UnlicensedUsers} unlicensed\n{info.State}" + (info.Expires > 0 ? $"\nOffline entitlement expires {DateTimeOffset.FromUnixTimeSeconds(info.Expires).ToLocalTime():g}" : "");
            // Detail is replaced only when a pair code is pending, so a message written by an
            // action otherwise stays visible.
            if (!string.IsNullOrEmpty(info.PairCode)) detail.Text = "Pending code: " + info.PairCode + "\nApprove it in your website account, then refresh here.";
            // Management is cleared before reloading so that an unlinked server or a failed fetch
            // leaves the allocation controls disabled instead of keeping stale data.
            management = null;
            pool.Text = "Link this server to your website account to manage extra seats.";
            // A failure in the management request is caught here rather than propagated, so the
            // local license summary above stays valid.
            if (info.Linked) try
            {
                management = await connection.Get<SeatManagement>("v1/admin/license/management");
                extra.Text = management.Allocation.ToString();
                pool.Text = management.DesktopLimit <= 0
                    ? $"{management.Allocation} extra seats assigned. The website owner must enable desktop allocation in Your servers → Desktop access."
                    : $"{management.AccountSeats} extra seats in website account · {management.Available} available to allocate\n{management.Allocation} extras allocated to this server\nWebsite-authorized desktop maximum: {management.DesktopLimit} extra seats.";
                // Held seats are listed only when more are reserved than allocated and a release
                // time is known; for example, 3 reserved and 1 allocated shows 2 held.
                if (management.Reserved > management.Allocation && management.ReleaseAfter > 0) pool.Text += $"\n{management.Reserved - management.Allocation} seats held until {DateTimeOffset.FromUnixTimeSeconds(management.ReleaseAfter).ToLocalTime():g}.";
            }
            catch (Exception exception) { pool.Text = "Central allocation unavailable. Your local entitlement is shown above.\n" + exception.Message; }
            UpdateLicenseButtons();
        }

        internal async Task Run(Func<Task> action)
        {
            // The busy flag rejects a second click while a request is in flight.
            if (busy) return;
            busy = true; UpdateLicenseButtons();
            // Listeners are notified only when both the action and the reload succeed.
            try { await action(); await RefreshLicense(); changed?.Invoke(); }
            catch (Exception exception) { detail.Text = exception.Message; owner.AddLog(LogLevel.Error, exception.Message); }
            finally { busy = false; UpdateLicenseButtons(); }
        }

        internal void KeepExtrasChanged(object sender, TextChangedEventArgs e) => UpdateLicenseButtons();

        internal async void Link(object sender, RoutedEventArgs e) => await Run(async () =>
        {
            var result = await connection.Post<LicenseLink>("v1/admin/license/link", new { Label = label.Text });
            detail.Text = "Code: " + result.Code + "\nExpires in 10 minutes. In Your servers on the website, review this code and compare the full server identity before approving.";
        });

        internal async void Refresh(object sender, RoutedEventArgs e) => await Run(async () => { await connection.Post<LicenseInfo>("v1/admin/license/refresh", null); detail.Text = "Licensing refreshed."; });

        /// <summary>
        /// The target is parsed again at click time. The Version from the last loaded management
        /// data is sent with it. If nothing valid is entered, no request is made, but Run still
        /// reloads the license.
        /// </summary>
        internal async void Allocate(object sender, RoutedEventArgs e) => await Run(async () => { if (management == null || !int.TryParse(extra.Text, out var target)) return; await connection.Post<SeatManagement>("v1/admin/license/allocation", new { Seats = target, management.Version }); detail.Text = "Allocation saved on the website and the signed entitlement applied here. Assign licenses in Users to use the available seats."; });

        /// <summary>
        /// Only absolute https addresses from the license are handed to the shell; anything else is
        /// ignored.
        /// </summary>
        internal void OpenPortal(object sender, RoutedEventArgs e) { if (info != null && Uri.TryCreate(info.Portal, UriKind.Absolute, out var uri) && uri.Scheme == "https") Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
    }
}
